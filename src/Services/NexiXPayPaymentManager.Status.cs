/*
 * Matches gateway payment identifiers to store orders and turns gateway status into the plugin's
 * payment state. An order's identifiers are read from its primary id attribute and its list of
 * payment attempts. A customer's pending attempts cover orders created after payment.
 * GetOrderStatusAsync fetches status, ResolveState maps its operations, and IsPendingExpired and
 * FindActivePreviousAttemptAsync build on these two. Comparisons use exact ordinal matching on
 * trimmed ids.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

/// <summary>
/// Default implementation of the Nexi XPay payment manager
/// </summary>
public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
{
    #region Hosted payment attempt lookup

    /// <summary>
    /// Accepts an id in three ways: it equals the order's primary id, it appears in the attempts
    /// list, or it encodes this order's number. A null order or a blank id gives false.
    /// </summary>
    public virtual async Task<bool> IsAttemptOfOrderAsync(Order order, string xpayOrderId)
    {
        if (order is null || string.IsNullOrWhiteSpace(xpayOrderId))
        {
            return false;
        }

        xpayOrderId = xpayOrderId.Trim();

        if (string.Equals(await GetXPayOrderIdAsync(order), xpayOrderId, StringComparison.Ordinal))
        {
            return true;
        }

        if ((await GetPaymentAttemptsAsync(order)).Any(a => string.Equals(a.XPayOrderId, xpayOrderId, StringComparison.Ordinal)))
        {
            return true;
        }

        return NexiXPayOrderIdHelper.TryGetNopOrderId(xpayOrderId, out var orderId) &&
               orderId == order.Id;
    }

    /// <summary>
    /// Links an attempt to an order only when IsAttemptOfOrderAsync does not already recognise it.
    /// If the order has no primary id, the attempt becomes the primary id with its token and the
    /// order is flagged as created after payment. Otherwise the attempt is added to the attempts
    /// list and the primary id stays unchanged.
    /// </summary>
    public virtual async Task EnsureAttemptOnOrderAsync(Order order, NexiXPayPendingAttempt attempt)
    {
        if (order is null || attempt is null || string.IsNullOrWhiteSpace(attempt.XPayOrderId))
        {
            return;
        }

        if (await IsAttemptOfOrderAsync(order, attempt.XPayOrderId))
        {
            return;
        }

        var currentId = await GetXPayOrderIdAsync(order);
        if (string.IsNullOrWhiteSpace(currentId))
        {
            await SetOrderCreatedAfterPaymentIfNeededAsync(order);
            await _genericAttributeService.SaveAttributeAsync(order, NexiXPayDefaults.XPayOrderIdAttribute, attempt.XPayOrderId);
            // A missing token is stored as an empty string.
            await _genericAttributeService.SaveAttributeAsync(order, NexiXPayDefaults.SecurityTokenAttribute, attempt.SecurityToken ?? string.Empty);
            return;
        }

        // The stored attempts are copied into a new list so the new entry can be put at the front
        // before the list is saved.
        var attempts = (await GetPaymentAttemptsAsync(order)).ToList();
        attempts.Insert(0, (attempt.XPayOrderId, attempt.SecurityToken));
        await SavePaymentAttemptsAsync(order, attempts);

        await SaveOrderNoteAsync(order, $"XPay order id updated from '{attempt.XPayOrderId}' to '{currentId}' after hosted-payment recovery.", false, false);
    }

    #endregion

    /// <summary>Indicates whether the order was (re)created only after a successful XPay payment</summary>
    public virtual async Task<bool> IsCreatedAfterPaymentAsync(Order order)
    {
        if (order == null)
            return false;

        // The checks run from cheapest to costliest. The stored flag comes first, then the primary
        // id format and the attempt id formats. The customer's pending attempts for the order's
        // GUID are checked last, which needs a customer lookup.
        if (await _genericAttributeService.GetAttributeAsync<bool>(order, NexiXPayDefaults.CreatedAfterPaymentAttribute))
            return true;

        if (NexiXPayOrderIdHelper.IsAfterPayment(await GetXPayOrderIdAsync(order)))
            return true;

        if ((await GetPaymentAttemptsAsync(order)).Any(a => NexiXPayOrderIdHelper.IsAfterPayment(a.XPayOrderId)))
            return true;

        var pendingCustomer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
        return pendingCustomer != null &&
               (await GetPendingAttemptsAsync(pendingCustomer, order.OrderGuid)).Any();
    }

    #region Status lookup

    /// <summary>Looks up an exact XPay order id across every transaction attempt persisted for the order</summary>
    public virtual async Task<NexiXPayOrderStatusResponse> FindActivePreviousAttemptAsync(Order order)
    {
        if (order is null)
            return null;

        // The order is reread so the check sees the current payment status and not the caller's
        // copy. Only orders still Pending are searched.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        if (order is null || order.PaymentStatus != PaymentStatus.Pending)
        {
            return null;
        }

        // Attempts are tried in stored order. The first one the gateway reports as Paid,
        // Authorized or Pending that has not expired is restored and its status returned.
        foreach (var attempt in await GetPaymentAttemptsAsync(order))
        {
            NexiXPayOrderStatusResponse status;
            try
            {
                status = await GetOrderStatusAsync(attempt.XPayOrderId, order.StoreId);
            }
            catch (Exception ex)
            {
                // A gateway error on one attempt is logged and skipped, so one failing id does not
                // stop the search.
                await _logger.WarningAsync($"Nexi XPay could not verify order '{attempt.XPayOrderId}' for Nop order {order.Id}: {ex.Message}", ex);
                continue;
            }

            if (status is null)
            {
                continue;
            }

            var paymentState = ResolveState(status, out var authorization);
            if (paymentState is not (NexiXPayPaymentState.Paid or NexiXPayPaymentState.Authorized or NexiXPayPaymentState.Pending))
            {
                continue;
            }

            // The order's creation time stands in when the status has no operation time.
            if (IsPendingExpired(status, order.CreatedOnUtc))
            {
                continue;
            }

            await RestorePaymentAttemptAsync(order, attempt.XPayOrderId);
            return status;
        }

        return null;
    }

    /// <summary>Gets a transaction status from the Nexi XPay Gateway REST API</summary>
    /// <param name="xpayOrderId">XPay order identifier</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>The order status, or null when the xpayOrderId is empty</returns>
    public virtual async Task<NexiXPayOrderStatusResponse> GetOrderStatusAsync(string xpayOrderId, int storeId)
    {
        if (string.IsNullOrWhiteSpace(xpayOrderId))
        {
            return null;
        }

        var settings = await LoadSettingsAsync(storeId);

        try
        {
            // Settings are loaded for the given store, so the API key and base URL are those of
            // that store.
            return await _apiClient.GetOrderAsync(xpayOrderId, GetApiKey(settings), GetBaseUrl(settings));
        }
        catch (NexiXPayException ex) when (ex.IsNotFound)
        {
            if (_showDebugInfo)
            {
                await LogDebugAsync(
                    $"Nexi XPay order '{xpayOrderId}' does not exist, returned by /ecomm/api/check/order/status: {ex.Message}");
            }

            return null;
        }
    }

    #endregion

    #region Status translation

    /// <summary>
    /// Translates the XPay operations into the payment state used by the NOP order
    /// </summary>
    /// <param name="status">XPay order status</param>
    /// <param name="authorization">
    /// When the method returns, the last AUTH operation
    /// </param>
    /// <returns>payment state</returns>
    public virtual NexiXPayPaymentState ResolveState(NexiXPayOrderStatusResponse status,
        out NexiXPayOperation authorization)
    {
        authorization = null;
        if (status == null)
            return NexiXPayPaymentState.NotStarted;

        var operations = status.GetOperations();
        // The latest operation that is either an authorization or a card verification decides the
        // state. With no such operation the state is NotStarted.
        authorization = GetLatestOperation(operations, o => NexiXPayOperationResult.Is(o.OperationType, NexiXPayOperationType.Authorization) || NexiXPayOperationResult.Is(o.OperationType, NexiXPayOperationType.CardVerification));

        if (authorization == null)
            return NexiXPayPaymentState.NotStarted;

        var authorizationResult = authorization.OperationResult;

        // Pending, Voided and final-failure results are checked in that order before any amounts
        // are looked at.
        if (NexiXPayOperationResult.IsPending(authorizationResult))
            return NexiXPayPaymentState.Pending;

        if (NexiXPayOperationResult.Is(authorizationResult, NexiXPayOperationResult.Voided))
            return NexiXPayPaymentState.Canceled;

        if (NexiXPayOperationResult.IsFinalFailure(authorizationResult))
            return NexiXPayPaymentState.Failed;

        // Void handling applies only when nothing net has been captured. A positive net capture
        // always yields Paid.
        var netAmount = GetCapturedAmount(status, operations);
        if (netAmount <= 0)
        {
            var cancelledOperations = GetCancelledOperationIds(operations);
            // The authorization counts as voided when its result is Canceled. It also counts as
            // voided when a VOID operation was executed or authorized and its own id is not among
            // the cancelled operations.
            var authorizationVoided = NexiXPayOperationResult.Is(authorizationResult, NexiXPayOperationResult.Canceled) ||
                operations.Any(o => o is not null &&
                    NexiXPayOperationResult.Is(o.OperationType, NexiXPayOperationType.Void) &&
                    (NexiXPayOperationResult.Is(o.OperationResult, NexiXPayOperationResult.Executed) ||
                     NexiXPayOperationResult.Is(o.OperationResult, NexiXPayOperationResult.Authorized)) &&
                    !cancelledOperations.Contains(o.OperationId ?? string.Empty));

            // A VOID covering the whole authorization amount is a full cancellation.
            if (!authorizationVoided &&
                NexiXPayOperationResult.Is(authorizationResult, NexiXPayOperationResult.Authorized))
            {
                // Example: an authorization of 10000 with voids of 4000 and 6000 gives 10000 >=
                // 10000, so the result is Voided. Voids totalling 9000 leave the result
                // Authorized.
                var authorizationAmount = ParseAmount(authorization.OperationAmount);
                var voidedAmount = GetVoidedAmount(operations);
                authorizationVoided = authorizationAmount > 0 && voidedAmount >= authorizationAmount;
            }

            if (authorizationVoided)
                return NexiXPayPaymentState.Voided;
        }

        // An Executed authorization counts as Paid even with no captured amount.
        if (netAmount > 0 ||
            NexiXPayOperationResult.Is(authorizationResult, NexiXPayOperationResult.Executed))
            return NexiXPayPaymentState.Paid;

        if (NexiXPayOperationResult.Is(authorizationResult, NexiXPayOperationResult.Authorized))
            return NexiXPayPaymentState.Authorized;

        return NexiXPayPaymentState.Pending;
    }

    /// <summary>Checks whether a pending hosted payment has exceeded the expiry timeout</summary>
    /// <param name="status">XPay order status</param>
    /// <param name="fallbackStartedOnUtc">Attempt date used when the status carries no operation time</param>
    /// <returns>true when the payment is pending and the timeout elapsed</returns>
    public virtual bool IsPendingExpired(NexiXPayOrderStatusResponse status, DateTime fallbackStartedOnUtc)
    {
        if (ResolveState(status, out var authorization) != NexiXPayPaymentState.Pending)
            return false;

        // Example: an operation at 10:00 checked at 10:45 has been pending 45 minutes and expires
        // only when 45 exceeds the configured timeout.
        var paymentStarted = authorization?.OperationTime ?? fallbackStartedOnUtc;
        return (DateTime.UtcNow - paymentStarted).TotalMinutes > NexiXPayDefaults.PendingPaymentTimeoutMinutes;
    }

    #endregion

    #region Order mapping

    /// <summary>Gets the NOP order for an xpayOrderId produced by the plugin</summary>
    /// <param name="xpayOrderId">XPay order identifier</param>
    /// <returns>NOP order or null when the xpayOrderId was not produced by the plugin</returns>
    public virtual async Task<Order> GetNopOrderByXPayOrderIdAsync(string xpayOrderId)
    {
        // Ids that carry a customer id belong to orders created after payment. They are resolved
        // through that customer's pending attempt and its OrderGuid.
        if (NexiXPayOrderIdHelper.TryGetCustomerId(xpayOrderId, out var customerId))
        {
            var customer = await _customerService.GetCustomerByIdAsync(customerId);
            var pendingAttempt = customer is null ? null : await FindPendingAttemptAsync(customer, xpayOrderId);
            if (pendingAttempt is null)
            {
                return null;
            }

            var afterPaymentOrder = await _orderService.GetOrderByGuidAsync(pendingAttempt.OrderGuid);
            // The order must exist, must not be deleted and must belong to the customer encoded in
            // the id.
            if (afterPaymentOrder is null || afterPaymentOrder.Deleted || afterPaymentOrder.CustomerId != customer.Id)
            {
                return null;
            }

            return await IsAttemptOfOrderAsync(afterPaymentOrder, xpayOrderId) ? afterPaymentOrder : null;
        }

        // Any other id must encode a store order number. If it does not, the id was not issued by
        // the plugin and null is returned.
        if (!NexiXPayOrderIdHelper.TryGetNopOrderId(xpayOrderId, out var orderId))
        {
            return null;
        }

        xpayOrderId = xpayOrderId.Trim();

        var order = await _orderService.GetOrderByIdAsync(orderId);

        // A missing order is retried briefly before the lookup gives up
        for (var i = 0; order is null && i < NexiXPayDefaults.OrderLookupRetries; i++)
        {
            await Task.Delay(NexiXPayDefaults.OrderLookupDelayMs);
            order = await _orderService.GetOrderByIdAsync(orderId);
        }

        if (order is null || order.Deleted)
        {
            return null;
        }

        if (string.Equals(await GetXPayOrderIdAsync(order), xpayOrderId, StringComparison.Ordinal))
        {
            return order;
        }

        // The order is returned only when the trimmed id is its primary id or one of its recorded
        // attempts. Otherwise the result is null.
        return (await GetPaymentAttemptsAsync(order)).Any(a => string.Equals(a.XPayOrderId, xpayOrderId, StringComparison.Ordinal))
            ? order
            : null;
    }

    #endregion

    #region Utilities

    /// <summary>Removes the cached generic attributes of a customer</summary>
    /// <param name="customer">Customer</param>
    private void ClearGenericAttributeCache(Customer customer)
    {
        // The removal covers the customer's generic attributes in the short-term cache, so the
        // next read goes to storage.
        _shortTermCacheManager.Remove(NopCommonDefaults.GenericAttributeCacheKey.Key, customer.Id, nameof(Customer));
    }

    #endregion
}
