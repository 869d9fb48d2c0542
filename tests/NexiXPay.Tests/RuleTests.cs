// The rules the jobs rest on, reached as the program joins them: the manager and the API client from the
// example store's services, the settings and notification through their routes, the static helpers directly.
using System.Net;
using System.Text;
using MelveVo.Plugin.Payments.NexiXPayPayment;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using MelveVo.Plugin.Payments.NexiXPayPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;

namespace NexiXPay.Tests;

/// <summary>
/// Rules that need the store's services or routes, so these tests share the Host with JobTests and
/// run in sequence with them.
/// </summary>
[Collection(HostCollection.Name)]
public class HostRuleTests(Host host)
{
    /// <summary>An order status as the gateway sends it; operations as "TYPE RESULT amount minutesAgo".</summary>
    private static NexiXPayOrderStatusResponse Status(string capturedAmount, params string[] operations) =>
        JsonConvert.DeserializeObject<NexiXPayOrderStatusResponse>(JsonConvert.SerializeObject(new
        {
            orderStatus = new { order = new { orderId = "7-ABCDEF", amount = "1000", currency = "EUR" }, authorizedAmount = "1000", capturedAmount },
            operations = operations.Select((o, i) => o.Split(' ')).Select((o, i) => new
            {
                orderId = "7-ABCDEF", operationId = $"OP{i}", operationType = o[0], operationResult = o[1], operationAmount = o[2],
                operationCurrency = "EUR", operationTime = DateTime.UtcNow.AddMinutes(-int.Parse(o[3]))
            })
        }));

    /// <summary>
    /// No operations gives NotStarted. An executed authorization with 1000 captured gives Paid. An
    /// authorization without capture gives Authorized until a later capture (Paid) or void
    /// (Voided). A VOIDED, DECLINED or PENDING authorization gives Canceled, Failed or Pending.
    /// </summary>
    [Theory]
    [InlineData(NexiXPayPaymentState.NotStarted, "0")]
    [InlineData(NexiXPayPaymentState.Paid, "1000", "AUTHORIZATION EXECUTED 1000 5")]
    [InlineData(NexiXPayPaymentState.Authorized, "0", "AUTHORIZATION AUTHORIZED 1000 5")]
    [InlineData(NexiXPayPaymentState.Paid, "1000", "AUTHORIZATION AUTHORIZED 1000 5", "CAPTURE EXECUTED 1000 1")]
    [InlineData(NexiXPayPaymentState.Voided, "0", "AUTHORIZATION AUTHORIZED 1000 5", "VOID EXECUTED 1000 1")]
    [InlineData(NexiXPayPaymentState.Canceled, "0", "AUTHORIZATION VOIDED 1000 5")]
    [InlineData(NexiXPayPaymentState.Failed, "0", "AUTHORIZATION DECLINED 1000 5")]
    [InlineData(NexiXPayPaymentState.Pending, "0", "AUTHORIZATION PENDING 1000 5")]
    public async Task State_is_resolved_from_the_operations(NexiXPayPaymentState expected, string captured, params string[] operations)
    {
        var state = await host.ManagerAsync(m => Task.FromResult(m.ResolveState(Status(captured, operations), out _)));
        Assert.Equal(expected, state);
    }

    /// <summary>
    /// Both statuses are 61 minutes old. The test expects the pending one to be past the timeout
    /// and the authorized one never to expire.
    /// </summary>
    [Fact]
    public async Task Only_a_pending_payment_expires_after_the_timeout()
    {
        var expired = await host.ManagerAsync(m => Task.FromResult((
            m.IsPendingExpired(Status("0", "AUTHORIZATION PENDING 1000 61"), DateTime.UtcNow),
            m.IsPendingExpired(Status("0", "AUTHORIZATION AUTHORIZED 1000 61"), DateTime.UtcNow))));
        Assert.Equal((true, false), expired);
    }

    /// <summary>
    /// Rounds to the currency's decimals, with midpoints away from zero: 12.345 EUR becomes 12.35,
    /// 1234.5 JPY becomes 1235, and 1.2345 KWD becomes 1.235. Each is then sent as 1235 minor
    /// units. Banker's rounding would give 12.34 and 1234 instead.
    /// </summary>
    [Theory]
    [InlineData(12.345, "EUR", 12.35, "1235")]
    [InlineData(1234.5, "JPY", 1235, "1235")]
    [InlineData(1.2345, "KWD", 1.235, "1235")]
    public async Task Amounts_are_rounded_to_the_currency_and_sent_in_minor_units(decimal amount, string currency, decimal rounded, string minor)
    {
        var result = await host.ManagerAsync(m => ((NexiXPayPaymentManager)m).GetAmountAsync(amount, currency, false));
        Assert.Equal((rounded, minor), (result, NexiXPayAmount.ToMinorUnits(result, currency)));
    }

    /// <summary>
    /// Each row replaces one field of a valid form. Out-of-range ids 7, 9 and 5 fall back to XPay,
    /// AfterResult and Immediate. A payment service is trimmed and upper-cased, and an unknown one
    /// becomes empty. Angle brackets are dropped from the description, a blank description becomes
    /// the default, and 300 characters are cut to 255.
    /// </summary>
    public static TheoryData<string, string, string, string> SavedFields => new()
    {
        { "PlatformId", "7", nameof(NexiXPayPaymentSettings.Platform), "XPay" },
        { "CreateOrderModeId", "9", nameof(NexiXPayPaymentSettings.CreateOrderMode), "AfterResult" },
        { "TransactModeId", "5", nameof(NexiXPayPaymentSettings.TransactMode), "Immediate" },
        { "PaymentService", " paypal ", nameof(NexiXPayPaymentSettings.PaymentService), "PAYPAL" },
        { "PaymentService", "BOGUS", nameof(NexiXPayPaymentSettings.PaymentService), "" },
        { "Description", " <b>Shop</b> ", nameof(NexiXPayPaymentSettings.Description), "b Shop /b" },
        { "Description", " ", nameof(NexiXPayPaymentSettings.Description), "Order payment" },
        { "Description", new string('d', 300), nameof(NexiXPayPaymentSettings.Description), new string('d', 255) }
    };

    [Theory]
    [MemberData(nameof(SavedFields))]
    public async Task Settings_are_normalised_when_saved(string field, string value, string setting, string expected)
    {
        // The settings start on non-default values, so a fallback to the defaults shows up as a
        // change rather than as a leftover.
        await host.SettingsAsync(s => { s.Platform = NexiXPayPlatform.Global; s.CreateOrderMode = CreateOrderMode.AfterPayment; s.TransactMode = TransactMode.Authorize; });
        // The indexer entry [field] = value comes last and replaces the baseline entry for the
        // same key, so only that one field differs from the valid form.
        var form = new Dictionary<string, string>
        {
            ["save"] = "save", ["ApiKey"] = Host.KeyNow, ["PlatformId"] = "1", ["CreateOrderModeId"] = "1", ["TransactModeId"] = "1",
            ["PaymentService"] = "CARDS", ["Description"] = "Shop", [field] = value
        };

        await host.Browser(admin: true).Web.PostAsync("/Admin/NexiXPayPaymentSettings/Configure", new FormUrlEncodedContent(form));

        var settings = await host.LoadSettingsAsync();
        // Compares the setting's ToString, so enums are checked by name, e.g. "AfterResult".
        Assert.Equal(expected, typeof(NexiXPayPaymentSettings).GetProperty(setting)!.GetValue(settings)!.ToString());
    }

    /// <summary>
    /// The order stays Pending in every case. Empty bodies, missing tokens and wrong tokens get
    /// 400. A right token for an XPay id that matches no order is acknowledged with 200 and changes
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData("", HttpStatusCode.BadRequest)]
    [InlineData("{\"operation\":{\"orderId\":\"{id}-ABCDEF\",\"operationResult\":\"EXECUTED\"}}", HttpStatusCode.BadRequest)]
    [InlineData("{\"securityToken\":\"wrong\",\"operation\":{\"orderId\":\"{id}-ABCDEF\"}}", HttpStatusCode.BadRequest)]
    [InlineData("{\"securityToken\":\"right\",\"operation\":{\"orderId\":\"{id}-ZZZZZZ\"}}", HttpStatusCode.OK)]
    public async Task Notification_refuses_an_empty_body_a_missing_or_wrong_token_and_ignores_an_unknown_order(string body, HttpStatusCode expected)
    {
        await host.SettingsAsync();
        // Inserted directly and given the XPay id and token attributes, so the notification has an
        // order to match against "{id}-ABCDEF".
        var order = host.Data.Insert(new Order
        {
            OrderGuid = Guid.NewGuid(), StoreId = 1, CustomerId = 1, OrderTotal = 10m, CustomerCurrencyCode = "EUR", CurrencyRate = 1m,
            PaymentStatus = PaymentStatus.Pending, PaymentMethodSystemName = PluginLog.SystemName, CreatedOnUtc = DateTime.UtcNow
        });
        await host.UseAsync(async sp =>
        {
            var attributes = sp.GetRequiredService<IGenericAttributeService>();
            await attributes.SaveAttributeAsync(order, NexiXPayDefaults.XPayOrderIdAttribute, $"{order.Id}-ABCDEF");
            await attributes.SaveAttributeAsync(order, NexiXPayDefaults.SecurityTokenAttribute, "right");
            return 0;
        });

        var response = await host.Browser().Web.PostAsync("/notifynexixpay",
            new StringContent(body.Replace("{id}", order.Id.ToString()), Encoding.UTF8, "application/json"));

        Assert.Equal(expected, response.StatusCode);
        Assert.Equal(PaymentStatus.Pending, host.Order(order.Id).PaymentStatus);
    }

    /// <summary>
    /// A JSON error list maps to "description (code)". 401 and an empty 404 map to fixed messages.
    /// A non-JSON error body becomes the message as it is. A 200 with a body that is not JSON
    /// becomes a parse error with Status 0.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "{\"errors\":[{\"code\":\"GW0007\",\"description\":\"Order not found\"}]}", "Order not found (GW0007)", true)]
    [InlineData(HttpStatusCode.Unauthorized, "", "Invalid XPay API key.", false)]
    [InlineData(HttpStatusCode.NotFound, "", "XPay resource not found.", true)]
    [InlineData(HttpStatusCode.BadGateway, "<html>proxy error</html>", "<html>proxy error</html>", false)]
    [InlineData(HttpStatusCode.OK, "<html>not json</html>", "XPay API response could not be parsed:", false)]
    public async Task Api_client_maps_gateway_errors(HttpStatusCode code, string body, string message, bool notFound)
    {
        await host.SettingsAsync();
        // Answers the API client's call from inside the store. The reply is cleared right after
        // the call so later calls reach the gateway again; SettingsAsync would clear it too.
        host.GatewayReply = _ => new HttpResponseMessage(code) { Content = new StringContent(body) };

        var error = await host.UseAsync(sp => Assert.ThrowsAsync<NexiXPayException>(() =>
            sp.GetRequiredService<INexiXPayApiClient>().GetOrderAsync("7-ABCDEF", Host.KeyNow, NexiXPayDefaults.SandboxApiBaseUrl)));
        host.GatewayReply = null;

        Assert.StartsWith(message, error.Message);
        // Status is 0 only for the parse failure on a 200 response; otherwise it is the HTTP code,
        // and only 404 counts as not found.
        Assert.Equal((code == HttpStatusCode.OK ? 0 : (int)code, notFound), (error.Status, error.IsNotFound));
    }
}

/// <summary>
/// Static helpers tested without the Host.
/// </summary>
public class RuleTests
{
    [Fact]
    public void Order_id_before_payment_carries_the_order_id()
    {
        // For 42 the id is "42-" followed by six upper-case hex digits. It parses back to order
        // 42, and it is neither an after-payment id nor a carrier of a customer id.
        var id = NexiXPayOrderIdHelper.BuildBeforePayment(42);
        Assert.Matches("^42-[0-9A-F]{6}$", id);
        Assert.True(NexiXPayOrderIdHelper.TryGetNopOrderId(id, out var orderId) && orderId == 42);
        Assert.False(NexiXPayOrderIdHelper.IsAfterPayment(id) || NexiXPayOrderIdHelper.TryGetCustomerId(id, out _));
    }

    [Fact]
    public void Order_id_after_payment_carries_the_customer_id()
    {
        // The "A-" prefix marks an after-payment id. The customer id parses back, and no order id
        // can be read from it.
        var id = NexiXPayOrderIdHelper.BuildAfterPayment(7);
        Assert.Matches("^A-7-[0-9A-F]{6}$", id);
        Assert.True(NexiXPayOrderIdHelper.TryGetCustomerId(id, out var customerId) && customerId == 7);
        Assert.True(NexiXPayOrderIdHelper.IsAfterPayment(id));
        Assert.False(NexiXPayOrderIdHelper.TryGetNopOrderId(id, out _));
    }

    [Fact]
    public void Order_id_longer_than_the_gateway_takes_is_refused() =>
        Assert.Throws<InvalidOperationException>(() => NexiXPayOrderIdHelper.BuildAfterPayment(int.MaxValue));

    [Fact]
    public void Cart_fingerprint_ignores_the_order_of_items_and_changes_with_an_item()
    {
        // Only product and quantity vary between calls; every other input, including the 49.8 EUR
        // total, stays fixed.
        string Fingerprint(params (int Product, int Quantity)[] items) => NexiXPayCartFingerprint.Compute(
            items.Select(i => new NexiXPayCartFingerprint.Item(i.Product, null, i.Quantity, 0m, null, null)),
            null, "", "", 1, null, ";", false, 49.8m, "EUR");

        // Swapping the item order must keep the fingerprint, and changing one quantity must change
        // it.
        Assert.Equal(Fingerprint((1, 1), (2, 1)), Fingerprint((2, 1), (1, 1)));
        Assert.NotEqual(Fingerprint((1, 1), (2, 1)), Fingerprint((1, 1), (2, 2)));
    }

    /// <summary>
    /// The second acquire waits 50 and throws TimeoutException while the first is held. After the
    /// holder disposes, a new 50 wait succeeds, so the timed-out wait neither took nor broke the
    /// lock.
    /// </summary>
    [Fact]
    public async Task Order_lock_wait_that_times_out_throws_and_leaves_the_lock_to_its_holder()
    {
        var orderGuid = Guid.NewGuid();
        var held = await NexiXPayOrderLock.LockAsync(orderGuid);
        await Assert.ThrowsAsync<TimeoutException>(() => NexiXPayOrderLock.LockAsync(orderGuid, 50));
        held.Dispose();
        // The using releases the lock at once; getting here proves it was free.
        using (await NexiXPayOrderLock.LockAsync(orderGuid, 50)) { }
    }
}
