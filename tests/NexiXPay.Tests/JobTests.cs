// One test per job of the plug-in, driven over HTTP as a shopper, the gateway's hosted page and an admin would.
using System.Net;
using MelveVo.Plugin.Payments.NexiXPayPayment;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Localization;

namespace NexiXPay.Tests;

/// <summary>
/// All tests share one Host fixture through this collection, so settings, gateway replies and
/// notification dropping set by one test are seen by the next.
/// </summary>
[Collection(HostCollection.Name)]
public class JobTests(Host host)
{
    private const string Configure = "/Admin/NexiXPayPaymentSettings/Configure";
    /// <summary>
    /// The licence refusal text that the configure page, checkout and system warnings are all
    /// expected to show.
    /// </summary>
    private const string Refusal = "The licence server refused the store http://localhost/";

    /// <summary>Order-first: a shopper's order paid on the hosted page (the notification tells the store).</summary>
    private async Task<(Browser Shopper, Order Order, string XPayOrderId)> PaidOrderAsync()
    {
        // Pays an order-first order on the hosted page and relies on the gateway notification to
        // settle it.
        var shopper = host.Browser();
        await shopper.AddToCartAsync();
        var (order, page) = await shopper.PlaceOrderAsync();
        await host.HostedPageAsync(page, "pay");
        // The order is read again from the host, since the instance from PlaceOrderAsync predates
        // the payment.
        return (shopper, host.Order(order.Id), await host.XPayOrderIdAsync(order));
    }

    /// <summary>
    /// Posts an admin order operation; the default "0" amount is used for capture, void and full
    /// refund, while a partial refund passes its own amount.
    /// </summary>
    private Task AdminOrderAsync(int orderId, string operation, string amount = "0") =>
        host.Browser(admin: true).PostAsync($"/admin/order/{orderId}", ("operation", operation), ("amountToRefund", amount));

    /// <summary>
    /// A 503 reply whose error body the plug-in is expected to render as "Service down (GW0001)",
    /// description followed by code.
    /// </summary>
    private static HttpResponseMessage GatewayDown(HttpRequestMessage _) => new(HttpStatusCode.ServiceUnavailable)
        { Content = new StringContent("{\"errors\":[{\"code\":\"GW0001\",\"description\":\"Service down\"}]}") };

    [Fact]
    public async Task Install_saves_default_settings_and_locale_resources_and_configure_page_restores_missing_ones()
    {
        const string key = "Admin.Plugins.NexiXPayPayment.Fields.Saved";
        // The final argument makes a missing resource come back empty instead of as its key, so a
        // missing resource fails the equality checks.
        Task<string> ResourceAsync(int languageId) =>
            host.UseAsync(sp => sp.GetRequiredService<ILocalizationService>().GetResourceAsync(key, languageId, false, "", true));
        // Reinstalling in one scope restores defaults; the Italian (language 2) copy is then
        // deleted so the configure visit below must recreate it.
        var installed = await host.UseAsync(async sp =>
        {
            var plugin = sp.GetRequiredService<NexiXPayPaymentProcessor>();
            await plugin.UninstallAsync();
            await plugin.InstallAsync();
            var text = await ResourceAsync(1);
            await sp.GetRequiredService<ILocalizationService>().DeleteLocaleResourcesAsync(new List<string> { key }, 2);
            return text;
        });
        var settings = await host.LoadSettingsAsync();
        // Checks the installed defaults as one tuple: description, sandbox, customer info,
        // AfterResult order creation and Immediate transactions.
        Assert.Equal(("Order payment", true, true, CreateOrderMode.AfterResult, TransactMode.Immediate),
            (settings.Description, settings.UseSandbox, settings.SendCustomerInfo, settings.CreateOrderMode, settings.TransactMode));
        Assert.Equal("The settings have been saved.", installed);

        await host.Browser(admin: true).TextAsync(Configure);
        // Opening Configure must have re-added the resource deleted for language 2 above.
        Assert.Equal("The settings have been saved.", await ResourceAsync(2));
    }

    /// <summary>
    /// Three outcomes for the methods list: a loaded method name, a prompt when the key is empty,
    /// and the gateway error text when the gateway is down.
    /// </summary>
    [Theory]
    [InlineData(Host.KeyNow, false, "MAESTRO")]
    [InlineData("", false, "Enter the API key to load the payment methods.")]
    [InlineData(Host.KeyNow, true, "The payment methods could not be loaded: Service down (GW0001)")]
    public async Task Configure_page_shows_store_settings_notification_url_methods_and_licence(string apiKey, bool gatewayDown, string methods)
    {
        await host.SettingsAsync(s => s.ApiKey = apiKey);
        if (gatewayDown)
            host.GatewayReply = GatewayDown;

        var page = await host.Browser(admin: true).TextAsync(Configure);

        Assert.Contains(methods, page);
        Assert.Contains("value=\"http://localhost/notifynexixpay\"", page);
        Assert.Contains("The notification URL must be a public HTTPS address", page);
        Assert.Contains("<span id=\"license-status\">TrialExpired</span>", page);
        Assert.Contains("<span id=\"trial-end\"></span>", page);
        Assert.Contains(Refusal, page);
        // The test-mode host is shown only when an API key is set.
        Assert.Equal(apiKey != "", page.Contains("Test mode (int-ecommerce.nexi.it)"));
    }

    [Fact]
    public async Task Admin_save_stores_overrides_per_store_and_the_localized_tip_and_notifies()
    {
        await host.SettingsAsync();
        var admin = host.Browser(admin: true);
        // Uses the second store, inserting one when only a single store exists.
        var store = host.Data.Query<Store>().Skip(1).FirstOrDefault() ?? host.Data.Insert(new Store());
        Task ScopeAsync(int storeId) => host.UseAsync(async sp =>
        {
            await sp.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(admin.Customer, StoreContext.StoreScopeAttribute, storeId);
            return 0;
        });
        // Putting the admin in a store scope makes the save below write store overrides instead of
        // shared settings.
        await ScopeAsync(store.Id);
        try
        {
            // The key is posted with surrounding spaces and an override flag, Description without
            // one, and TransactModeId 1, which the asserts expect to read back as Authorize.
            var page = await (await admin.PostAsync(Configure, ("save", "save"), ("UseSandbox", "true"),
                ("ApiKey", " " + Host.KeyLater + " "), ("ApiKey_OverrideForStore", "true"),
                ("TransactModeId", "1"), ("TransactModeId_OverrideForStore", "true"), ("Description", "Other shop"),
                ("RedirectionTip", "Pay by card"), ("Locales[0].LanguageId", "2"), ("Locales[0].RedirectionTip", "Paga con carta"))).Content.ReadAsStringAsync();

            var (storeSettings, shared) = (await host.LoadSettingsAsync(store.Id), await host.LoadSettingsAsync());
            // The store gets the trimmed key and Authorize but keeps the shared description,
            // because only flagged fields are overridden.
            Assert.Equal((Host.KeyLater, TransactMode.Authorize, "Order payment"), (storeSettings.ApiKey, storeSettings.TransactMode, storeSettings.Description));
            // Shared settings keep the key and Immediate mode they had before the save.
            Assert.Equal((Host.KeyNow, TransactMode.Immediate), (shared.ApiKey, shared.TransactMode));
            Assert.Equal("Paga con carta", await host.UseAsync(sp =>
                sp.GetRequiredService<ILocalizationService>().GetLocalizedSettingAsync(shared, s => s.RedirectionTip, 2)));
            Assert.Contains("The settings have been saved.", page);
            Assert.Contains("Deferred mode: payments are only authorized", page);
        }
        finally
        {
            // Resetting the scope to 0 keeps later tests on shared settings even if an assert
            // above failed.
            await ScopeAsync(0);
        }
    }

    [Fact]
    public async Task Debug_log_is_written_downloaded_and_cleared()
    {
        await host.SettingsAsync(s => s.showDebugInfo = true);
        var admin = host.Browser(admin: true);
        // Clearing first leaves only this test's lines in the log.
        await admin.Web.GetAsync("/Admin/NexiXPayPaymentSettings/ClearLogFile");
        var shopper = host.Browser();
        await shopper.AddToCartAsync();
        var (order, _) = await shopper.PlaceOrderAsync();

        var download = await admin.Web.GetAsync("/Admin/NexiXPayPaymentSettings/GetLogFile");
        var log = await download.Content.ReadAsStringAsync();
        Assert.Equal("Payments.NexiXPay.log", download.Content.Headers.ContentDisposition?.FileNameStar);
        Assert.Contains($"RedirectHandler order {order.Id}", log);
        // Placing an order must log both the redirect handler and the hosted-page request with its
        // HTTP status.
        Assert.Contains("/orders/hpp -> HTTP 200", log);

        // Clearing redirects back to Configure, after which the download is empty.
        Assert.EndsWith("/Configure", await admin.RedirectAsync(await admin.Web.GetAsync("/Admin/NexiXPayPaymentSettings/ClearLogFile")));
        Assert.Equal("", await admin.TextAsync("/Admin/NexiXPayPaymentSettings/GetLogFile"));
    }

    [Fact]
    public async Task Licence_refusal_shows_on_extend_trial_and_in_the_system_warnings()
    {
        await host.SettingsAsync();
        var admin = host.Browser(admin: true);
        var configure = await admin.RedirectAsync(await admin.Web.GetAsync("/Admin/NexiXPayPaymentSettings/ExtendTrial"));
        var page = await admin.TextAsync(configure);
        Assert.DoesNotContain("License updated successfully", page);
        // Splitting on the refusal gives one more piece than it has occurrences, so 3 pieces means
        // the text appears twice on the page.
        Assert.Equal(2, page.Split(Refusal).Length - 1);

        var warnings = await admin.TextAsync("/admin/orders");
        // The same refusal appears among the admin system warnings, prefixed with the plug-in
        // name.
        Assert.Contains("Payments.NexiXPay plugin. Licence Message: " + Refusal, warnings);
    }

    [Fact]
    public async Task Checkout_payment_info_shows_the_tip_and_the_licence_warning_and_no_start_form()
    {
        // Payment-first mode with an HTML tip, which the checkout must render unescaped.
        await host.SettingsAsync(s => { s.CreateOrderMode = CreateOrderMode.AfterPayment; s.RedirectionTip = "<p>Pay on the Nexi page.</p>"; });
        var shopper = host.Browser();
        await shopper.AddToCartAsync();

        var page = await shopper.TextAsync("/onepagecheckout");

        Assert.Contains("<p>Pay on the Nexi page.</p>", page);
        Assert.Contains($"<div class=\"message-error\">{Refusal}", page);
        // No start-payment form is rendered on the payment info step.
        Assert.DoesNotContain("startnexixpay", page);
    }

    [Fact]
    public async Task Order_first_payment_sends_the_shopper_to_the_hosted_page_shows_gateway_errors_and_reuses_the_live_attempt()
    {
        await host.SettingsAsync();
        var shopper = host.Browser();
        await shopper.AddToCartAsync();
        var (order, page) = await shopper.PlaceOrderAsync();
        var xpayOrderId = await host.XPayOrderIdAsync(order);
        // Reads the order body the plug-in sent to the gateway for this XPay order id.
        var sent = (await host.GatewayOrderAsync(xpayOrderId))["orderStatus"]!["order"]!;

        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        Assert.StartsWith($"{order.Id}-", xpayOrderId);
        // The amount is sent in minor units, so 12.50 EUR becomes "1250", and the custom field
        // carries the order GUID.
        Assert.Equal(("1250", "EUR", order.OrderGuid.ToString()), ((string)sent["amount"], (string)sent["currency"], (string)sent["customField"]));
        Assert.Contains("Amount: <strong>12.50 EUR</strong>", await host.GatewayClient().GetStringAsync(page));

        host.GatewayReply = GatewayDown;
        // With the gateway down, the redirect handler shows the gateway error instead of sending
        // the shopper away.
        Assert.Contains("The payment page could not be opened: Service down (GW0001)", await shopper.TextAsync($"/processredirectnexixpay?orderId={order.Id}"));

        host.GatewayReply = null;
        // With notifications dropped, only the redirect handler below can mark the order Paid.
        host.DropNotifications = true;
        await host.HostedPageAsync(page, "pay");
        var completed = await shopper.RedirectAsync(await shopper.Web.GetAsync($"/processredirectnexixpay?orderId={order.Id}"));
        Assert.Equal($"/checkout/completed/{order.Id}", completed);
        // The XPay order id is unchanged, so the live attempt was reused rather than replaced.
        Assert.Equal(xpayOrderId, await host.XPayOrderIdAsync(order));
        Assert.Equal(PaymentStatus.Paid, host.Order(order.Id).PaymentStatus);
    }

    [Fact]
    public async Task Payment_first_payment_records_the_pending_attempt_reuses_the_cart_guid_and_shows_cart_warnings()
    {
        await host.SettingsAsync(s => s.CreateOrderMode = CreateOrderMode.AfterPayment);
        var shopper = host.Browser();
        await shopper.AddToCartAsync(2, 2);

        // Starting twice must record two pending attempts under one shared order GUID and create
        // no order.
        await shopper.StartPaymentAsync();
        await shopper.StartPaymentAsync();

        var attempts = (await host.ManagerAsync(m => m.GetPendingPaymentAsync(shopper.Customer, 1))).Attempts;
        Assert.Equal(2, attempts.Count);
        Assert.All(attempts, a => Assert.Equal((NexiXPayDefaults.AttemptStates.Pending, attempts[0].OrderGuid), (a.State, a.OrderGuid)));
        // Payment-first XPay ids are prefixed with A- and the customer id, yet each attempt's id
        // differs.
        Assert.All(attempts, a => Assert.StartsWith($"A-{shopper.Customer.Id}-", a.XPayOrderId));
        Assert.NotEqual(attempts[0].XPayOrderId, attempts[1].XPayOrderId);
        var sent = (await host.GatewayOrderAsync(attempts[0].XPayOrderId))["orderStatus"]!["order"]!;
        // The first attempt sent 4980 minor units for this cart, with its order GUID in the custom
        // field.
        Assert.Equal(("4980", attempts[0].OrderGuid.ToString()), ((string)sent["amount"], (string)sent["customField"]));
        Assert.Empty(shopper.Orders());

        var noAddress = host.Browser();
        // A customer without a billing address is refused before any gateway call, with the
        // billing email message.
        noAddress.Customer.BillingAddressId = null;
        host.Data.Update(noAddress.Customer);
        await noAddress.AddToCartAsync();
        Assert.Contains("A billing email is required.", await (await noAddress.PostAsync("/startnexixpay")).Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData(false, "pay", PaymentStatus.Paid, "/orderdetails/", "Plugin state: Paid")]
    [InlineData(true, "pay", PaymentStatus.Paid, "/checkout/completed/", "Plugin state: Paid")]
    [InlineData(false, "decline", PaymentStatus.Pending, "The card authorization failed (DECLINED).", "non e' andata a buon fine: DECLINED")]
    public async Task Return_settles_the_order_or_shows_the_failure_with_retry(bool paymentFirst, string action, PaymentStatus status, string landing, string note)
    {
        await host.SettingsAsync(s => s.CreateOrderMode = paymentFirst ? CreateOrderMode.AfterPayment : CreateOrderMode.AfterResult);
        // Notifications are dropped, so the shopper's return alone must settle or fail the order.
        host.DropNotifications = true;
        var shopper = host.Browser();
        await shopper.AddToCartAsync();
        var page = paymentFirst ? await shopper.StartPaymentAsync() : (await shopper.PlaceOrderAsync()).Page;

        var back = await shopper.Web.GetAsync(await host.HostedPageAsync(page, action));

        var order = shopper.Orders().Single();
        Assert.Equal(status, order.PaymentStatus);
        // The order note includes the gateway's own message, which for a decline is in Italian.
        Assert.Contains(note, host.Notes(order.Id));
        // A paid return redirects, order-first to order details and payment-first to checkout
        // completed; a decline stays on a page with the failure and a link to the order.
        if (status == PaymentStatus.Paid)
            Assert.Equal(landing + order.Id, await shopper.RedirectAsync(back));
        else
        {
            var page2 = await back.Content.ReadAsStringAsync();
            Assert.Contains(landing, page2);
            Assert.Contains($"href=\"/orderdetails/{order.Id}\"", page2);
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Cancel_notes_the_order_and_offers_a_retry_or_marks_the_attempt_and_returns_to_the_cart(bool paymentFirst)
    {
        await host.SettingsAsync(s => s.CreateOrderMode = paymentFirst ? CreateOrderMode.AfterPayment : CreateOrderMode.AfterResult);
        var shopper = host.Browser();
        await shopper.AddToCartAsync();
        var page = paymentFirst ? await shopper.StartPaymentAsync() : (await shopper.PlaceOrderAsync()).Page;

        var back = await shopper.Web.GetAsync(await host.HostedPageAsync(page, "cancel"));

        // Payment-first: cancelling sends the shopper to the cart, marks the attempt Cancelled and
        // creates no order.
        if (paymentFirst)
        {
            Assert.Equal("/cart", await shopper.RedirectAsync(back));
            var attempt = (await host.ManagerAsync(m => m.GetPendingPaymentAsync(shopper.Customer, 1))).Attempts.Single();
            Assert.Equal("Cancelled", attempt.State);
            Assert.Empty(shopper.Orders());
            return;
        }

        var order = shopper.Orders().Single();
        // Order-first: the order stays Pending, gains a cancellation note and the page offers a
        // reorder link.
        Assert.Contains($"href=\"/reorder/{order.Id}\"", await back.Content.ReadAsStringAsync());
        Assert.Contains($"NexiXPay checkout was cancelled and XPayOrderId {await host.XPayOrderIdAsync(order)} does not confirm a payment.", host.Notes(order.Id));
        Assert.Equal(PaymentStatus.Pending, host.Order(order.Id).PaymentStatus);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Notification_alone_marks_the_order_paid_or_places_it(bool paymentFirst)
    {
        await host.SettingsAsync(s => s.CreateOrderMode = paymentFirst ? CreateOrderMode.AfterPayment : CreateOrderMode.AfterResult);
        var shopper = host.Browser();
        await shopper.AddToCartAsync();
        var page = paymentFirst ? await shopper.StartPaymentAsync() : (await shopper.PlaceOrderAsync()).Page;

        // The shopper never follows the return link, so only the gateway notification can mark the
        // order paid or place it.
        await host.HostedPageAsync(page, "pay");

        var order = shopper.Orders().Single();
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Contains("Plugin state: Paid", host.Notes(order.Id));
    }

    [Fact]
    public async Task Success_callback_places_the_order_of_a_pending_attempt()
    {
        await host.SettingsAsync(s => s.CreateOrderMode = CreateOrderMode.AfterPayment);
        // With notifications dropped and no return followed, the attempt stays pending and no
        // order exists until the Success post.
        host.DropNotifications = true;
        var shopper = host.Browser();
        await shopper.AddToCartAsync();
        await host.HostedPageAsync(await shopper.StartPaymentAsync(), "pay");
        var attempt = (await host.ManagerAsync(m => m.GetPendingPaymentAsync(shopper.Customer, 1))).Attempts.Single();
        Assert.Empty(shopper.Orders());

        // The Success endpoint takes the customer id, XPay order id and the attempt's security
        // token.
        var response = await shopper.PostAsync("/Admin/NexiXPayPayment/Success", ("customerId", shopper.Customer.Id.ToString()),
            ("xpayOrderId", attempt.XPayOrderId), ("token", attempt.SecurityToken));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var order = shopper.Orders().Single();
        // The placed order reuses the attempt's order GUID and stores its XPay order id.
        Assert.Equal((PaymentStatus.Paid, attempt.OrderGuid), (order.PaymentStatus, order.OrderGuid));
        Assert.Equal(attempt.XPayOrderId, await host.XPayOrderIdAsync(order));
    }

    [Fact]
    public async Task Capture_of_an_authorised_payment()
    {
        // A second key with Authorize mode leaves the paid order only Authorized until the admin
        // captures it.
        await host.SettingsAsync(s => { s.ApiKey = Host.KeyLater; s.TransactMode = TransactMode.Authorize; });
        var (_, order, xpayOrderId) = await PaidOrderAsync();
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);

        await AdminOrderAsync(order.Id, "capture");

        Assert.Equal(PaymentStatus.Paid, host.Order(order.Id).PaymentStatus);
        // The gateway's operation log must show a capture of the full 1250 minor units.
        Assert.Contains("CAPTURE EXECUTED 1250", await host.OperationsAsync(xpayOrderId, Host.KeyLater));
        Assert.Contains("NexiXPay payment captured.", host.Notes(order.Id));
    }

    [Theory]
    [InlineData("partialrefund", "5.00", PaymentStatus.PartiallyRefunded, "500")]
    [InlineData("refund", "0", PaymentStatus.Refunded, "1250")]
    public async Task Refund_full_and_partial(string operation, string amount, PaymentStatus status, string refunded)
    {
        await host.SettingsAsync();
        var (_, order, xpayOrderId) = await PaidOrderAsync();
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);

        await AdminOrderAsync(order.Id, operation, amount);

        Assert.Equal(status, host.Order(order.Id).PaymentStatus);
        Assert.Contains($"REFUND EXECUTED {refunded}", await host.OperationsAsync(xpayOrderId));
        Assert.Contains("NexiXPay refund created.", host.Notes(order.Id));
    }

    [Fact]
    public async Task Void_of_an_authorised_payment()
    {
        await host.SettingsAsync(s => s.ApiKey = Host.KeyLater);
        var (_, order, xpayOrderId) = await PaidOrderAsync();
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);

        await AdminOrderAsync(order.Id, "void");

        Assert.Equal(PaymentStatus.Voided, host.Order(order.Id).PaymentStatus);
        // The note checked here is the one VoidAsync writes in its Authorized branch.
        Assert.Contains("VOID EXECUTED 1250", await host.OperationsAsync(xpayOrderId, Host.KeyLater));
        Assert.Contains("NexiXPay refund accepted for authorization", host.Notes(order.Id));
    }
}
