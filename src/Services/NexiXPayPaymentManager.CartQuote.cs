/*
 * Prepares a NexiXPay checkout from a shopping cart. GetCartWarningsAsync collects the reasons the
 * cart cannot be paid yet: empty cart, zero total, nopCommerce cart and item warnings, minimum
 * subtotal and total, billing e-mail, and shipping choice. It returns them without blanks or
 * duplicates. BuildCartQuoteAsync records NexiXPay as the customer's payment method and computes
 * the amount to charge in the working or primary currency. It also fingerprints the checkout and
 * reuses the order guid of a recent matching pending or failed attempt, so repeated tries for the
 * same cart keep one guid.
 */
#region Using Libraries

using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using Microsoft.Extensions.DependencyInjection;

#endregion

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

/// <summary>
/// NexiXPay payment manager
/// </summary>
public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
{
    #region Cart warnings & quote

    /// <summary>
    /// Stops at the first fatal problem, an empty cart or a non-positive total, and returns only
    /// that warning; otherwise every check runs and all messages are combined.
    /// </summary>
    public virtual async Task<IList<string>> GetCartWarningsAsync(IList<ShoppingCartItem> cart, Customer customer, Store store)
    {
        var warnings = new List<string>();

        // A null cart is treated like an empty one.
        if (cart == null || !cart.Any())
        {
            warnings.Add(await _localizationService.GetResourceAsync(PluginLocalization.CartEmpty));
            return warnings;
        }

        // The total includes the payment method's additional fee, so it matches the amount that
        // will be charged; null means the total could not be calculated.
        var totalResult = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true);
        var orderTotal = totalResult.shoppingCartTotal;
        if (!orderTotal.HasValue || orderTotal.Value <= decimal.Zero)
        {
            warnings.Add(await _localizationService.GetResourceAsync(PluginLocalization.ErrorOrderTotalZero));
            return warnings;
        }

        var checkoutAttributes = await _genericAttributeService.GetAttributeAsync<string>(
            customer, NopCustomerDefaults.CheckoutAttributes, store.Id);
        // Cart-level warnings use the customer's stored checkout attributes for this store.
        warnings.AddRange(await _shoppingCartService.GetShoppingCartWarningsAsync(cart, checkoutAttributes, true));

        // Each line is revalidated against its product. The item id is passed so the line is
        // checked as an existing cart entry, and the trailing flags enable the remaining item
        // checks.
        foreach (var shoppingCartItem in cart)
        {
            var product = await _productService.GetProductByIdAsync(shoppingCartItem.ProductId);
            warnings.AddRange(await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer,
                shoppingCartItem.ShoppingCartType, product, store.Id, shoppingCartItem.AttributesXml,
                shoppingCartItem.CustomerEnteredPrice, shoppingCartItem.RentalStartDateUtc,
                shoppingCartItem.RentalEndDateUtc, shoppingCartItem.Quantity, false, shoppingCartItem.Id,
                true,
                true,
                true,
                true,
                true));
        }

        // Minimum amounts are configured in the primary store currency and shown to the customer
        // in the working currency.
        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();

        // The message template receives the converted minimum as a formatted price.
        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(
                _orderSettings.MinOrderSubtotalAmount, workingCurrency);
            warnings.Add(string.Format(
                await _localizationService.GetResourceAsync(PluginLocalization.ErrorMinSubtotal),
                await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false)));
        }

        if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
        {
            var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(
                _orderSettings.MinOrderTotalAmount, workingCurrency);
            warnings.Add(string.Format(
                await _localizationService.GetResourceAsync(PluginLocalization.ErrorMinTotal),
                await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false)));
        }

        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        // A missing billing address and an address with an invalid e-mail produce the same
        // warning.
        if (billingAddress == null || !CommonHelper.IsValidEmail(billingAddress.Email))
        {
            warnings.Add(await _localizationService.GetResourceAsync(PluginLocalization.ErrorBillingEmailRequired));
        }

        // Shipping checks apply only to carts that need shipping.
        if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
        {
            var selectedPickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(
                customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);
            // A selected pickup point is enough only when store pickup is allowed; otherwise a
            // shipping address with a valid e-mail and a chosen shipping option are both required.
            if (!_shippingSettings.AllowPickupInStore || selectedPickupPoint == null)
            {
                var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);
                var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(
                    customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);
                if (shippingAddress == null || !CommonHelper.IsValidEmail(shippingAddress.Email) || shippingOption == null)
                {
                    warnings.Add(await _localizationService.GetResourceAsync(PluginLocalization.ErrorShippingMethodRequired));
                }
            }
        }

        // Blank messages are dropped and repeats removed, so a warning raised by several items
        // appears once.
        return warnings.Where(warning => !string.IsNullOrWhiteSpace(warning)).Distinct().ToList();
    }

    /// <summary>
    /// A non-positive total throws here instead of warning, because no quote can be built without
    /// an amount.
    /// </summary>
    public virtual async Task<NexiXPayCartQuote> BuildCartQuoteAsync(
        IList<ShoppingCartItem> cart, Customer customer, Store store, NexiXPayPaymentSettings settings)
    {
        // A null settings argument means the store's own settings are loaded.
        settings ??= await LoadSettingsAsync(store.Id);

        // Mark this checkout as going through NexiXPay as early as possible.
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

        // --- Who pays, in which currency ------------------------------------
        var orderTotal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart,
            usePaymentMethodAdditionalFee: true)).shoppingCartTotal;
        // Same total calculation as the warnings, including the payment method fee.
        if (!orderTotal.HasValue || orderTotal.Value <= decimal.Zero)
        {
            throw new NopException(await _localizationService.GetResourceAsync(PluginLocalization.ErrorUnableToCalculateTotal));
        }

        var language = await _workContext.GetWorkingLanguageAsync();
        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
        var workContextCustomer = await _workContext.GetCurrentCustomerAsync();
        // The language and currency are written back to the work context only when the current
        // customer is the one being quoted and the stored ids differ. This keeps the customer's
        // saved preferences aligned with the quote.
        if (workContextCustomer != null && workContextCustomer.Id == customer.Id)
        {
            if (language != null && workContextCustomer.LanguageId != language.Id)
            {
                await _workContext.SetWorkingLanguageAsync(language);
            }
            if (workingCurrency != null && workContextCustomer.CurrencyId != workingCurrency.Id)
            {
                await _workContext.SetWorkingCurrencyAsync(workingCurrency);
            }
        }

        // The fallback charge currency is the primary store currency.
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        // Without multi-currency support, or without a working currency, the charge is always made
        // in the primary currency.
        var currency = settings.SupportMultiCurrency && workingCurrency != null ? workingCurrency : primaryCurrency;

        // Conversion is skipped when the charge currency is already primary.
        var total = currency.Id == primaryCurrency.Id
            ? orderTotal.Value
            : await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderTotal.Value, currency);
        // The rate is the charged currency's rate divided by the primary rate; for example, 1.1 /
        // 1.0 gives 1.1. A non-positive primary rate gives 1 instead of dividing by zero.
        var rate = currency.Id == primaryCurrency.Id || primaryCurrency.Rate <= decimal.Zero
            ? decimal.One
            : currency.Rate / primaryCurrency.Rate;

        // nopCommerce rounding runs first when enabled; NexiXPay's currency rounding always runs
        // afterwards, so AmountMinor is derived from the final amount.
        if (_shoppingCartSettings.RoundPricesDuringCalculation)
        {
            total = await _priceCalculationService.RoundPriceAsync(total, currency);
        }

        // The normalized code is used for rounding, the minor amount and the fingerprint, so all
        // three agree.
        var currencyCode = currency.CurrencyCode.Trim().ToUpperInvariant();
        total = NexiXPayAmount.RoundAmount(total, currencyCode);

        // The fingerprint uses the primary-currency cart total plus the charged currency code.
        // CurrencyId is the working currency even when the charge falls back to the primary one,
        // and LanguageId is 0 when there is no language.
        var quote = new NexiXPayCartQuote
        {
            OrderTotal = orderTotal.Value,
            Amount = total,
            Currency = currency,
            CurrencyCode = currencyCode,
            AmountMinor = NexiXPayAmount.ToMinorUnits(total, currencyCode),
            Rate = rate,
            Fingerprint = await GetCheckoutFingerprintAsync(cart, customer, store.Id, orderTotal.Value, currencyCode),
            LanguageId = language?.Id ?? 0,
            CurrencyId = workingCurrency?.Id ?? 0,
            Language = NexiXPayLanguageHelper.Map(language?.LanguageCulture)
        };

        // --- Merchant order id: reuse a recent pending attempt for this exact cart + customer + store ---
        ClearGenericAttributeCache(customer);
        // The generic-attribute cache is cleared first, so the stored attempts reflect the latest
        // writes.
        var pending = await GetPendingPaymentAsync(customer, store.Id);

        // The first attempt wins that is pending or failed, belongs to this store, has a non-empty
        // guid, carries the identical fingerprint, and is younger than the reuse window.
        var reuse = pending.Attempts.FirstOrDefault(attempt =>
            (attempt.State == NexiXPayDefaults.AttemptStates.Pending || attempt.State == NexiXPayDefaults.AttemptStates.Failed) &&
            attempt.StoreId == store.Id &&
            attempt.OrderGuid != Guid.Empty &&
            string.Equals(attempt.Fingerprint, quote.Fingerprint, StringComparison.Ordinal) &&
            (DateTime.UtcNow - attempt.CreatedOnUtc).TotalMinutes < NexiXPayDefaults.PendingAttemptReuseMinutes);

        // An attempt whose guid already belongs to an order is not reused; a fresh attempt is started instead.
        if (reuse != null && await _orderService.GetOrderByGuidAsync(reuse.OrderGuid) != null)
        {
            // Discarding the match makes the code below create a new guid.
            reuse = null;
        }

        // Callers can read OrderGuidReused to tell a continued attempt from a new one.
        quote.OrderGuid = reuse?.OrderGuid ?? Guid.NewGuid();
        quote.OrderGuidReused = reuse != null;

        // The debug line shows both the cart total in primary currency and the charged amount, for
        // comparing conversions.
        if (_showDebugInfo)
        {
            await LogDebugAsync(
                $"Cart quote prepared: customer {customer.Id}, store {store.Id}, cart {orderTotal.Value} {primaryCurrency.CurrencyCode}, " +
                $"charged {NexiXPayAmount.Format(quote.AmountMinor, currencyCode)} (rate {rate}, multi-currency: {settings.SupportMultiCurrency}), " +
                $"language {quote.Language}, fingerprint {quote.Fingerprint}, orderGuid {quote.OrderGuid} (reused: {quote.OrderGuidReused})");
        }

        return quote;
    }

    #endregion
}
