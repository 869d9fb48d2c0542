/*
 * Receives XPay's server-to-server notification. The order id and security token come from the
 * typed model, or from top-level fields of the raw JSON when the model lacks them. Ids that parse
 * to a customer id go to Success. Other ids are matched to a nop order, the stored token is
 * compared and, on a match, the live gateway status is applied with CheckOrderAsync. Missing
 * fields or a wrong token give 400 and unexpected errors give 500. The remaining paths give 200,
 * including an inactive plugin or an unknown order.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using MelveVo.Plugin.Payments.NexiXPayPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Controllers;

public partial class NexiXPayPaymentController : BasePaymentController
{
    [HttpPost]
    public async Task<IActionResult> Notification()
    {
        string? rawBody;

        try
        {
            using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
                rawBody = await reader.ReadToEndAsync();
        }
        catch
        {
            // A failed read counts as an empty body and ends in 400.
            rawBody = null;
        }

        if (string.IsNullOrWhiteSpace(rawBody))
            return BadRequest();

        NexiXPayNotification? notification = null;

        try
        {
            notification = JsonConvert.DeserializeObject<NexiXPayNotification>(rawBody);
        }
        catch
        {
            // Leave notification as null - we'll handle it below
        }

        string? orderId = notification?.Operation?.OrderId?.Trim();
        string? securityToken = notification?.SecurityToken;

        // If the typed deserialization did not find the fields, try to inspect the raw JSON
        if (string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(securityToken))
        {
            try
            {
                var jo = JObject.Parse(rawBody);

                // A top-level orderId in the raw JSON wins over the typed value; when it is
                // absent, the typed value is kept. If the body is not valid JSON at all, both
                // values stay empty and the request gets 400.
                string? rawOrderId = jo.SelectToken("orderId")?.ToString() ?? orderId;

                orderId = rawOrderId?.Trim();

                securityToken = jo.SelectToken("securityToken")?.ToString()
                    ?? securityToken;
            }
            catch
            {
                // Ignore parsing errors and keep the values we already have
            }
        }

        if (_showDebugInfo)
        {
            // The token is replaced by asterisks wherever it occurs in the logged body. With no
            // token, the body is logged unchanged.
            string maskedBody = string.IsNullOrEmpty(securityToken)
                ? rawBody
                : rawBody.Replace(securityToken, "***");

            await LogAsync(
                $@"[NEXIX-NOTIFICATION]
IP: {_webHelper.GetCurrentIpAddress()}
User-Agent: {Request.Headers.UserAgent}
EventId: {notification?.EventId}
OrderId: {orderId}
OperationId: {notification?.Operation?.OperationId}{Environment.NewLine}{maskedBody}");
        }

        if (string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(securityToken))
        {
            return BadRequest();
        }

        // This branch runs before the active-plugin check and outside the try below, so its
        // exceptions are not turned into 500 here.
        if (NexiXPayOrderIdHelper.TryGetCustomerId(orderId, out int customerId))
            return await Success(customerId, orderId, securityToken);

        try
        {
            if (!await IsPluginActiveAsync())
                return Ok();

            var nopOrder = await _nexiXPayPaymentManager.GetNopOrderByXPayOrderIdAsync(orderId);

            if (nopOrder == null)
            {
                // An id that still parses as a nop order id is logged as a warning for manual
                // matching. Other ids are only written to the debug log.
                if (NexiXPayOrderIdHelper.TryGetNopOrderId(orderId, out _))
                {
                    await MarkOrderThatWasPossiblyPaidAsync(orderId,
                        " Is necessary to manually identify the order, because the NOP Order was not found, but according to an NexiXPAY notification, is possible that order has been paid.");
                }
                else if (_showDebugInfo)
                {
                    await LogAsync(
                        $"Order <<{orderId}>> was marked as already confirmed, Was impossible to identify the NOP order.");
                }

                return Ok();
            }

            if (IsSameSecretToken(await _nexiXPayPaymentManager.GetSecurityTokenAsync(nopOrder, orderId),
                    securityToken))
            {
                // The order is updated from the status fetched from the gateway, not from the
                // notification body. A null status leaves the order untouched.
                var orderStatus = await _nexiXPayPaymentManager.GetOrderStatusAsync(orderId, nopOrder.StoreId);

                if (orderStatus == null)
                {
                    if (_showDebugInfo)
                        await LogAsync(
                            $"Order <<{orderId}>> was marked as already confirmed, but unable to retrieve payment status from NexiXPAY.");

                    return Ok();
                }

                await _nexiXPayPaymentManager.CheckOrderAsync(nopOrder, orderStatus);
                return Ok();
            }

            await _logger.WarningAsync(
                $"Order NexiXPAY Id <<{orderId}>> / NOP Id << {nopOrder.Id} >> was not confirmed, because the security token is not correct {_webHelper.GetCurrentIpAddress()}");

            return BadRequest();
        }
        catch (NoFoundOrderException exception)
        {
            // A missing-order exception is logged and answered with 200, unlike other failures.
            await LogAsync(string.Concat(
                "Order was not confirmed due to missing order information.",
                exception.Message));

            return Ok();
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(string.Concat(
                "Order with NexiXPAY Id <<", orderId, ">> was not confirmed due to an unexpected error: ",
                exception.Message), exception);

            await LogAsync(string.Concat(
                "Order was not confirmed due to an unexpected error: ",
                exception.Message));

            return StatusCode(StatusCodes.Status500InternalServerError);
        }
    }
}
