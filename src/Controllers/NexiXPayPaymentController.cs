/*
 * Runs the customer's step from a placed order to the Nexi X-Pay hosted payment page (HPP).
 * RedirectHandler checks that the order belongs to the current customer, uses this payment method
 * and is still pending. It then asks the payment manager whether an earlier gateway session
 * already covers the order, and only otherwise creates a new hosted session and redirects to it.
 * The helpers build the absolute return and cancel URLs handed to the gateway and render a plain
 * HTML fallback page when the flow stops before that redirect. Debug logging goes through
 * ZENDATRALogger and only runs when the plugin's showDebugInfo setting was on at construction.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Controllers;

public partial class NexiXPayPaymentController : BasePaymentController
{
    #region Fields

    private readonly INexiXPayPaymentManager _nexiXPayPaymentManager;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IOrderService _orderService;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly OrderSettings _orderSettings;
    private readonly NexiXPayPaymentSettings _nexiXPayPaymentSettings;
    /// <summary>
    /// Copied once from the settings in the constructor, so a settings change only affects
    /// controller instances created afterwards.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public NexiXPayPaymentController(
        INexiXPayPaymentManager nexiXPayPaymentManager,
        IPaymentPluginManager paymentPluginManager,
        IGenericAttributeService genericAttributeService,
        IOrderService orderService,
        ICustomerService customerService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        IShoppingCartService shoppingCartService,
        OrderSettings orderSettings,
        NexiXPayPaymentSettings nexiXPayPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _nexiXPayPaymentManager = nexiXPayPaymentManager;
        _paymentPluginManager = paymentPluginManager;
        _genericAttributeService = genericAttributeService;
        _orderService = orderService;
        _customerService = customerService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _shoppingCartService = shoppingCartService;
        _orderSettings = orderSettings;
        _nexiXPayPaymentSettings = nexiXPayPaymentSettings;
        _showDebugInfo = nexiXPayPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Writes a diagnostic message to <see cref="ZENDATRALogger"/>.
    /// </summary>
    /// <param name="message">The diagnostic message.</param>
    private async Task LogAsync(string message)
    {
        // Debug output is opt-in, so with the setting off this method writes nothing, even when a
        // caller did not check the flag first.
        if (!_showDebugInfo)
        {
            return;
        }

        await _zendatraLogger.AddAsync(ZENDATRALogType.Warning, message, null, null, true);
    }

    /// <summary>
    /// Returns a fallback page for failures before an external HPP redirect.
    /// </summary>
    private Task<IActionResult> RenderFallbackAsync(string warning, string returnUrl = null, string returnText = null)
    {
        return RenderFallbackAsync(new List<string> { warning }, returnUrl, returnText);
    }

    /// <summary>
    /// Builds a standalone HTML page rather than a Razor view. Each warning and the title and link
    /// text are HTML-encoded, and the link appears only when a return URL is given.
    /// </summary>
    private async Task<IActionResult> RenderFallbackAsync(IList<string> warnings, string returnUrl = null, string returnText = null)
    {
        var title = await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NexiXPayPayment.HostedPayment.ErrorTitle");
        // A missing or blank resource falls back to an English literal, so the page never shows an
        // empty heading.
        if (string.IsNullOrWhiteSpace(title))
        {
            title = "Payment not available";
        }

        // A caller-supplied link text takes priority; otherwise the shared "Common.Back" resource
        // is used, and then the literal "Back".
        var backText = string.IsNullOrWhiteSpace(returnText)
            ? await _localizationService.GetResourceAsync("Common.Back")
            : returnText;
        if (string.IsNullOrWhiteSpace(backText))
        {
            backText = "Back";
        }

        // Blank entries are dropped. For example, warnings { "", "Card refused" } produce exactly
        // one alert div, and an empty list produces none.
        var warningsHtml = string.Join("", warnings.Where(warning => !string.IsNullOrWhiteSpace(warning))
            .Select(warning => $"<div class=\"alert alert-warning\">{WebUtility.HtmlEncode(warning)}</div>"));
        var actionHtml = string.IsNullOrWhiteSpace(returnUrl)
            ? string.Empty
            : $"<p><a class=\"btn btn-secondary\" href=\"{returnUrl}\">{WebUtility.HtmlEncode(backText)}</a></p>";

        var html = $@"<!doctype html>
<html lang=""it"">
<head>
<meta charset=""utf-8"" />
<title>{WebUtility.HtmlEncode(title)}</title>
</head>
<body class=""nopPage"">
<div class=""container"" style=""max-width: 720px; padding: 40px 16px;"">
<h1 class=""text-center"">{WebUtility.HtmlEncode(title)}</h1>
{warningsHtml}
{actionHtml}
</div>
</body>
</html>";

        // Status 200 is returned even though this is an error page, so the browser shows the
        // content instead of a server error screen.
        return new ContentResult
        {
            Content = html,
            ContentType = "text/html",
            StatusCode = 200
        };
    }

    /// <summary>
    /// Turns null into an empty string before encoding, so callers get "" rather than null.
    /// </summary>
    private static string HtmlEncode(string value) => WebUtility.HtmlEncode(value ?? "");

    private string GetRedirectHandlerUrl() => Url.RouteUrl(NexiXPayDefaults.RedirectHandlerRoute);

    private async Task<string> GetErrorUrlAsync()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

        // cart.Any() is evaluated first, so the shipping check never runs on an empty cart; all
        // three conditions must hold for the payment-method route.
        var showCheckoutOptions = cart.Any() &&
            await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart) &&
            _orderSettings.OnePageCheckoutEnabled;

        return showCheckoutOptions
            ? Url.RouteUrl(NexiXPayDefaults.CheckoutPaymentMethodRoute)
            : Url.RouteUrl(NexiXPayDefaults.OnePageCheckoutRoute);
    }

    private string GetSuccessUrl() => Url.RouteUrl(NexiXPayDefaults.CheckoutCompletedRoute);

    private string GetCurrentRequestProtocol() => _webHelper.GetCurrentRequestProtocol();

    /// <summary>
    /// Passing the request protocol makes RouteUrl return an absolute URL. The gateway needs this
    /// because it sends the customer back from its own domain. Both guids travel as route values so
    /// the return handler can find the customer and order without relying on the session.
    /// </summary>
    private string GetReturnHandlerUrl(Guid customerGuid, Guid orderGuid) =>
        Url.RouteUrl(NexiXPayDefaults.ReturnHandlerRoute, new
        {
            customerGuid,
            orderGuid
        }, GetCurrentRequestProtocol());


    /// <summary>
    /// Built the same way as the return URL, with the same guids, so the cancel handler can find
    /// the same customer and order.
    /// </summary>
    private string GetCancelHandlerUrl(Guid customerGuid, Guid orderGuid) =>
        Url.RouteUrl(NexiXPayDefaults.CancelHandlerRoute, new
        {
            customerGuid,
            orderGuid
        }, GetCurrentRequestProtocol());

    /// <summary>
    /// Relative URL, used only for links shown on this site's fallback page.
    /// </summary>
    private string GetRepeatOrderUrl(int orderId) =>
        Url.RouteUrl(NexiXPayDefaults.RepeatOrderRoute, new { orderId });

    private async Task<string> GetReturnMaxWaitErrorUrlAsync()
    {
        var orderDetailsUrl = Url.RouteUrl("OrderDetails", new { orderId = 0 });
        if (!string.IsNullOrWhiteSpace(orderDetailsUrl))
        {
            return orderDetailsUrl;
        }

        var historyUrl = Url.RouteUrl("CustomerOrders");
        if (!string.IsNullOrWhiteSpace(historyUrl))
        {
            return historyUrl;
        }

        return Url.RouteUrl("HomePage") ?? "/";
    }

    /// <summary>
    /// Returns true when the payment state is paid, authorized or pending.
    /// </summary>
    private static bool CanRestoreOrder(NexiXPayPaymentState state) =>
        state is NexiXPayPaymentState.Paid or NexiXPayPaymentState.Authorized or NexiXPayPaymentState.Pending;

    /// <summary>
    /// Builds a customer-facing message for a payment that the gateway did not complete.
    /// </summary>
    private async Task<string> GetGatewayErrorMessageAsync(NexiXPayPaymentState state, NexiXPayOperation authorization)
    {
        // Picks a per-state English text used only when no localized resource exists. For example,
        // Declined gives "The payment was declined by the gateway.", and any state not listed
        // gives the "not authorized" text.
        var technicalMessage = state == NexiXPayPaymentState.Refunded
            ? "The payment was refunded by the gateway."
            : state == NexiXPayPaymentState.Canceled
                ? "The payment was cancelled by the gateway."
                : state switch
                {
                    NexiXPayPaymentState.Declined => "The payment was declined by the gateway.",
                    NexiXPayPaymentState.Failed => "The payment failed at the gateway.",
                    _ => "The payment was not authorized by the gateway."
                };

        // A non-empty localized resource replaces the technical text for every state, so with the
        // resource set, all failures show the same message.
        return await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NexiXPayPayment.HostedPayment.GatewayError")
            is { Length: > 0 } resource
            ? resource
            : technicalMessage;
    }

    /// <summary>
    /// Gets the customer by guid and indicates whether the current session is authenticated
    /// as that customer.
    /// </summary>
    private async Task<(Nop.Core.Domain.Customers.Customer Customer, bool IsCurrentCustomer)> GetCustomerInfoAsync(Guid customerGuid)
    {
        var currentCustomer = await _workContext.GetCurrentCustomerAsync();
        // When the guid matches the signed-in customer, that object is reused and no lookup is
        // made; otherwise the customer is loaded by guid and the flag is false.
        var isCurrentCustomer = currentCustomer.CustomerGuid == customerGuid;

        var customer = isCurrentCustomer
            ? currentCustomer
            : await _customerService.GetCustomerByGuidAsync(customerGuid);

        return (customer, isCurrentCustomer);
    }

    private static bool IsSameSecretToken(string expectedToken, string actualToken)
    {
        // A null or empty value on either side never matches, so an unset expected token cannot be
        // matched by sending an empty one.
        if (string.IsNullOrEmpty(expectedToken) || string.IsNullOrEmpty(actualToken))
        {
            return false;
        }

        // Both values are trimmed before comparison, so " abc" and "abc" count as equal.
        var expected = Encoding.UTF8.GetBytes(expectedToken.Trim());
        var actual = Encoding.UTF8.GetBytes(actualToken.Trim());

        // FixedTimeEquals takes the same time whatever the byte contents, and returns false when
        // the byte lengths differ.
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    #endregion

    #region Methods

    /// <summary>
    /// nopCommerce redirects the customer here once the order is placed and the plugin has asked
    /// for a redirect. The action builds the X-Pay HPP session and sends the customer to the gateway.
    /// </summary>
    /// <param name="orderId">Order to pay.</param>
    public async Task<IActionResult> RedirectHandler(int orderId)
    {
        if (!await IsPluginActiveAsync())
        {
            // Throws instead of rendering the fallback page, because the check runs before the try
            // block.
            throw new NopException("Nexi X-Pay plugin is not configured.");
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var order = await _orderService.GetOrderByIdAsync(orderId);
        // Challenge is returned when the order is missing, deleted or owned by another customer,
        // so a guessed orderId cannot start a payment for someone else's order.
        if (order == null || order.Deleted || order.CustomerId != customer.Id)
        {
            return Challenge();
        }

        if (_showDebugInfo)
        {
            await LogAsync($"Nexi X-Pay RedirectHandler order {order.Id}: paymentStatus={order.PaymentStatus}, paymentMethod={order.PaymentMethodSystemName}, xpayOrderId={order.AuthorizationTransactionId}");
        }

        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
        {
            // Orders placed with another payment method skip the gateway and go straight to the
            // completed page.
            return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
        }

        // Only pending orders may open a new gateway session; paid, refunded or other states get a
        // warning page instead.
        if (order.PaymentStatus != PaymentStatus.Pending)
        {
            var warning = await _localizationService.GetResourceAsync(
                "MelveVo.Plugin.Payments.NexiXPayPayment.HostedPayment.StatusWarning");
            // The resource is a format string with {0} for the custom order number and {1} for the
            // payment status.
            var message = string.Format(warning, order.CustomOrderNumber, order.PaymentStatus);
            var returnUrl = GetRepeatOrderUrl(order.Id);
            var returnText = await GetBackToCartTextAsync();
            return await RenderFallbackAsync(message, returnUrl, returnText);
        }

        // If the manager reports that the order was created after the payment, the customer is
        // sent to the completed page instead of a second hosted session.
        if (await _nexiXPayPaymentManager.IsCreatedAfterPaymentAsync(order))
        {
            if (_showDebugInfo)
            {
                await LogAsync($"Nexi X-Pay RedirectHandler order {order.Id}: createHostedPayment returned pending before redirect, forcing return flow.");
            }

            return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
        }

        try
        {
            // Steps that reuse an earlier session run only when an X-Pay order id is already
            // stored on the order, which normally means an earlier visit started a session.
            var xpayOrderId = await _nexiXPayPaymentManager.GetXPayOrderIdAsync(order);
            if (!string.IsNullOrWhiteSpace(xpayOrderId))
            {
                var existingStatus = await _nexiXPayPaymentManager.GetOrderStatusAsync(xpayOrderId, order.StoreId);
                if (existingStatus is not null)
                {
                    // Synchronizes the local order with the gateway's status before deciding, so
                    // the completed page reflects the latest payment result.
                    await _nexiXPayPaymentManager.CheckOrderAsync(order, existingStatus);

                    var existingState = _nexiXPayPaymentManager.ResolveState(existingStatus, out var existingAuthorization);
                    var pendingExpired = _nexiXPayPaymentManager.IsPendingExpired(existingStatus, order.CreatedOnUtc);

                    if (_showDebugInfo)
                    {
                        await LogAsync($"Nexi X-Pay RedirectHandler order {order.Id}: existing xpayOrderId {xpayOrderId}, state {existingState}, pendingExpired {pendingExpired}");
                    }

                    // A paid, authorized or still-pending session that has not passed the timeout
                    // is kept, and the customer does not pay twice.
                    if (CanRestoreOrder(existingState) && !pendingExpired)
                    {
                        return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
                    }

                    // An expired pending session is only noted here. The flow then falls through
                    // to the previous-attempt check and, if nothing is found, creates a fresh
                    // session.
                    if (pendingExpired)
                    {
                        await _nexiXPayPaymentManager.SaveOrderNoteAsync(order,
                            $"Nexi X-Pay RedirectHandler: previous HPP session {xpayOrderId} expired (> {NexiXPayDefaults.PendingPaymentTimeoutMinutes} min) without payment; creating a new order.",
                            false,
                            false);
                    }
                }

                // Also covers earlier attempts that used other X-Pay order ids. An active one is
                // synchronized and treated like a completed checkout.
                var existingAttemptStatus = await _nexiXPayPaymentManager.FindActivePreviousAttemptAsync(order);
                if (existingAttemptStatus is not null)
                {
                    await _nexiXPayPaymentManager.CheckOrderAsync(order, existingAttemptStatus);
                    return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
                }
            }

            // The manager returns the X-Pay order id it sent along with the response; the id is
            // used here only for the debug log.
            var (response, sentXPayOrderId) = await _nexiXPayPaymentManager.CreateHostedPaymentAsync(order, customer, store,
                GetReturnHandlerUrl(customer.CustomerGuid, order.OrderGuid),
                GetCancelHandlerUrl(customer.CustomerGuid, order.OrderGuid));

            if (_showDebugInfo)
            {
                await LogAsync($"Nexi X-Pay RedirectHandler order {order.Id}: xpayOrderId {sentXPayOrderId}, redirecting to {response.HostedPage}");
            }

            // Redirect (not LocalRedirect) is needed because HostedPage is an external gateway
            // URL.
            return Redirect(response.HostedPage);
        }
        catch (Services.NexiXPayException exc)
        {
            await _logger.ErrorAsync($"Nexi X-Pay order {order.Id}: {exc.Message}", exc);
            await _nexiXPayPaymentManager.SaveOrderNoteAsync(order, "Create hosted payment failed: " + exc.Message, false, false);

            var warning = await _localizationService.GetResourceAsync(
                "MelveVo.Plugin.Payments.NexiXPayPayment.HostedPayment.WarningForm");
            var message = string.Format(warning, exc.Message);
            var returnUrl = GetRepeatOrderUrl(order.Id);
            var returnText = await GetBackToCartTextAsync();
            return await RenderFallbackAsync(message, returnUrl, returnText);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"Nexi X-Pay order {order.Id}: {exc.Message}", exc);

            var warning = await _localizationService.GetResourceAsync(
                "MelveVo.Plugin.Payments.NexiXPayPayment.HostedPayment.Exception");
            var message = string.Format(warning, exc.Message);
            var returnUrl = GetRepeatOrderUrl(order.Id);
            var returnText = await GetBackToCartTextAsync();
            return await RenderFallbackAsync(message, returnUrl, returnText);
        }
    }
    #endregion
}
