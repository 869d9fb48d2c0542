using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

/// <summary>
/// Implements <see cref="INexiXPayPaymentManager"/>.
/// </summary>
public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
{
    #region Order customer handling

    /// <summary>
    /// Executes an action as the given customer, applying the attempt's language and currency
    /// when they are published and differ from the customer's, and restores the previously
    /// current customer afterwards.
    /// </summary>
    /// <param name="attempt">Pending attempt providing the language/currency to apply.</param>
    /// <param name="customer">Customer to act as.</param>
    /// <param name="action">Asynchronous action to execute.</param>
    /// <returns>The order produced by the action.</returns>
    public async Task<Order> ActAsCustomerAsync(NexiXPayPendingAttempt attempt, Customer customer, Func<Task<Order>> action)
    {
        var previousCustomer = await _workContext.GetCurrentCustomerAsync();
        var changeCustomer = previousCustomer == null || previousCustomer.Id != customer.Id;

        try
        {
            if (changeCustomer)
                await _workContext.SetCurrentCustomerAsync(customer);

            var currentCustomer = await _workContext.GetCurrentCustomerAsync();

            if (currentCustomer != null && currentCustomer.Id == customer.Id)
            {
                if ((attempt.LanguageId > 0)
                    && (await _languageService.GetLanguageByIdAsync(attempt.LanguageId) is { Published: true } newLanguage)
                    && (currentCustomer.LanguageId != newLanguage.Id))
                {
                    await _workContext.SetWorkingLanguageAsync(newLanguage);
                }

                if ((attempt.CurrencyId > 0)
                    && (await _currencyService.GetCurrencyByIdAsync(attempt.CurrencyId) is { Published: true } newCurrency)
                    && (currentCustomer.CurrencyId != newCurrency.Id))
                {
                    await _workContext.SetWorkingCurrencyAsync(newCurrency);
                }
            }

            return await action();
        }
        finally
        {
            if (changeCustomer && previousCustomer is not null)
                await _workContext.SetCurrentCustomerAsync(previousCustomer);
        }
    }

    #endregion

    #region Order attributes

    /// <summary>
    /// Marks the order as created after payment unless it is already marked.
    /// </summary>
    /// <param name="order">NOP order.</param>
    public async Task SetOrderCreatedAfterPaymentIfNeededAsync(Order order)
    {
        if (order != null && !await _genericAttributeService.GetAttributeAsync<bool>(order, NexiXPayDefaults.CreatedAfterPaymentAttribute))
            await _genericAttributeService.SaveAttributeAsync(order, NexiXPayDefaults.CreatedAfterPaymentAttribute, true);
    }

    /// <summary>
    /// Saves the given transaction identifier on the order and preserves the previous one.
    /// </summary>
    /// <param name="order">NOP order.</param>
    /// <param name="xpayOrderId">New NexiXPay transaction identifier.</param>
    /// <param name="securityToken">Security token returned from the hosted page.</param>
    public async Task SaveXPayOrderIdAsync(Order order, string xpayOrderId, string securityToken)
    {
        if (order == null)
            return;

        // previous attempts
        var currentId = await GetXPayOrderIdAsync(order);

        if (!string.IsNullOrWhiteSpace(currentId) && !string.Equals(currentId, xpayOrderId, StringComparison.Ordinal))
        {
            var attempts = (await GetPaymentAttemptsAsync(order)).Where(a => !string.IsNullOrWhiteSpace(a.XPayOrderId)).ToList();
            attempts.Insert(0, (currentId, await GetSecurityTokenAsync(order)));
            await SavePaymentAttemptsAsync(order, attempts);
        }

        await _genericAttributeService.SaveAttributeAsync(order, NexiXPayDefaults.XPayOrderIdAttribute, xpayOrderId);
        await _genericAttributeService.SaveAttributeAsync(order, NexiXPayDefaults.SecurityTokenAttribute, securityToken ?? string.Empty);
    }

    /// <summary>
    /// Serializes and persists the rolling list of identifiers already replaced, capped at
    /// the configured maximum.
    /// </summary>
    /// <param name="order">NOP order.</param>
    /// <param name="attempts">Identifiers to store.</param>
    private async Task SavePreviousAttemptsAsync(Order order, IEnumerable<(string OrderId, string SecurityToken)> attempts)
    {
        var data = string.Join(NexiXPayDefaults.PaymentAttemptsSeparator, attempts
            .Where(a => !string.IsNullOrWhiteSpace(a.OrderId))
            .Take(NexiXPayDefaults.PreviousAttemptsMax)
            .Select(a => $"{a.OrderId}{NexiXPayDefaults.PaymentAttemptsItemSeparator}{a.SecurityToken}"));

        await _genericAttributeService.SaveAttributeAsync(order, NexiXPayDefaults.PreviousAttemptsAttribute, data);
    }

    /// <summary>
    /// Adds the payment operation details to the NOP order as a custom value.
    /// </summary>
    /// <param name="order">NOP order.</param>
    /// <param name="authorization">Payment operation details.</param>
    public async Task AddPaymentDetailsToOrderAsync(Order order, NexiXPayOperation authorization)
    {
        var paymentDetails = $"{authorization?.PaymentCircuit}{NexiXPayDefaults.PaymentDetailFieldSeparator}{authorization?.PaymentInstrumentInfo}".Trim();
        if (string.IsNullOrWhiteSpace(paymentDetails))
            return;

        var customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml, false);

        var customname = await _localizationService.GetResourceAsync(NexiXPayDefaults.PaymentDetailsCustomResource);
        if (string.IsNullOrWhiteSpace(customname))
            customname = NexiXPayDefaults.PaymentDetailFieldName;

        if (customValues.Any(a => a.Key == customname))
            return;

        customValues[customname] = paymentDetails;

        order = await _orderService.GetOrderByIdAsync(order.Id);
        order.CustomValuesXml = customValues.SerializeToXml();
        await _orderService.UpdateOrderAsync(order);
    }

    #endregion
}
