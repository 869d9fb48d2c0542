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
        if (!await IsAuthenticatedAsync())
            throw new NopException("Unauthorized request");

        var (customer, differentCustomer) = await GetCustomerAsync(customerGuid);
        if (customer is null)
            return RedirectToRoute("Homepage");

        var order = await awk.GetOrderByGuidAsync(orderGuid);
        if (order is null)
        {
            var pendingAttempts = await awh.GetPendingAttemptsAsync(customer, orderGuid);
            if (pendingAttempts.Any())
                return await HandlePendingAttemptCancelAsync(customer, customerGuid, orderGuid, pendingAttempts.First());
        }

        if (order is null || order.Deleted)
        {
            var message = await awm.GetResourceAsync("Plugins.MelveVo.NexiXPay.Checkout.OrderNotFoundForCancel");
            var retryUrlForMissingOrder = Url.RouteUrl("Homepage");
            var continueShoppingForMissingOrder = await awm.GetResourceAsync("Plugins.MelveVo.NexiXPay.Checkout.ContinueShopping");
            return await CancelResultAsync(string.Format(message, orderGuid), retryUrlForMissingOrder, continueShoppingForMissingOrder);
        }

        if (order.CustomerId != customer.Id)
            return Challenge();

        var xpayOrderId = await awh.GetXPayOrderIdAsync(order);
        if (awv)
            await LogDebugAsync($"Cancel/back received for customerGuid={customerGuid}, orderGuid={orderGuid}, orderId={order.Id}, xpayOrderId={xpayOrderId}");

        var state = NexiXPayPaymentState.NotStarted;
        if (!string.IsNullOrWhiteSpace(xpayOrderId))
        {
            try
            {
                var status = await awh.GetOrderStatusAsync(xpayOrderId, order.StoreId);
                await awh.CheckOrderAsync(order, status);
                state = awh.ResolveState(status, out _);
            }
            catch (Exception exception)
            {
                await awr.WarningAsync("NexiXPay could not resolve the XPay OrderStatus after checkout cancellation for xpayOrderId=" + xpayOrderId + ". " + exception.Message, exception);
            }
        }

        if (IsSuccessfulState(state))
            return RedirectToRoute(NexiXPayDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid });

        await awh.SaveOrderNoteAsync(order, "NexiXPay checkout was cancelled and XPayOrderId " + xpayOrderId + " does not confirm a payment.", downloadable: false, showToCustomer: false);
        order = await awk.GetOrderByIdAsync(order.Id);
        var canRetry = order.PaymentStatus == Nop.Core.Domain.Payments.PaymentStatus.Pending;
        var retryUrl = canRetry && !differentCustomer ? GetRetryUrl(order.Id) : null;
        var message2 = await awm.GetResourceAsync("Plugins.MelveVo.NexiXPay.Checkout.CancelMessage");
        var continueShopping = await GetContinueShoppingUrlAsync();
        return await CancelResultAsync(message2, retryUrl, continueShopping);
    }

    private async Task<IActionResult> HandlePendingAttemptCancelAsync(Nop.Core.Domain.Customers.Customer customer, Guid customerGuid, Guid orderGuid, NexiXPayPendingAttempt attempt)
    {
        // No order exists yet, only the pending payment attempt.
        var state = NexiXPayPaymentState.NotStarted;
        try
        {
            var status = await awh.GetOrderStatusAsync(attempt.XPayOrderId, attempt.StoreId);
            state = awh.ResolveState(status, out _);

            if (IsSuccessfulState(state))
                return RedirectToRoute(NexiXPayDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid });

            if (attempt.State == "Pending")
                await awh.MarkPendingAttemptAsync(customer, attempt.XPayOrderId, "Cancelled", $"Checkout cancelled, XPay status {state}", 0);
        }
        catch (Exception exception)
        {
            await awr.WarningAsync("NexiXPay could not resolve the XPay OrderStatus while cancelling pending attempt for xpayOrderId=" + attempt.XPayOrderId + ". " + exception.Message, exception);
        }

        if (awv)
            await LogDebugAsync($"Pending attempt cancelled before NOP order creation. customerGuid={customerGuid}, orderGuid={orderGuid}, xpayOrderId={attempt.XPayOrderId}, state={state}");

        _notificationService.WarningNotification(await awm.GetResourceAsync("Plugins.MelveVo.NexiXPay.Checkout.Cancelled"), true, 0);
        return RedirectToRoute("ShoppingCart");
    }
}
