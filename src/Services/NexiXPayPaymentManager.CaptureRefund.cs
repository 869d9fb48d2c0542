/*
 * Captures and refunds NexiXPay payments for nopCommerce orders and turns each outcome into a
 * CapturePaymentResult or RefundPaymentResult, so gateway errors become result errors instead of
 * exceptions. CaptureAsync first reads the order's current gateway status: a payment that is
 * already settled is reported as captured without a second call, and only an authorized payment is
 * captured. A not-allowed reply to the capture triggers one more status read for the same reason.
 * RefundAsync targets the recorded capture operation and falls back once to the authorization
 * operation. While it runs, it holds a short-lived cache marker, which is kept only when the
 * refund succeeds.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using Microsoft.AspNetCore.Http;
using Nop.Services.Common;
using Nop.Services.Payments;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

/// <summary>
/// NexiXPay payment manager
/// </summary>
public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
{
    #region Methods

    /// <summary>
    /// Capture payment
    /// </summary>
    /// <param name="capturePaymentRequest">Capture payment request.</param>
    public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        // Errors are added to the result; only the success paths set NewPaymentStatus, so an error
        // result leaves the order's payment status unchanged.
        var result = new CapturePaymentResult();
        var order = capturePaymentRequest.Order;

        var settings = await LoadSettingsAsync(order.StoreId);
        var apiKey = GetApiKey(settings);
        var baseUrl = GetBaseUrl(settings);

        // The gateway order id is used for the status lookups; the recorded authorization
        // transaction id is the fallback target when the status gives no operation id.
        var xpayOrderId = await GetXPayOrderIdAsync(order);
        var authorizationId = order.AuthorizationTransactionId;

        try
        {
            NexiXPayOperation? authorization = null;
            // A null status skips all state checks, and the capture goes ahead with the recorded
            // authorization id.
            var status = await GetOrderStatusAsync(xpayOrderId, order.StoreId);
            if (status != null)
            {
                // ResolveState gives the payment state and, through the out parameter, the
                // operation it was derived from, which later supplies the id, currency and amount
                // limit.
                var state = ResolveState(status, out authorization);

                // If the payment is already paid, the order is reported as captured from the
                // status data, so no duplicate capture request is sent.
                if (state == NexiXPayPaymentState.Paid)
                    return MarkCaptured(result, status, authorization);

                // Any state other than Authorized, for example Failed or Canceled, ends with an
                // error before any capture call.
                if (state != NexiXPayPaymentState.Authorized)
                {
                    result.AddError($"Cannot capture order '{xpayOrderId}' because its NexiXPay status is '{state}'.");
                    return result;
                }

                // The operation id reported by the gateway takes precedence over the stored one,
                // so the capture targets the authorization the gateway currently knows.
                if (!string.IsNullOrWhiteSpace(authorization?.OperationId))
                    authorizationId = authorization.OperationId;
            }

            // Neither the status nor the order provided an id, so the method stops before calling
            // the API.
            if (string.IsNullOrWhiteSpace(authorizationId))
            {
                result.AddError("NexiXPay authorization id has not been recorded for this order.");
                return result;
            }

            // The order total is expressed in the authorization's currency when the status
            // supplied one, so the capture matches the charged currency.
            var (totalAmount, currencyCode) = await GetCurrencyAmountFromOrderAsync(order.OrderTotal, order, settings,
                authorization?.OperationCurrency, true);
            // The amount is sent as a minor-unit string; ParseAmount below compares it numerically
            // against the authorized amount.
            var amountMinor = NexiXPayAmount.ToMinorUnits(totalAmount, currencyCode);

            // The capture never exceeds the authorized amount. For example, an order total of
            // 10500 minor units against an authorization of "10000" sends the trimmed "10000". A
            // smaller total is sent unchanged as a partial capture.
            if (authorization != null && !string.IsNullOrWhiteSpace(authorization.OperationAmount) &&
                ParseAmount(amountMinor) > ParseAmount(authorization.OperationAmount))
            {
                amountMinor = authorization.OperationAmount.Trim();
            }

            try
            {
                // The description comes from the store settings and the custom order number, the
                // same helper the hosted payment request uses.
                var captureResponse = await _apiClient.CaptureAsync(authorizationId, amountMinor, currencyCode,
                    GetOrderDescription(settings, order.CustomOrderNumber), apiKey, baseUrl);

                if (_showDebugInfo)
                    await LogDebugAsync($"NexiXPay - Captured order #{order.Id} on authorization {authorizationId}, amount {NexiXPayAmount.Format(amountMinor, currencyCode)}, capture operation {captureResponse?.OperationId}");

                // The capture operation id may be null when the response is null; the status still
                // becomes Paid because the call did not throw.
                result.CaptureTransactionId = captureResponse?.OperationId;
                result.CaptureTransactionResult = "Captured";
                result.NewPaymentStatus = PaymentStatus.Paid;
                // The note records the capture operation, the authorization it ran on and the
                // formatted amount, for later refund lookups by a person.
                await SaveOrderNoteAsync(order,
                    $"NexiXPay payment captured. Operation id: {captureResponse?.OperationId}. Authorization: {authorizationId}. Amount: {NexiXPayAmount.Format(amountMinor, currencyCode)}.",
                    false, false);
            }
            catch (NexiXPayException ex) when (ex.IsNotAllowed)
            {
                // A delayed callback may have settled the payment while this capture request was in flight.
                var currentStatus = await GetOrderStatusAsync(xpayOrderId, order.StoreId);
                // If the recheck shows Paid, the refused capture is treated as success and
                // reported from the fresh status.
                if (currentStatus != null && ResolveState(currentStatus, out var operation) == NexiXPayPaymentState.Paid)
                    return MarkCaptured(result, currentStatus, operation);

                // Any other not-allowed case is rethrown to the outer NexiXPayException handler,
                // which turns it into a result error.
                throw;
            }
        }
        catch (NexiXPayException ex)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"NexiXPay - Capture of order #{order.Id} failed: {ex.Message}");

            // Gateway exceptions carry a message meant for the result as is.
            result.AddError(ex.Message);
        }
        catch (Exception ex)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"NexiXPay - Capture of order #{order.Id} failed: {ex.Message}");

            // For other exceptions the inner message is preferred, because wrapper exceptions
            // often hide the useful cause.
            result.AddError(ex.InnerException?.Message ?? ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Prefers the first executed capture operation in the status history and falls back to the
    /// given authorization. With neither, the transaction id and result stay null, but the status
    /// is still set to Paid. The result text reads "type: result" from that operation.
    /// </summary>
    private static CapturePaymentResult MarkCaptured(CapturePaymentResult result,
        NexiXPayOrderStatusResponse response, NexiXPayOperation? authorization)
    {
        var operation = response.GetOperations().FirstOrDefault(o =>
                            NexiXPayOperationResult.Is(o.OperationType, NexiXPayOperationType.Capture) &&
                            NexiXPayOperationResult.Is(o.OperationResult, NexiXPayOperationResult.Executed))
                        ?? authorization;

        result.CaptureTransactionId = operation?.OperationId;
        result.CaptureTransactionResult = operation == null
            ? null
            : $"{operation.OperationType}: {operation.OperationResult}";
        result.NewPaymentStatus = PaymentStatus.Paid;
        return result;
    }

    /// <summary>
    /// Refund payment
    /// </summary>
    /// <param name="refundPaymentRequest">Refund payment request.</param>
    public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        // Unlike capture, refund failures before the gateway call, such as a missing operation id,
        // return an error without touching the cache.
        var result = new RefundPaymentResult();
        var order = refundPaymentRequest.Order;

        var settings = await LoadSettingsAsync(order.StoreId);
        var apiKey = GetApiKey(settings);
        var baseUrl = GetBaseUrl(settings);

        var authorizationOperationId = order.AuthorizationTransactionId;
        // Both ids come from the order fields filled by capture and by CheckOrderAsync; the latter
        // overwrites AuthorizationTransactionId with the latest operation id.
        var captureOperationId = order.CaptureTransactionId;

        // Prefer the capture operation; refunding the authorization voids the whole charge.
        var targetOperationId = !string.IsNullOrWhiteSpace(captureOperationId) &&
                                !string.Equals(captureOperationId, authorizationOperationId, StringComparison.Ordinal)
            ? captureOperationId
            : authorizationOperationId;

        // The retry target exists only when the primary target is a distinct capture id and an
        // authorization id is recorded. For example, capture "C1" with authorization "A1" targets
        // C1 with fallback A1. An empty capture id, or one equal to "A1", targets A1 with no
        // fallback.
        var alternativeOperationId = !string.Equals(targetOperationId, authorizationOperationId,
                                         StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(authorizationOperationId)
            ? authorizationOperationId
            : null;

        // Returns before the cache marker is set, so a failed lookup never suppresses callbacks.
        if (string.IsNullOrWhiteSpace(targetOperationId))
        {
            result.AddError("NexiXPay operation id has not been recorded for this order.");
            return result;
        }

        // Notification callbacks arrive in parallel; this marker lets the callback skip a ping-pong refund.
        var cacheKey = new CacheKey(string.Format(NexiXPayDefaults.RefundInProgressCacheKey, order.Id)) { CacheTime = 5 };
        // The marker is set before any gateway call, so callbacks that arrive during the refund
        // already see it.
        await _staticCacheManager.SetAsync(cacheKey, true);
        // This flag decides in the finally block whether the marker is removed.
        var success = false;

        try
        {
            string? paymentCurrencyCode = null;
            try
            {
                // The status read only discovers the charged currency; any failure is logged and
                // ignored, leaving the currency null so the conversion picks its own default.
                var xpayOrderId = await GetXPayOrderIdAsync(order);
                var status = await GetOrderStatusAsync(xpayOrderId, order.StoreId);
                ResolveState(status, out var chargeOperation);
                // The charge operation's currency wins over the gateway order's currency.
                paymentCurrencyCode = chargeOperation?.OperationCurrency ?? status?.Order?.Currency;
            }
            catch (Exception statusEx)
            {
                if (_showDebugInfo)
                    await LogDebugAsync($"NexiXPay - Refund for order #{order.Id} could not resolve the payment currency: {statusEx.Message}");
            }

            // The requested amount is converted into the payment currency; the last flag is true
            // only for full refunds.
            var (totalAmount, currencyCode) = await GetCurrencyAmountFromOrderAsync(
                refundPaymentRequest.AmountToRefund, order, settings, paymentCurrencyCode,
                !refundPaymentRequest.IsPartialRefund);

            // The same minor-unit string is used for the first attempt and for the retry.
            var amountMinor = NexiXPayAmount.ToMinorUnits(totalAmount, currencyCode);
            var description = $"Refund for order {order.CustomOrderNumber}";

            NexiXPayPostOperationResponse? refundResponse;
            try
            {
                refundResponse = await _apiClient.RefundAsync(targetOperationId, amountMinor, currencyCode,
                    description, apiKey, baseUrl);
            }
            catch (NexiXPayException ex) when (alternativeOperationId != null &&
                                               (ex.IsNotAllowed || ex.IsNotFound))
            {
                // Only not-allowed or not-found replies trigger the retry, and only once; a second
                // failure goes to the outer handlers.
                if (_showDebugInfo)
                    await LogDebugAsync($"NexiXPay - Refund for order #{order.Id} on operation {targetOperationId} was refused ({ex.Message}); retrying with authorization {alternativeOperationId}.");

                // Reassigning the target makes the log line and the order note name the operation
                // that actually accepted the refund.
                targetOperationId = alternativeOperationId;
                refundResponse = await _apiClient.RefundAsync(targetOperationId, amountMinor, currencyCode,
                    description, apiKey, baseUrl);
            }

            if (_showDebugInfo)
                await LogDebugAsync($"NexiXPay - Refund for order #{order.Id} on operation {targetOperationId}, amount {NexiXPayAmount.Format(amountMinor, currencyCode)}, refund operation {refundResponse?.OperationId}");

            // The status follows the request kind by default.
            result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund
                ? PaymentStatus.PartiallyRefunded
                : PaymentStatus.Refunded;
            // A partial refund that completes the total still becomes Refunded. For example, a
            // total of 100 with 60 already refunded and 40 requested gives 100 = 60 + 40, so the
            // status is Refunded.
            if (order.OrderTotal == order.RefundedAmount + refundPaymentRequest.AmountToRefund)
                result.NewPaymentStatus = PaymentStatus.Refunded;

            // Success is set as soon as the gateway accepted the refund, so the marker survives
            // even if saving the note throws.
            success = true;
            await SaveOrderNoteAsync(order,
                $"NexiXPay refund created. Operation id: {refundResponse?.OperationId}. Refunded on operation {targetOperationId}. Amount: {NexiXPayAmount.Format(amountMinor, currencyCode)}.",
                false, false);
        }
        catch (NexiXPayException ex)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"NexiXPay - Refund of order #{order.Id} failed: {ex.Message}");

            result.AddError(ex.Message);
        }
        catch (Exception ex)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"NexiXPay - Refund of order #{order.Id} failed: {ex.Message}");

            result.AddError(ex.InnerException?.Message ?? ex.Message);
        }
        finally
        {
            // On failure the marker is removed at once so later callbacks are not skipped; after
            // success it stays until its cache time runs out.
            if (!success)
                await _staticCacheManager.RemoveAsync(cacheKey);
        }

        return result;
    }
    #endregion
}
