/*
 * Handles an XPay payment that succeeded without an order being placed. It writes an error log
 * with the payment details and warnings, and refunds the operation when the store allows it and
 * the operation is refundable. It then stores a note on the customer's pending attempts for that
 * order GUID and adds customer-facing warnings to the caller's list. Debug output goes to a
 * separate logger only when debug info is enabled and that logger exists.
 */
#region Usings

using System.Text;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using Nop.Core.Domain.Customers;

#endregion

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
{
    private async Task HandleOrderPlacementFailureAsync(NexiXPayPendingAttempt attempt, NexiXPayOrderStatusResponse status,
        Customer customer, IList<string> warnings)
    {
        var settings = await LoadSettingsAsync(attempt.StoreId);
        var state = ResolveState(status, out var operation);
        // The logged amount prefers the operation found in the status; without one, the attempt's
        // minor amount and currency are used.
        var amount = operation != null && !string.IsNullOrWhiteSpace(operation.OperationAmount)
            ? NexiXPayAmount.Format(operation.OperationAmount, operation.OperationCurrency)
            : NexiXPayAmount.Format(attempt.AmountMinor, attempt.Currency);

        var log = new StringBuilder();
        log.AppendLine($"XPay payment was completed but the order could not be placed. XPay order: {attempt.XPayOrderId}, amount: {amount}, state: {state}, operation: {operation?.OperationId}, customer: {customer.Id}, order: {attempt.OrderGuid}, store: {attempt.StoreId}.");
        foreach (var warning in warnings)
            log.AppendLine($" - {warning}");

        var customerWarnings = new List<string>();
        string note = null;
        // An operation counts as refundable only with a non-blank id and an amount that parses
        // above zero.
        var refundable = operation != null && !string.IsNullOrWhiteSpace(operation.OperationId) &&
                         ParseAmount(operation.OperationAmount) > decimal.Zero;

        if (settings.RefundWhenOrderFails && refundable)
        {
            try
            {
                // Refunds the full operation amount, falling back to the attempt's currency, with
                // a reference of REFUND- followed by the first 8 dashless GUID digits upper-cased.
                var refund = await _apiClient.RefundAsync(operation.OperationId,
                    operation.OperationAmount.Trim(),
                    operation.OperationCurrency ?? attempt.Currency,
                    "REFUND-" + attempt.OrderGuid.ToString("N").Substring(0, 8).ToUpperInvariant(),
                    GetApiKey(settings),
                    GetBaseUrl(settings));

                note = "Refunded automatically, operation " + refund?.OperationId;
                log.AppendLine($"The payment was refunded automatically. Refund operation: {refund?.OperationId}.");
                customerWarnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.NexiXPay.OrderFailed.Refunded"));
            }
            catch (Exception ex)
            {
                log.AppendLine($"The automatic refund failed: {ex.Message}. Please refund the payment manually.");
                customerWarnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.NexiXPay.OrderFailed.ContactStore"));
            }
        }
        else
        {
            log.AppendLine(settings.RefundWhenOrderFails
                ? "No refundable operation was found. Please check the payment manually."
                : "Automatic refund is disabled. Please refund the payment manually.");
            customerWarnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.NexiXPay.OrderFailed.ContactStore"));
        }

        // A successful refund keeps its note; otherwise the original warnings, joined and passed
        // through Truncate with 1000, become the note.
        note ??= Truncate(string.Join("; ", warnings), 1000);

        // This is wrapped so that an update failure is added to the log instead of preventing the
        // error log below.
        try
        {
            await UpdatePendingAttemptsAsync(customer,
                pendingAttempt => pendingAttempt.OrderGuid == attempt.OrderGuid,
                pendingAttempt => pendingAttempt.LastError = note);
        }
        catch (Exception ex)
        {
            log.AppendLine($"The pending payment could not be updated: {ex.Message}");
        }

        await _logger.ErrorAsync(log.ToString());
        await LogDebugAsync(log.ToString());

        // Customer warnings are appended last, so they are not part of the logged warning list or
        // the stored note.
        foreach (var customerWarning in customerWarnings)
            warnings.Add(customerWarning);
    }

    private async Task LogDebugAsync(string message)
    {
        if (!_showDebugInfo || _zendatraLogger == null)
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }
}
