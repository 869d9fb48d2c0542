using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Controllers;

public partial class NexiXPayPaymentController : BasePaymentController
{
    #region Methods

    /// <summary>
    /// Finalize the pending attempt when the customer button reports a successful authorization
    /// </summary>
    /// <param name="customerId">Nop customer identifier</param>
    /// <param name="xpayOrderId">Nexi order identifier</param>
    /// <param name="token">Security token returned in the successful authorization eventData</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    [HttpPost]
    [AuthorizeAdmin(true)]
    [Area(AreaNames.ADMIN)]
    [IgnoreAntiforgeryToken]
    [AllowAnonymous]
    public async Task<IActionResult> Success(int customerId, string xpayOrderId, string token)
    {
        try
        {
            if (!await IsPluginActiveAsync())
                return Ok();

            var customer = await _customerService.GetCustomerByIdAsync(customerId);
            var pending = customer is not null
                ? await _nexiXPayPaymentManager.FindPendingAttemptAsync(customer, xpayOrderId)
                : null;
            if (pending is null)
            {
                await LogActionRequestAsync(xpayOrderId,
                    customer is not null
                        ? $"Unexpected success action received from 'NequiPay', no pending attempt found for the customer '{customerId}'"
                        : $"Customer '{customerId}' was not found");
                return Ok();
            }

            if (!IsSameSecretToken(pending.SecurityToken, token))
            {
                await _logger.WarningAsync(
                    $"Unexpected success action (invalid security token) received from 'NequiPay' (xpayOrderId='{xpayOrderId}', customer='{customer.Id}', ip='{_webHelper.GetCurrentIpAddress()}')");
                return BadRequest();
            }

            //pull the authoritative order status from Nexi (we can't trust the browser callback data alone)
            var orderStatus = await _nexiXPayPaymentManager.GetOrderStatusAsync(xpayOrderId, pending.StoreId);
            if (orderStatus is null)
            {
                if (_showDebugInfo)
                    await LogAsync($"Nexi order '{xpayOrderId}' status is not available yet during the customer success callback, the pending attempt will be processed by the webhook");

                return Ok();
            }

            var order = await _orderService.GetOrderByGuidAsync(pending.OrderGuid);
            if (order is not null)
            {
                //this should not happen within the normal flow (the single order per NexiXPay order
                //constraint is enforced before the doPayment call), if it does we keep the
                //original order intact
                if (order.Deleted || order.CustomerId != customer.Id)
                {
                    if (_showDebugInfo)
                        await LogAsync($"Nop order #{order.Id} has been removed or does not belong to the customer while processing the Nexi order '{xpayOrderId}'");
                    return Ok();
                }

                await _nexiXPayPaymentManager.EnsureAttemptOnOrderAsync(order, pending);
                await _nexiXPayPaymentManager.CheckOrderAsync(order, orderStatus);
                return Ok();
            }

            //create the actual Nop order from the successful Nexi payment
            var state = _nexiXPayPaymentManager.ResolveState(orderStatus, out _);
            if (state is not NexiXPayPaymentState.Paid and not NexiXPayPaymentState.Authorized)
            {
                //in case of a failed or canceled payment we only mark the pending attempt when
                //a previous webhook notification already reported it as failed, any other state
                //is kept for the webhook to resolve
                if (state is NexiXPayPaymentState.Failed or NexiXPayPaymentState.Canceled
                    && pending.State == NexiXPayDefaults.AttemptStates.Failed)
                {
                    await _nexiXPayPaymentManager.MarkPendingAttemptAsync(customer, xpayOrderId,
                        NexiXPayDefaults.AttemptStates.NoAction, $"State {state}", 0);
                }

                if (_showDebugInfo)
                    await LogAsync($"Nexi order '{xpayOrderId}' for the Nop order with GUID {pending.OrderGuid} is in a non conclusive state ({state}) during the customer success callback, the final state will be resolved by the webhook");
                return Ok();
            }

            var (createdOrder, warnings) = await _nexiXPayPaymentManager.CreateOrderFromPendingAttemptAsync(customer, pending, orderStatus);
            if (createdOrder is null)
            {
                if (_showDebugInfo)
                    await LogAsync($"Nop order could not be created from the Nexi order '{xpayOrderId}': {string.Join(" ", warnings)}");
                return Ok();
            }

            await _nexiXPayPaymentManager.CheckOrderAsync(createdOrder, orderStatus);

            return Ok();
        }
        catch (NoFoundOrderException exception)
        {
            await LogAsync($"Order not found: {exception.Message}");
            return Ok();
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync($"Error processing the success action for the Nexi order '{xpayOrderId}': {exception.Message}", exception);
            await LogAsync($"Error processing the success action: {exception.Message}");
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
    }

    #endregion
}
