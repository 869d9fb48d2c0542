/*
 * Handles a return for an order guid that has no nop order yet. It loads the customer's pending
 * attempts for the guid, polls the first one, and looks through the others for a paid or
 * authorized result. It creates the nop order from the chosen attempt only when the state is Paid
 * or Authorized. Pending, failed, cancelled and unresolved states end on a message page without an
 * order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Customers;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Controllers;

/// <summary>Controller for the NexiXPay payment plugin: checkout, saved methods, return, refund.</summary>
public partial class NexiXPayPaymentController : BasePaymentController
{
    #region Utilities

    /// <summary>Processes the customer returning from the payment page for the pending attempts of an order.</summary>
    private async Task<IActionResult> ProcessReturnAsync(Customer customer, Guid orderGuid, bool differentCustomer)
    {
        var pending = await _nexiXPayPaymentManager.GetPendingAttemptsAsync(customer, orderGuid);

        if (!pending.Any())
        {
            if (_showDebugInfo)
                await LogAsync($"Return: attempt for OrderGuid {orderGuid} not found (customer {customer.Id}), ignored.");

            var store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _nexiXPayPaymentManager.LoadSettingsAsync(store.Id);

            // With no attempts, the message depends on the store's mode; the text for the other
            // mode gets orderGuid as {0}.
            if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
            {
                var differentNote = await _localizationService.GetResourceAsync("Melvevo.Plugin.Payments.NexiXPay.Return.DifferentCustomer");
                return await RenderFallbackAsync(differentNote, ShoppingCartUrl(), await GetBackHomeTextAsync());
            }

            var placeOrderNote = await _localizationService.GetResourceAsync("Melvevo.Plugin.Payments.NexiXPay.PlaceOrder.DifferentCustomer");
            return await RenderFallbackAsync(string.Format(placeOrderNote, orderGuid), ShoppingCartUrl(), await GetBackHomeTextAsync());
        }

        // A retry link is offered only to the customer who started the payment.
        var retryUrl = differentCustomer ? null : await GetErrorUrlAsync();
        var backText = await GetBackToCartTextAsync();

        var pendingAttempt = pending.First();
        NexiXPayOrderStatusResponse status = null;
        var state = NexiXPayPaymentState.NotStarted;
        NexiXPayOperation operation = null;

        try
        {
            // Makes up to ReturnStatusRetries calls, with ReturnStatusDelayMs between them and
            // none before the first, and stops once ResolveState yields an operation. Example:
            // with three retries and no operation yet, there are three calls and two delays, and
            // the last status and state are kept.
            for (var i = 0; i < NexiXPayDefaults.ReturnStatusRetries; i++)
            {
                if (i > 0)
                    await Task.Delay(NexiXPayDefaults.ReturnStatusDelayMs);

                status = await _nexiXPayPaymentManager.GetOrderStatusAsync(pendingAttempt.XPayOrderId, pendingAttempt.StoreId);
                state = _nexiXPayPaymentManager.ResolveState(status, out operation);
                if (operation != null)
                    break;
            }

            //search for another suitable status
            if (!IsPaidState(state))
            {
                // Each further attempt is queried once, without delay. The first paid or
                // authorized one replaces the selection; otherwise the first attempt's result
                // stays.
                foreach (var attempt in pending.Skip(1))
                {
                    var otherStatus = await _nexiXPayPaymentManager.GetOrderStatusAsync(attempt.XPayOrderId, attempt.StoreId);
                    var otherState = _nexiXPayPaymentManager.ResolveState(otherStatus, out var otherOperation);
                    if (IsPaidState(otherState))
                    {
                        pendingAttempt = attempt;
                        status = otherStatus;
                        state = otherState;
                        operation = otherOperation;
                        break;
                    }
                }
            }
        }
        catch (NexiXPayException ne)
        {
            await _logger.ErrorAsync("NexiXPay return: status check failed for attempt " + pendingAttempt.XPayOrderId + ", error " + ne.Message, ne);

            var errorMessage = await _localizationService.GetResourceAsync("Melvevo.Plugin.Payments.NexiXPay.Return.StatusError");
            return await RenderFallbackAsync(string.Format(errorMessage, ne.Message), retryUrl, backText);
        }

        if (_showDebugInfo)
            await LogAsync($"Return (deferred): OrderGuid {orderGuid}, selected attempt {pendingAttempt.XPayOrderId}, attempts {pending.Count}, state {state}, operationId {operation?.OperationId}, operationResult {operation?.OperationResult}");

        switch (state)
        {
            case NexiXPayPaymentState.Pending:
                var pendingMessage = await _localizationService.GetResourceAsync("Melvevo.Plugin.Payments.NexiXPay.Return.Pending");
                // No order is created while the payment is pending, and the cart link is withheld
                // from a different customer.
                return await RenderFallbackAsync(pendingMessage, differentCustomer ? null : ShoppingCartUrl(), await GetBackHomeTextAsync());

            //create order here if we got info from Nexi that customer payed
            case NexiXPayPaymentState.Authorized:
            case NexiXPayPaymentState.Paid:

                var (orderCreated, warnings) = await _nexiXPayPaymentManager.CreateOrderFromPendingAttemptAsync(customer, pendingAttempt, status);
                // When creation fails, its warnings are shown with the retry link.
                if (orderCreated == null)
                    return await RenderFallbackAsync(warnings, retryUrl, backText);

                try
                {
                    // The order already exists at this point, so a failure applying the status is
                    // only logged and the customer still goes on.
                    await _nexiXPayPaymentManager.CheckOrderAsync(orderCreated, status);
                }
                catch (Exception ex)
                {
                    await _logger.ErrorAsync($"NexiXPay return: error completing paid order for attempt {pendingAttempt.XPayOrderId}, order {orderCreated.Id}, error {ex.Message}", ex);
                }

                if (differentCustomer)
                {
                    var diffOrder = await _localizationService.GetResourceAsync("Melvevo.Plugin.Payments.NexiXPay.Order.Return.MessagePaid");
                    // A different customer gets the order number in a message with no links,
                    // instead of the completed page.
                    return await RenderFallbackAsync(string.Format(diffOrder, orderCreated.CustomOrderNumber), null, null);
                }

                return RedirectToRoute("CheckoutCompleted", new { orderId = orderCreated.Id });

            //cancelled/expired/failed => failure page
            default:
                // Any other state, NotStarted included, is turned into a text by
                // GetNexiXOperationMessageAsync from the state and the operation result.
                var message = await GetNexiXOperationMessageAsync(state, operation);
                return await RenderFallbackAsync(message, retryUrl, backText);
        }
    }

    #endregion
}
