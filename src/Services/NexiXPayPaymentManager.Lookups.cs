/*
 * Helper lookups for the payment manager. They read a customer's stored pending payments across
 * stores, convert and round an order amount into the currency to charge, parse the order's record
 * of earlier payment attempts, and choose the language code sent to the payment page. Each reads
 * from nopCommerce services or generic attributes and writes nothing back. The amount
 * calculation's only side effect is a debug log entry.
 */
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services
{
    public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
    {
        /// <summary>
        /// Returns one entry per stored pending-payment attribute, pairing the attribute's store id
        /// with the record that LoadPendingPaymentAsync builds from its value; a null customer
        /// yields an empty list.
        /// </summary>
        private async Task<IList<(int storeId, NexiXPayPendingPayment payment)>> GetPendingPaymentsForCustomerAsync(Customer customer)
        {
            var results = new List<(int storeId, NexiXPayPendingPayment payment)>();
            if (customer is null)
                return results;

            var attributes = await _genericAttributeService.GetAttributesForEntityAsync(customer.Id, nameof(Customer));
            // The key match ignores case and no store filter is applied, so records from every
            // store are returned.
            var pendingAttributes = attributes
                .Where(a => string.Equals(a.Key, NexiXPayDefaults.PendingPaymentAttribute, StringComparison.InvariantCultureIgnoreCase))
                .ToList();

            foreach (var attributeItem in pendingAttributes)
            {
                var payment = await LoadPendingPaymentAsync(attributeItem.Value, customer.Id, attributeItem.StoreId);
                results.Add((attributeItem.StoreId, payment));
            }

            return results;
        }

        /// <summary>
        /// The amount is converted only when multi-currency is on and the order's customer currency
        /// code resolves; e.g. 10.00 with CurrencyRate 1.2 becomes 12.00 in that currency.
        /// Otherwise the amount stays in the primary store currency, and that currency is the one
        /// returned.
        /// </summary>
        public virtual async Task<(decimal convertedAmount, Currency? currency)> GetCurrencyAmountFromOrderAsync(decimal amount, Order order, bool supportMultiCurrency)
        {
            //log
            var debugLog = new StringBuilder();

            debugLog.AppendLine($"Start payment amount calculation - Initial amount: {amount}, CustomerCurrencyCode: {order.CustomerCurrencyCode}, CurrencyRate: {order.CurrencyRate}, MultiCurrency: {supportMultiCurrency}");//start and order details

            //get primary store currency
            var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            var currencyInOrder = primaryCurrency;
            debugLog.AppendLine($"Primary currency: {primaryCurrency.CurrencyCode}");//currency

            //check customer currency code
            if (supportMultiCurrency)
            {
                var currency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
                if (currency is not null)
                {
                    currencyInOrder = currency;
                    debugLog.AppendLine($"Multicurrency currency: {currencyInOrder.CurrencyCode}");//currency in multi currency
                    amount *= order.CurrencyRate;
                    debugLog.AppendLine($"Amount after conversion: {amount}");//amount converted
                }
            }

            //check round settings
            if (_shoppingCartSettings.RoundPricesDuringCalculation)
            {
                // Rounding uses the currency chosen above, so a converted amount is rounded by the
                // customer currency's rules rather than the primary currency's.
                amount = await _priceCalculationService.RoundPriceAsync(amount, currencyInOrder);
                debugLog.AppendLine($"Amount after rounding: {amount}");//round
            }

            if (_showDebugInfo)
            {
                await LogDebugAsync(debugLog.ToString());
            }

            return (amount, currencyInOrder);
        }

        private async Task<IList<(string RequestCode, string DebugData)>> GetPreviousAttemptsFromOrderAsync(Order order)
        {
            var result = new List<(string RequestCode, string DebugData)>();
            var value = await _genericAttributeService.GetAttributeAsync<string>(order, NexiXPayDefaults.PreviousAttemptsAttribute);
            if (string.IsNullOrWhiteSpace(value))
                return result;

            // Entries are "code|data" pairs joined by ';': "A1|x;B2|" gives ("A1","x") and ("B2",
            // NullIfEmpty of an empty string). Entries without exactly one '|' or with a blank
            // code are skipped.
            foreach (var item in value.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = item.Split('|');
                if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[0]))
                {
                    result.Add((parts[0].Trim(), NullIfEmpty(parts[1]?.Trim())));
                }
            }

            return result;
        }

        /// <summary>
        /// A languageId of zero or less, or one that does not resolve, falls back to the working
        /// language; the culture then goes through NexiXPayLanguageHelper.Map, which receives null
        /// if neither resolves.
        /// </summary>
        private async Task<string> ResolvePaymentLanguageAsync(int languageId)
        {
            Language language = null;
            if (languageId > 0)
                language = await _languageService.GetLanguageByIdAsync(languageId);

            language ??= await _workContext.GetWorkingLanguageAsync();

            return NexiXPayLanguageHelper.Map(language?.LanguageCulture);
        }
    }
}
