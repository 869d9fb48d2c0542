/*
 * Helpers used by the payment manager's flows. CreateAddressAsync maps a store address to the
 * gateway's format within field length limits. LoadPendingPaymentAsync reads the stored JSON for
 * pending attempts without failing on bad data. ReconcileAuthorizedOrderAsync marks an order
 * authorized with a note. CreateHppAtomicAsync creates a hosted payment page and generates a new
 * order id whenever the gateway reports one as already used.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Infrastructure;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
{
    private async Task<NexiXPayAddress?> CreateAddressAsync(Address? address)
    {
        if (address == null)
            return null;

        var country = address.CountryId.HasValue
            ? await _countryService.GetCountryByIdAsync(address.CountryId.Value)
            : null;

        // Without a country that has a three-letter code, a first street line and a city, no
        // address is sent at all.
        if (country == null
            || string.IsNullOrWhiteSpace(country.ThreeLetterIsoCode) ||
            string.IsNullOrWhiteSpace(address.Address1) ||
            string.IsNullOrWhiteSpace(address.City))
            return null;

        var province = address.StateProvinceId.HasValue
            ? await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value)
            : null;

        string? provinceCode = province?.Abbreviation?.Trim();

        // A province abbreviation is sent only when it has one to three characters after trimming.
        if (string.IsNullOrEmpty(provinceCode) || provinceCode.Length > 3)
            provinceCode = null;

        // Each field is cut to its length limit: name, street and extra line to 50, city to 40 and
        // postcode to 16. Empty optional fields become null.
        return new NexiXPayAddress
        {
            Name = NullIfEmpty(Truncate($"{address.FirstName} {address.LastName}".Trim(), 50)),
            Street = Truncate(address.Address1, 50),
            AdditionalInfo = NullIfEmpty(Truncate(address.Address2, 50)),
            City = Truncate(address.City, 40),
            PostCode = NullIfEmpty(Truncate(address.ZipPostalCode, 16)),
            Province = provinceCode,
            Country = country.ThreeLetterIsoCode.Trim().ToUpperInvariant()
        };
    }

    private async Task<NexiXPayPendingPayment> LoadPendingPaymentAsync(string? value,
        int customerId, int storeId)
    {
        // Missing or blank stored data gives an empty pending payment.
        if (string.IsNullOrWhiteSpace(value)) return new NexiXPayPendingPayment();

        try
        {
            var payment = JsonConvert.DeserializeObject<NexiXPayPendingPayment>(value) ?? new NexiXPayPendingPayment();

            // A null attempts list becomes empty, and entries with no XPay order id are dropped so
            // callers can rely on every id being set.
            payment.Attempts ??= new List<NexiXPayPendingAttempt>();
            payment.Attempts.RemoveAll(a => a == null || string.IsNullOrWhiteSpace(a.XPayOrderId));

            return payment;
        }
        catch (Exception ex)
        {
            // Data that cannot be parsed is logged with the customer and store and replaced by an
            // empty pending payment instead of failing the flow.
            await _logger.WarningAsync($"{PluginLog.SystemName}: stato pendente non valido per cliente {customerId}, store {storeId}: {ex.Message}");
            return new NexiXPayPendingPayment();
        }
    }

    private async Task ReconcileAuthorizedOrderAsync(Order order, NexiXPayOperation authorization,
        NexiXPayPaymentSettings settings)
    {
        // The order is reread and left unchanged when its current state does not allow marking it
        // authorized.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        if (!_orderProcessingService.CanMarkOrderAsAuthorized(order)) return;

        await AddPaymentDetailsToOrderAsync(order, authorization);
        await _orderProcessingService.MarkAsAuthorizedAsync(order);

        // The note text depends on the transact mode: authorize-only or authorized with payment.
        if (settings.TransactMode == TransactMode.Authorize)
        {
            await SaveOrderNoteAsync(order, $"NexiXPay HPP order {authorization?.OrderId} autorizzato, operazione {authorization?.OperationId} in stato pending");
        }
        else
        {
            await SaveOrderNoteAsync(order,
                $"NexiXPay HPP order {authorization?.OrderId} autorizzato, operazione {authorization?.OperationId} e accreditato");
        }
    }

    private async Task<Order> PlaceOrderAsync(Customer customer, NexiXPayPendingAttempt attempt,
        Func<Task<Order>> action)
    {
        return await ActAsCustomerAsync(attempt, customer, action);
    }

    private async Task<(NexiXPayHppResponse Response, string OrderId)> CreateHppAtomicAsync(NexiXPayCreateHppRequest request,
        Func<string> newOrderId, NexiXPayPaymentSettings settings, string logContext)
    {
        string orderId = null!;
        NexiXPayHppResponse response = null!;
        NexiXPayException? lastAlreadyUsed = null;

        // Each try gets a fresh id from newOrderId and writes it into the request before sending
        // it.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            orderId = newOrderId();
            request.Order.OrderId = orderId;

            try
            {
                response = await _apiClient.CreateHostedPaymentAsync(request, GetApiKey(settings), GetBaseUrl(settings));
                return (response, orderId);
            }
            catch (NexiXPayException ex) when (ex.IsOrderIdAlreadyUsed && attempt < 3)
            {
                lastAlreadyUsed = ex;

                await _logger.WarningAsync(
                    $"{PluginLog.SystemName}: orderId {orderId} già usato, nuovo tentativo {attempt + 1}/3 per {logContext}.");
            }
        }

        throw lastAlreadyUsed
              ?? new NexiXPayException(
                  $"{PluginLog.SystemName}: impossibile assegnare un orderId univoco a {logContext}.");
    }
}
