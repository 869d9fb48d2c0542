/*
 * Voids NexiXPay payments, lists the gateway's payment methods and writes order notes. VoidAsync
 * reads the order's XPay reference and asks the gateway for its status. ResolveState then yields a
 * state and a preferred operation: an authorized payment is refunded through the API client, while
 * states with nothing to undo only get a note. A refund-in-progress cache flag keyed by order id
 * is set just before the refund call and removed whenever the result ends with errors.
 */
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

/// <summary>Manages NexiXPay payments of orders.</summary>
public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
{
    /// <summary>Voids an authorization or refunds captured funds.</summary>
    public virtual async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        var result = new VoidPaymentResult();
        var order = voidPaymentRequest.Order;
        var settings = await LoadSettingsAsync(order.StoreId);
        var xpayOrderId = await GetXPayOrderIdAsync(order);
        // Without the gateway order reference no status can be queried, so the void fails here,
        // before the in-progress flag exists.
        if (string.IsNullOrWhiteSpace(xpayOrderId))
        {
            result.AddError("NexiXPay order reference was not found.");
            return result;
        }

        try
        {
            var status = await GetOrderStatusAsync(xpayOrderId, order.StoreId);
            var state = ResolveState(status, out var preferred);

            switch (state)
            {
                case NexiXPayPaymentState.Authorized:
                    // The preferred operation's fields win; the order's stored authorization id
                    // and the gateway order's currency are fallbacks when the operation or its
                    // field is null.
                    var authorizationId = preferred?.OperationId ?? order.AuthorizationTransactionId;
                    var currencyCode = preferred?.OperationCurrency ?? status?.Order?.Currency;
                    var amountMinor = status?.AuthorizedAmount;
                    // An authorized amount parsing to zero or less is replaced by the operation
                    // amount, e.g. status 0 with operation 1250 gives 1250.
                    if (ParseAmount(amountMinor) <= 0)
                        amountMinor = preferred?.OperationAmount;
                    // RefundAsync needs all three values; if any is missing the method returns
                    // before the flag is set or the gateway is called.
                    if (string.IsNullOrWhiteSpace(authorizationId) || ParseAmount(amountMinor) <= 0 ||
                        string.IsNullOrWhiteSpace(currencyCode))
                    {
                        result.AddError($"NexiXPay did not expose a refundable amount for '{xpayOrderId}'.");
                        return result;
                    }

                    amountMinor = amountMinor.Trim();
                    // The flag marks the order as being refunded during the call; it is removed
                    // below only when the result has errors.
                    await _staticCacheManager.SetAsync(new CacheKey(
                        string.Format(NexiXPayDefaults.RefundInProgressCacheKey, order.Id)) { CacheTime = 5 }, true);
                    // The whole authorized amount, in minor units, is sent under the authorization
                    // id; this path has no partial amount.
                    var refund = await _apiClient.RefundAsync(authorizationId!, amountMinor!, currencyCode!,
                        $"nopCommerce refund for order {order.CustomOrderNumber}",
                        GetApiKey(settings), GetBaseUrl(settings));
                    await SaveOrderNoteAsync(order,
                        $"NexiXPay refund accepted for authorization '{authorizationId}' and refund operation '{refund?.OperationId}'. Processed amount {NexiXPayAmount.Format(amountMinor, currencyCode)}.",
                        false, false);
                    break;

                // These states need no gateway call but still fall through to the Voided status
                // below.
                case NexiXPayPaymentState.NotStarted:
                case NexiXPayPaymentState.Failed:
                case NexiXPayPaymentState.Canceled:
                case NexiXPayPaymentState.Voided:
                    await SaveOrderNoteAsync(order,
                        $"NexiXPay payment '{xpayOrderId}' is already '{state.ToString().ToLowerInvariant()}'; no void or refund operation is required.",
                        false, false);
                    break;

                case NexiXPayPaymentState.Paid:
                    result.AddError("NexiXPay reports the order as fully refunded; no new refund operation is possible.");
                    return result;

                default:
                    result.AddError($"NexiXPay payment '{xpayOrderId}' is not refundable in its current state.");
                    return result;
            }

            // Reached only from the Authorized branch and the no-operation states; every other
            // case has already returned with an error.
            result.NewPaymentStatus = PaymentStatus.Voided;
        }
        catch (NexiXPayException exception)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"Refund of the order {order.Id} was not possible: {exception.Message}");
            result.AddError(exception.Message);
        }
        catch (Exception exception)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"Refund of the order {order.Id} was not possible: {exception.Message}");
            // For exceptions other than gateway ones, the inner exception's message is reported
            // when there is one.
            result.AddError(exception.InnerException != null ? exception.InnerException.Message : exception.Message);
        }

        if (!result.Success)
            await _staticCacheManager.RemoveAsync(new CacheKey(
                string.Format(NexiXPayDefaults.RefundInProgressCacheKey, order.Id)));

        return result;
    }

    /// <summary>Retrieves the callable payment methods for the configured merchant alias.</summary>
    public virtual async Task<IList<NexiXPayPaymentMethod>> GetPaymentMethodsAsync(NexiXPayPaymentSettings settings)
    {
        // A null argument falls back to the injected settings; a blank key or a null reply both
        // give an empty list, so callers never receive null.
        settings ??= _nexiXPayPaymentSettings;
        var apiKey = GetApiKey(settings);
        if (string.IsNullOrWhiteSpace(apiKey))
            return new List<NexiXPayPaymentMethod>();

        var methods = await _apiClient.GetPaymentMethodsAsync(apiKey, GetBaseUrl(settings));
        return methods ?? new List<NexiXPayPaymentMethod>();
    }

    /// <summary>Adds an order note.</summary>
    public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false,
        bool displayToCustomer = false)
    {
        // Error notes also go to the logger; the note itself is inserted in every case, stamped in
        // UTC.
        if (error)
            await _logger.ErrorAsync(note);
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });
    }
}
