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
        if (!await IsPaymentMethodActiveAsync())
            throw new NopException("Module is not active");

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _manager.LoadSettingsAsync(store.Id);

        if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
            return RedirectToRoute("ShoppingCart");

        if ((await _customerService.IsGuestAsync(customer))
            && !_orderSettings.AnonymousCheckoutAllowed)
            return Challenge();

        var cart = await _shoppingCartService.GetShoppingCartAsync(
            customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
            return RedirectToRoute("ShoppingCart");

        var warnings = await _manager.GetCartWarningsAsync(cart, customer, store);
        if (warnings.Any())
        {
            if (_verboseLogging)
                await LogDebugAsync($"NexiXPay: customer {customer.Id} blocked, cart is not about to convert to order — {string.Join("; ", warnings)}");
            return await ViewErrorAsync(
                warnings,
                ShoppingCartUrl(),
                await GetBackToCartTextAsync());
        }

        try
        {
            var quote = await _manager.BuildCartQuoteAsync(cart, customer, store, settings);

            var (response, pending) = await _manager.CreateHostedPaymentFromCartAsync(
                quote, cart, customer, store,
                GetReturnUrl(customer.CustomerGuid, quote.OrderGuid),
                GetCancelUrl(customer.CustomerGuid, quote.OrderGuid));

            if (_verboseLogging)
                await LogDebugAsync(
                    $"NexiXPay: customer {customer.Id}, cart GUID {quote.OrderGuid}, reused {quote.OrderGuidReused}" +
                    $", XPay orderId {pending.XPayOrderId}, amount {NexiXPayAmount.Format(pending.AmountMinor, pending.Currency)}, redirecting to {response.HostedPage}");

            return Redirect(response.HostedPage);
        }
        catch (NexiXPayException exc)
        {
            await _logger.ErrorAsync($"Could not initiate payment for customer {customer.Id}: {exc.Message}", exc);
            var errorMessage = string.Format(
                await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.Error.InitiationFailed"),
                EncodeMessage(exc.Message));
            return await ViewErrorAsync(errorMessage,
                ShoppingCartUrl(),
                await GetBackToCartTextAsync());
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"Could not initiate payment for customer {customer.Id}: {exc.Message}", exc);
            var errorMessage = string.Format(
                await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.Error.Unexpected"),
                EncodeMessage(exc.Message));
            return await ViewErrorAsync(errorMessage,
                ShoppingCartUrl(),
                await GetBackToCartTextAsync());
        }
    }

    public async Task<IActionResult> ReturnHandler(Guid customerGuid, Guid orderGuid)
    {
        if (!await IsPaymentMethodAvailableAsync())
            throw new NopException("Module is not active");

        var (customer, differentCustomer) = await ResolveReturnCustomerAsync(customerGuid);
        if (customer is null)
        {
            return await ViewErrorAsync(
                string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.Error.CustomerNotFound"),
                    customerGuid),
                null, null);
        }

        if (_verboseLogging)
            await LogDebugAsync($"NexiXPay: return — customer guid {customerGuid}, order guid {orderGuid}, different customer {differentCustomer}");

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);
        if (order is null)
            return await UnknownOrderAsync(customer, differentCustomer, orderGuid);

        if (order.Deleted)
        {
            var errorMessage = string.Format(
                await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.Error.OrderDeleted"),
                orderGuid);
            return await ViewErrorAsync(errorMessage,
                Url.RouteUrl("HomePage"),
                await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.BackHome"));
        }

        if (order.CustomerId != customer.Id)
            return Challenge();

        var xpayOrderId = await _manager.GetXPayOrderIdAsync(order);
        if (string.IsNullOrWhiteSpace(xpayOrderId))
        {
            var errorMessage = await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.Error.OrderMismatch");
            return await ViewErrorAsync(errorMessage,
                differentCustomer ? null : OrderDetailsUrl(order.Id),
                await GetBackToOrdersTextAsync());
        }

        NexiXPayOrderStatusResponse? status = null;
        var state = NexiXPayPaymentState.NotStarted;
        NexiXPayOperation? authorization = null;
        try
        {
            for (var attempt = 0; attempt < NexiXPayDefaults.ReturnStatusRetries; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(NexiXPayDefaults.ReturnStatusDelayMs);

                status = await _manager.GetOrderStatusAsync(xpayOrderId, order.StoreId);
                state = _manager.ResolveState(status, out authorization);
                if (authorization != null)
                    break;
            }

            if (state == NexiXPayPaymentState.NotStarted)
            {
                var previous = await _manager.FindActivePreviousAttemptAsync(order);
                if (previous != null)
                {
                    status = previous;
                    state = _manager.ResolveState(status, out authorization);
                }
            }
        }
        catch (NexiXPayException exc)
        {
            await _logger.ErrorAsync($"NexiXPay: status check failed for order {xpayOrderId}: {exc.Message}", exc);
            var errorMessage = string.Format(
                await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.Error.StatusCheckFailed"),
                EncodeMessage(exc.Message));
            return await ViewErrorAsync(errorMessage,
                differentCustomer ? null : OrderDetailsUrl(order.Id),
                await GetBackToOrdersTextAsync());
        }

        if (_verboseLogging)
            await LogDebugAsync($"NexiXPay: status for order {order.Id}:{xpayOrderId}: {state}, authorization {authorization?.OperationId}, result {authorization?.OperationResult}");

        try
        {
            await _manager.CheckOrderAsync(order, status);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"NexiXPay: could not check order {xpayOrderId} for order {order.Id}: {exc.Message}", exc);
            var errorMessage = string.Format(
                await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.Error.CheckOrderFailed"),
                EncodeMessage(exc.Message));
            return await ViewErrorAsync(errorMessage,
                differentCustomer ? null : OrderDetailsUrl(order.Id),
                await GetBackToOrdersTextAsync());
        }

        if (IsFinalState(state))
        {
            if (differentCustomer)
            {
                var outcomeMessage = state == NexiXPayPaymentState.Pending
                    ? await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.OutcomeMessage.Pending")
                    : string.Format(await _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.OutcomeMessage.Confirmed"), order.CustomOrderNumber);
                return await ViewErrorAsync(outcomeMessage, null, null);
            }

            return RedirectToRoute("OrderDetails", new { orderId = order.Id });
        }

        order = await _orderService.GetOrderByIdAsync(order.Id);
        var canRetry    = order.PaymentStatus == PaymentStatus.Pending;
        var message     = await BuildOutcomeMessageAsync(state, authorization);
        var detailsUrl  = canRetry && !differentCustomer ? OrderDetailsUrl(order.Id) : null;
        var detailsText = await GetBackToOrdersTextAsync();

        return await ViewErrorAsync(message, detailsUrl, detailsText);
    }
}
