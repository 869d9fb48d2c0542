/*
 * Handles the customer leaving the XPay hosted page through its cancel link. When no nop order
 * exists yet, the first pending attempt for the customer and order guid is checked instead.
 * Otherwise the order's XPay status is fetched, applied with CheckOrderAsync and resolved to a
 * state. If CanRestoreOrder accepts that state, the request is redirected to the return handler
 * with the same guids, so a cancel that arrives after a payment is treated as a return. Otherwise
 * the customer sees a cancel page or, for a pending attempt, the cart with a warning.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Controllers;

public partial class NexiXPayPaymentController : BasePaymentController
{
    public async Task<IActionResult> CancelHandler(Guid customerGuid, Guid orderGuid)
    {
        // An inactive plugin throws instead of rendering a page.
        if (!await IsPluginActiveAsync())
            throw new NopException("Unauthorized request");

        // The second value becomes differentCustomer, which later withholds the retry link.
        var (customer, isCurrentCustomer) = await GetCustomerInfoAsync(customerGuid);
        var differentCustomer = !isCurrentCustomer;
        if (customer is null)
            return RedirectToRoute("Homepage");

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);
        // Without an order, only the first pending attempt is handled. When there are none, the
        // request falls through to the not-found page below.
        if (order is null)
        {
            var pendingAttempts = await _nexiXPayPaymentManager.GetPendingAttemptsAsync(customer, orderGuid);
            if (pendingAttempts.Any())
                return await HandlePendingAttemptCancelAsync(customer, customerGuid, orderGuid, pendingAttempts.First());
        }

        if (order is null || order.Deleted)
        {
            var message = await _localizationService.GetResourceAsync("Plugins.MelveVo.NexiXPay.Checkout.OrderNotFoundForCancel");
            var retryUrlForMissingOrder = Url.RouteUrl("Homepage");
            var continueShoppingForMissingOrder = await _localizationService.GetResourceAsync("Plugins.MelveVo.NexiXPay.Checkout.ContinueShopping");
            // The resource text receives orderGuid as its {0} argument.
            return await RenderFallbackAsync(string.Format(message, orderGuid), retryUrlForMissingOrder, continueShoppingForMissingOrder);
        }

        // An order owned by another customer gets a challenge rather than any payment detail.
        if (order.CustomerId != customer.Id)
            return Challenge();

        var xpayOrderId = await _nexiXPayPaymentManager.GetXPayOrderIdAsync(order);
        if (_showDebugInfo)
            await LogAsync($"Cancel/back received for customerGuid={customerGuid}, orderGuid={orderGuid}, orderId={order.Id}, xpayOrderId={xpayOrderId}");

        // The state stays NotStarted when the order has no XPay id or the status call throws, and
        // that leads to the cancel page.
        var state = NexiXPayPaymentState.NotStarted;
        if (!string.IsNullOrWhiteSpace(xpayOrderId))
        {
            try
            {
                var status = await _nexiXPayPaymentManager.GetOrderStatusAsync(xpayOrderId, order.StoreId);
                await _nexiXPayPaymentManager.CheckOrderAsync(order, status);
                state = _nexiXPayPaymentManager.ResolveState(status, out _);
            }
            catch (Exception exception)
            {
                await _logger.WarningAsync("NexiXPay could not resolve the XPay OrderStatus after checkout cancellation for xpayOrderId=" + xpayOrderId + ". " + exception.Message, exception);
            }
        }

        if (CanRestoreOrder(state))
            return RedirectToRoute(NexiXPayDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid });

        await _nexiXPayPaymentManager.SaveOrderNoteAsync(order, "NexiXPay checkout was cancelled and XPayOrderId " + xpayOrderId + " does not confirm a payment.", error: false, displayToCustomer: false);
        // The order is read again because CheckOrderAsync and the note may have changed it. A
        // retry is offered only while the payment is still Pending and the request comes from the
        // same customer.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        var canRetry = order.PaymentStatus == Nop.Core.Domain.Payments.PaymentStatus.Pending;
        var retryUrl = canRetry && !differentCustomer ? GetRepeatOrderUrl(order.Id) : null;
        var cancelMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.NexiXPay.Checkout.CancelMessage");
        var continueShopping = await GetContinueShoppingTextAsync();
        return await RenderFallbackAsync(cancelMessage, retryUrl, continueShopping);
    }

    private async Task<IActionResult> HandlePendingAttemptCancelAsync(Nop.Core.Domain.Customers.Customer customer, Guid customerGuid, Guid orderGuid, NexiXPayPendingAttempt attempt)
    {
        // No order exists yet, only the pending payment attempt.
        var state = NexiXPayPaymentState.NotStarted;
        try
        {
            var status = await _nexiXPayPaymentManager.GetOrderStatusAsync(attempt.XPayOrderId, attempt.StoreId);
            state = _nexiXPayPaymentManager.ResolveState(status, out _);

            if (CanRestoreOrder(state))
                return RedirectToRoute(NexiXPayDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid });

            // Only attempts still in the Pending state are marked cancelled. An exception anywhere
            // in this block is logged, and the customer still ends on the cart page.
            if (attempt.State == NexiXPayDefaults.AttemptStates.Pending)
                await _nexiXPayPaymentManager.MarkPendingAttemptAsync(customer, attempt.XPayOrderId, "Cancelled", $"Checkout cancelled, XPay status {state}", 0);
        }
        catch (Exception exception)
        {
            await _logger.WarningAsync("NexiXPay could not resolve the XPay OrderStatus while cancelling pending attempt for xpayOrderId=" + attempt.XPayOrderId + ". " + exception.Message, exception);
        }

        if (_showDebugInfo)
            await LogAsync($"Pending attempt cancelled before NOP order creation. customerGuid={customerGuid}, orderGuid={orderGuid}, xpayOrderId={attempt.XPayOrderId}, state={state}");

        _notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.NexiXPay.Checkout.Cancelled"), true, 0);
        return RedirectToRoute("ShoppingCart");
    }
}
