/*
 * Writes gateway payment details into order notes and copies refunds made at the gateway into the
 * store order. AddPaymentStatusNoteAsync builds one multi-line note from the status and an
 * optional operation. SyncRefundFromNexiAsync totals the refunded operations and converts them to
 * the order's amounts. It then records a full or partial offline refund, or leaves a flagged note
 * for manual review.
 */
using System.Text;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
{
    /// <summary>
    /// Each optional line is added only when its value is present. Amounts use the order currency,
    /// or the operation's currency when the status has no order.
    /// </summary>
    private async Task AddPaymentStatusNoteAsync(Order order, NexiXPayOrderStatusResponse status, NexiXPayPaymentState state, NexiXPayOperation? operation)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Nexi XPay payment status update");
        sb.AppendLine($"Nexi order status: {order.PaymentStatus}");
        sb.AppendLine($"Plugin state: {state}");
        if (status?.Order is not null)
        {
            sb.AppendLine($"Order id: {status.Order.OrderId}");
            sb.AppendLine($"Order amount: {NexiXPayAmount.Format(status.Order.Amount, status.Order.Currency)}");
        }

        if (!string.IsNullOrWhiteSpace(status?.AuthorizedAmount))
            sb.AppendLine($"Authorized amount: {NexiXPayAmount.Format(status.AuthorizedAmount, status.Order?.Currency ?? operation?.OperationCurrency)}");
        if (!string.IsNullOrWhiteSpace(status?.CapturedAmount))
            sb.AppendLine($"Captured amount: {NexiXPayAmount.Format(status.CapturedAmount, status.Order?.Currency ?? operation?.OperationCurrency)}");
        if (operation is not null)
        {
            sb.AppendLine($"Operation id: {operation.OperationId}");
            sb.AppendLine($"Operation type: {operation.OperationType}");
            sb.AppendLine($"Operation result: {operation.OperationResult}");
            if (operation.OperationTime.HasValue)
                sb.AppendLine($"Operation time: {operation.OperationTime:O}");
            if (!string.IsNullOrWhiteSpace(operation.Channel))
                sb.AppendLine($"Channel: {operation.Channel} {operation.ChannelDetail}".TrimEnd());
            if (!string.IsNullOrWhiteSpace(operation.PaymentMethod))
                sb.AppendLine($"Payment method: {operation.PaymentMethod}");
            if (!string.IsNullOrWhiteSpace(operation.PaymentCircuit))
                sb.AppendLine($"Payment circuit: {operation.PaymentCircuit}");
            if (!string.IsNullOrWhiteSpace(operation.PaymentInstrumentInfo))
                sb.AppendLine($"Payment instrument: {operation.PaymentInstrumentInfo}");
            if (!string.IsNullOrWhiteSpace(operation.PaymentEndToEndId))
                sb.AppendLine($"End-to-end id: {operation.PaymentEndToEndId}");

            // Four fixed additional-data keys are copied into the note as key and value when they
            // are set.
            foreach (var key in new[] { "authorizationCode", "authorizationStatus", "authorizationResult", "streetAndPostalCodeMatch" })
            {
                var value = operation.GetAdditionalData(key);
                if (!string.IsNullOrWhiteSpace(value))
                    sb.AppendLine($"{key}: {value}");
            }
            // A null warnings list is treated as empty, and null entries are skipped.
            foreach (var warning in operation.Warnings ?? [])
                if (warning != null)
                    sb.AppendLine($"Warning {warning.Code} {warning.Description}".TrimEnd());
        }
        await SaveOrderNoteAsync(order, sb.ToString());
    }
    private async Task SyncRefundFromNexiAsync(Order order, NexiXPayOrderStatusResponse status, NexiXPayOperation authorization)
    {
        var operations = status.GetOperations();
        var refundedMinorUnits = GetRefundedAmount(operations);
        // Nothing happens when no positive refund exists or when a refund-in-progress flag is
        // cached for this order. If the flag is missing, the factory gives false.
        if (refundedMinorUnits <= 0 || await _staticCacheManager.GetAsync(
                new CacheKey(string.Format(NexiXPayDefaults.RefundInProgressCacheKey, order.Id)),
                () => false))
            return;
        // The currency comes from the authorization first, then from the first operation that has
        // one, then from the order in the status.
        var currency = authorization?.OperationCurrency ?? operations.FirstOrDefault(o => !string.IsNullOrWhiteSpace(o?.OperationCurrency))?.OperationCurrency
            ?? status.Order?.Currency;
        // The minor-unit total is formatted as an integer string with the invariant culture for
        // the amount helpers.
        var refundedMinor = refundedMinorUnits.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        var refundedAmount = NexiXPayAmount.FromMinorUnits(refundedMinor, currency);
        var refundedDisplay = NexiXPayAmount.Format(refundedMinor, currency);
        // The order is reread so the checks use its current status and refunded amount. Voided
        // orders are left alone.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        if (order.PaymentStatus == PaymentStatus.Voided)
            return;
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        var orderCurrencyAmount = refundedAmount;
        // The amount is divided by the rate only when the refund is in the customer's currency and
        // that currency is not the primary one. Example: 11.00 at a rate of 1.1 gives 10.00.
        if (order.CurrencyRate > 0
            && !string.Equals(currency, primaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase)
            && string.Equals(order.CustomerCurrencyCode, currency, StringComparison.OrdinalIgnoreCase))
            orderCurrencyAmount = refundedAmount / order.CurrencyRate;
        orderCurrencyAmount = Math.Round(orderCurrencyAmount, 2, MidpointRounding.AwayFromZero);
        // Only the part not yet recorded is refunded. Example: a 10.00 refund with 4.00 already
        // recorded leaves 6.00. Less than 0.01 stops here.
        var remainingAmount = orderCurrencyAmount - order.RefundedAmount;
        if (remainingAmount < 0.01M)
            return;
        // A refund within 0.01 of the order total uses the full offline refund. Otherwise a
        // partial refund of the remaining amount is tried. If neither is allowed, a note is saved
        // with its flag set to true.
        if (Math.Abs(order.OrderTotal - orderCurrencyAmount) < 0.01M && _orderProcessingService.CanRefundOffline(order))
        {
            await _orderProcessingService.RefundOfflineAsync(order);
            await SaveOrderNoteAsync(order, $"Nexi XPay refunded: {refundedDisplay}. Nop order refund recorded.");
        }
        else if (_orderProcessingService.CanPartiallyRefundOffline(order, remainingAmount))
        {
            await _orderProcessingService.PartiallyRefundOfflineAsync(order, remainingAmount);
            await SaveOrderNoteAsync(order, $"Nexi XPay refunded: {refundedDisplay}. Partial Nop order refund recorded for {FormatAmount(remainingAmount)}.");
        }
        else
        {
            await SaveOrderNoteAsync(order, $"Nexi XPay refunded: {refundedDisplay}. Nop order refund still requires manual review from status: {order.PaymentStatus}.", true);
        }
    }
}
