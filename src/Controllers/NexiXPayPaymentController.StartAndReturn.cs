/*
 * StartPayment begins a checkout in which the nop order is created only after payment. It checks
 * the mode, customer and cart, builds a quote, creates an XPay hosted payment whose return and
 * cancel URLs carry the customer guid and quote.OrderGuid, and redirects there. ReturnHandler
 * handles the customer coming back. Without a nop order for the guid it hands over to
 * ProcessReturnAsync. With one, it polls the XPay status, applies it with CheckOrderAsync, and
 * then shows either the order or a failure message. CancelHandler also redirects here when the
 * state allows restoring the order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Controllers;

public partial class NexiXPayPaymentController : BasePaymentController
{
    public async Task<IActionResult> StartPayment()
    {
        if (!await IsPluginActiveAsync())
            throw new NopException("Module is not active");

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _nexiXPayPaymentManager.LoadSettingsAsync(store.Id);

        // Only the after-payment mode starts here; other modes send the customer back to the cart.
        if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
            return RedirectToRoute("ShoppingCart");

        // Guests are challenged unless the order settings allow anonymous checkout.
        if ((await _customerService.IsGuestAsync(customer))
            && !_orderSettings.AnonymousCheckoutAllowed)
            return Challenge();

        var cart = await _shoppingCartService.GetShoppingCartAsync(
            customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
            return RedirectToRoute("ShoppingCart");

        var warnings = await _nexiXPayPaymentManager.GetCartWarningsAsync(cart, customer, store);
        // Any cart warning stops the flow before the gateway is called, and all warnings are shown
        // with a link back to the cart.
        if (warnings.Any())
        {
            if (_showDebugInfo)
                await LogAsync($"NexiXPay: customer {customer.Id} blocked, cart is not about to convert to order — {string.Join("; ", warnings)}");
            return await RenderFallbackAsync(
                warnings,
                ShoppingCartUrl(),
                await GetBackToCartTextAsync());
        }

        try
        {
            var quote = await _nexiXPayPaymentManager.BuildCartQuoteAsync(cart, customer, store, settings);

            // The same customer guid and OrderGuid later identify the pending attempt, or the
            // order, in ReturnHandler and CancelHandler.
            var (response, pending) = await _nexiXPayPaymentManager.CreateHostedPaymentFromCartAsync(
                quote, cart, customer, store,
                GetReturnHandlerUrl(customer.CustomerGuid, quote.OrderGuid),
                GetCancelHandlerUrl(customer.CustomerGuid, quote.OrderGuid));

            if (_showDebugInfo)
                await LogAsync(
                    $"NexiXPay: customer {customer.Id}, cart GUID {quote.OrderGuid}, reused {quote.OrderGuidReused}" +
                    $", XPay orderId {pending.XPayOrderId}, amount {NexiXPayAmount.Format(pending.AmountMinor, pending.Currency)}, redirecting to {response.HostedPage}");

            // No nop order exists yet at this point. ProcessReturnAsync creates it on return once
            // the state is Paid or Authorized.
            return Redirect(response.HostedPage);
        }
        catch (NexiXPayException exc)
        {
            await _logger.ErrorAsync($"Could not initiate payment for customer {customer.Id}: {exc.Message}", exc);
            // Gateway errors and other exceptions use different resource texts. Both are formatted
            // with the exception message and both lead back to the cart.
            var errorMessage = string.Format(
                await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.Error.InitiationFailed"),
                exc.Message);
            return await RenderFallbackAsync(errorMessage,
                ShoppingCartUrl(),
                await GetBackToCartTextAsync());
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"Could not initiate payment for customer {customer.Id}: {exc.Message}", exc);
            var errorMessage = string.Format(
                await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.Error.Unexpected"),
                exc.Message);
            return await RenderFallbackAsync(errorMessage,
                ShoppingCartUrl(),
                await GetBackToCartTextAsync());
        }
    }

    public async Task<IActionResult> ReturnHandler(Guid customerGuid, Guid orderGuid)
    {
        if (!await IsPluginActiveAsync())
            throw new NopException("Module is not active");

        var (customer, isCurrentCustomer) = await GetCustomerInfoAsync(customerGuid);
        var differentCustomer = !isCurrentCustomer;
        // An unknown customer gets a message with the guid and no links.
        if (customer is null)
        {
            return await RenderFallbackAsync(
                string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.Error.CustomerNotFound"),
                    customerGuid),
                null, null);
        }

        if (_showDebugInfo)
            await LogAsync($"NexiXPay: return — customer guid {customerGuid}, order guid {orderGuid}, different customer {differentCustomer}");

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);
        // With no nop order for this guid, the pending attempts for it decide the outcome.
        if (order is null)
            return await ProcessReturnAsync(customer, orderGuid, differentCustomer);

        if (order.Deleted)
        {
            var errorMessage = string.Format(
                await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.Error.OrderDeleted"),
                orderGuid);
            return await RenderFallbackAsync(errorMessage,
                Url.RouteUrl("HomePage"),
                await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.BackHome"));
        }

        // An order owned by another customer gets a challenge.
        if (order.CustomerId != customer.Id)
            return Challenge();

        var xpayOrderId = await _nexiXPayPaymentManager.GetXPayOrderIdAsync(order);
        // An order with no stored XPay id cannot be checked and gets the mismatch message.
        if (string.IsNullOrWhiteSpace(xpayOrderId))
        {
            var errorMessage = await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.Error.OrderMismatch");
            return await RenderFallbackAsync(errorMessage,
                differentCustomer ? null : OrderDetailsUrl(order.Id),
                await GetBackToOrdersTextAsync());
        }

        NexiXPayOrderStatusResponse? status = null;
        var state = NexiXPayPaymentState.NotStarted;
        NexiXPayOperation? authorization = null;
        try
        {
            // Polls the same way as ProcessReturnAsync: up to ReturnStatusRetries calls,
            // ReturnStatusDelayMs apart, stopping once an operation is resolved.
            for (var attempt = 0; attempt < NexiXPayDefaults.ReturnStatusRetries; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(NexiXPayDefaults.ReturnStatusDelayMs);

                status = await _nexiXPayPaymentManager.GetOrderStatusAsync(xpayOrderId, order.StoreId);
                state = _nexiXPayPaymentManager.ResolveState(status, out authorization);
                if (authorization != null)
                    break;
            }

            // When nothing has started under the current XPay id, an active earlier attempt for
            // the order, if one is found, supplies the status and state instead.
            if (state == NexiXPayPaymentState.NotStarted)
            {
                var previous = await _nexiXPayPaymentManager.FindActivePreviousAttemptAsync(order);
                if (previous != null)
                {
                    status = previous;
                    state = _nexiXPayPaymentManager.ResolveState(status, out authorization);
                }
            }
        }
        catch (NexiXPayException exc)
        {
            await _logger.ErrorAsync($"NexiXPay: status check failed for order {xpayOrderId}: {exc.Message}", exc);
            var errorMessage = string.Format(
                await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.Error.StatusCheckFailed"),
                exc.Message);
            return await RenderFallbackAsync(errorMessage,
                differentCustomer ? null : OrderDetailsUrl(order.Id),
                await GetBackToOrdersTextAsync());
        }

        if (_showDebugInfo)
            await LogAsync($"NexiXPay: status for order {order.Id}:{xpayOrderId}: {state}, authorization {authorization?.OperationId}, result {authorization?.OperationResult}");

        try
        {
            // The status is applied to the order before the outcome is chosen. A failure here
            // shows an error instead of the order.
            await _nexiXPayPaymentManager.CheckOrderAsync(order, status);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"NexiXPay: could not check order {xpayOrderId} for order {order.Id}: {exc.Message}", exc);
            var errorMessage = string.Format(
                await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.Error.CheckOrderFailed"),
                exc.Message);
            return await RenderFallbackAsync(errorMessage,
                differentCustomer ? null : OrderDetailsUrl(order.Id),
                await GetBackToOrdersTextAsync());
        }

        if (CanRestoreOrder(state))
        {
            if (differentCustomer)
            {
                // A different customer sees the pending text, or the confirmed text with the order
                // number. The current customer is sent to the order details.
                var outcomeMessage = state == NexiXPayPaymentState.Pending
                    ? await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.OutcomeMessage.Pending")
                    : string.Format(await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.OutcomeMessage.Confirmed"), order.CustomOrderNumber);
                return await RenderFallbackAsync(outcomeMessage, null, null);
            }

            return RedirectToRoute("OrderDetails", new { orderId = order.Id });
        }

        // The order is read again because CheckOrderAsync may have changed it. The details link
        // appears only while the payment is still Pending and the request comes from the same
        // customer.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        var canRetry    = order.PaymentStatus == PaymentStatus.Pending;
        var message     = await GetNexiXOperationMessageAsync(state, authorization);
        var detailsUrl  = canRetry && !differentCustomer ? OrderDetailsUrl(order.Id) : null;
        var detailsText = await GetBackToOrdersTextAsync();

        return await RenderFallbackAsync(message, detailsUrl, detailsText);
    }
}
