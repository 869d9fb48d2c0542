/*
 * Converts an order amount into the currency a Nexi operation used, checks an authorized amount
 * against that conversion, and edits or removes a customer's stored pending attempts. The
 * correlation check runs the five-argument conversion with the authorization's own currency.
 * Depending on the gap, it then only logs, writes an order note, or writes a note and throws.
 * Pending-attempt changes run under a lock keyed by the customer GUID, reread storage after
 * dropping the generic-attribute cache, and save a store's record only when it changed.
 */
using System.Text;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
{
    /// <summary>
    /// Tries the payment currency code first. If it matches the primary store currency, the amount
    /// is treated as already in that currency. If it matches the order's customer currency, the
    /// amount is multiplied by the order rate. A blank or other code falls back to the overload
    /// driven by SupportMultiCurrency. Example: amount 100, CurrencyRate 1.1 and code " usd "
    /// matching customer currency USD gives 110 before GetAmountAsync, returned with "USD". Every
    /// branch returns an upper-case code.
    /// </summary>
    private async Task<(decimal Amount, string CurrencyCode)> GetCurrencyAmountFromOrderAsync(decimal amount, Order order, NexiXPayPaymentSettings settings, string paymentCurrencyCode, bool roundAsCharged)
    {
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        if (!string.IsNullOrWhiteSpace(paymentCurrencyCode))
        {
            var normalizedPaymentCurrencyCode = paymentCurrencyCode.Trim().ToUpperInvariant();
            // When the primary currency is not found, the ?. makes this comparison false and the
            // customer-currency check is tried next.
            if (string.Equals(normalizedPaymentCurrencyCode, primaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
            {
                var primaryAmountInPaymentCurrency = await GetAmountAsync(amount, normalizedPaymentCurrencyCode, roundAsCharged, primaryCurrency);
                return (primaryAmountInPaymentCurrency, normalizedPaymentCurrencyCode);
            }

            // A rate of zero or less would turn the amount into zero or a negative value, so that
            // case skips to the fallback instead.
            if (order.CurrencyRate > 0 &&
                string.Equals(normalizedPaymentCurrencyCode, order.CustomerCurrencyCode, StringComparison.OrdinalIgnoreCase))
            {
                var customerAmount = amount * order.CurrencyRate;
                var customerCurrency = await _currencyService.GetCurrencyByCodeAsync(normalizedPaymentCurrencyCode);
                var amountInCustomerCurrency = await GetAmountAsync(customerAmount, normalizedPaymentCurrencyCode, roundAsCharged, customerCurrency);
                return (amountInCustomerCurrency, normalizedPaymentCurrencyCode);
            }
        }
        var (convertedAmount, paymentCurrency) = await GetCurrencyAmountFromOrderAsync(amount, order, settings.SupportMultiCurrency);
        return (NexiXPayAmount.RoundAmount(convertedAmount, paymentCurrency.CurrencyCode), paymentCurrency.CurrencyCode.ToUpperInvariant());
    }

    /// <summary>
    /// Returns without a note or an exception when there is no authorization amount to compare.
    /// With the same currency, a gap below 0.005 only writes a debug log, and a gap from 0.005 up
    /// to just under 0.01 adds a "suggested" order note. A different currency or a gap of 0.01 or
    /// more adds a "required" note and throws NopException with that text. Example: calculated
    /// 110.00 EUR against authorized 110.007 EUR gives 0.007, so a note is saved and nothing is
    /// thrown; 110.02 EUR throws.
    /// </summary>
    private async Task LogNonEuroMultiCurrencyCorrelationIfNeeded(
        NexiXPayOperation authorization,
        Order order,
        NexiXPayPaymentSettings settings)
    {
        if (authorization == null || string.IsNullOrWhiteSpace(authorization.OperationAmount))
            return;

        var builder = new StringBuilder();
        builder.AppendLine(await _localizationService.GetResourceAsync("Plugins.MelveVo.NexiXPayPayment.ConfirmRedirect.DiagnosticCorrelation.NonEuro.Header"));
        builder.AppendLine($"Add-to-cart order total in store primary currency: {order.OrderTotal}; order customer currency: {order.CustomerCurrencyCode}; order currency rate: {order.CurrencyRate}; payment multi currency setting: {settings.SupportMultiCurrency}");

        var (calculatedAmount, calculatedCurrencyCode) = await GetCurrencyAmountFromOrderAsync(
            order.OrderTotal,
            order,
            settings,
            authorization.OperationCurrency,
            roundAsCharged: true);

        var authorizedAmount = authorization.AmountDecimal;
        var authorizedOperationAmount = NexiXPayAmount.Format(authorization.OperationAmount, authorization.OperationCurrency);
        builder.AppendLine($"Calculated payment-currency amount before authorization submit: {calculatedAmount} {calculatedCurrencyCode}; authorized payment-currency amount returned by ecommerce: {authorizedOperationAmount}");

        var sameCurrency = string.Equals(calculatedCurrencyCode, authorization.OperationCurrency, StringComparison.OrdinalIgnoreCase);
        var difference = Math.Abs(authorizedAmount - calculatedAmount);
        if (sameCurrency && difference < 0.005m)
        {
            if (_showDebugInfo)
                await LogDebugAsync(builder.ToString());
            return;
        }

        if (sameCurrency && difference < 0.01m)
        {
            var foundInsteadOfExpectedMessage = $"Difference between authorized payment-currency amount and calculated amount is {authorizedAmount} found instead of expected {calculatedAmount}. New price conversion for order {order.Id} is suggested.";
            await SaveOrderNoteAsync(order, foundInsteadOfExpectedMessage, true, false);
            return;
        }

        if (_showDebugInfo)
            await LogDebugAsync(builder.ToString());

        var noteBuilder = new StringBuilder();
        noteBuilder.AppendLine($"Difference between authorized payment-currency amount and calculated amount is {authorizedOperationAmount} found instead of expected {FormatAmount(calculatedAmount)} {calculatedCurrencyCode}. New price conversion for order {order.Id} is required.");
        if (settings.SupportMultiCurrency)
            noteBuilder.AppendLine($"Order currency rate used: {order.CurrencyRate}.");

        await SaveOrderNoteAsync(order, noteBuilder.ToString(), true, false);
        // The note is saved before throwing, so the mismatch is recorded on the order even though
        // the caller receives the exception.
        throw new NopException(noteBuilder.ToString());
    }

    /// <summary>
    /// The predicate is applied to every attempt before any update runs, through ToList, so an
    /// update that changes fields the predicate reads cannot add or drop attempts midway. Stores
    /// with no match are neither modified nor saved.
    /// </summary>
    public async Task UpdatePendingAttemptsAsync(
        Customer customer,
        Func<NexiXPayPendingAttempt, bool> predicate,
        Action<NexiXPayPendingAttempt> update)
    {
        using (await NexiXPayOrderLock.LockAsync(customer.CustomerGuid, 30000))
        {
            // Dropping the cache makes the read below see the latest stored attempts rather than a
            // copy cached before another request changed them.
            ClearGenericAttributeCache(customer);
            var payments = await GetPendingPaymentsForCustomerAsync(customer);
            foreach (var (storeId, payment) in payments)
            {
                var matched = payment.Attempts.Where(predicate).ToList();
                if (!matched.Any())
                    continue;

                foreach (var attempt in matched)
                    update(attempt);

                await SavePendingPaymentAsync(customer, storeId, payment);
            }
        }
    }

    /// <summary>Removes the customer's pending attempts that match the predicate, in every store.</summary>
    private async Task RemovePendingAttemptsAsync(Customer customer, Func<NexiXPayPendingAttempt, bool> predicate)
    {
        using (await NexiXPayOrderLock.LockAsync(customer.CustomerGuid, 30000))
        {
            ClearGenericAttributeCache(customer);
            foreach (var (storeId, payment) in await GetPendingPaymentsForCustomerAsync(customer))
            {
                // RemoveAll needs a Predicate, hence the wrapping lambda. Its returned count
                // decides whether this store's record is rewritten.
                if (payment.Attempts.RemoveAll(a => predicate(a)) > 0)
                    await SavePendingPaymentAsync(customer, storeId, payment);
            }
        }
    }
}

/// <summary>
/// NexiXPayPaymentController.Success catches this type separately, logs "Order not found" and
/// answers 200, rather than the 500 it returns for other exceptions.
/// </summary>
public class NoFoundOrderException : Exception
{
    public NoFoundOrderException()
    { }

    public NoFoundOrderException(string message)
        : base(message)
    { }

    public NoFoundOrderException(string message, Exception err)
        : base(message, err)
    { }
}
