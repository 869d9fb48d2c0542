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
        #pragma warning disable format
        if (address == null)
            return null;

        var country = address.CountryId.HasValue
            ? await _countryService.GetCountryByIdAsync(address.CountryId.Value)
            : null;

        if (country == null
            || string.IsNullOrWhiteSpace(country.ThreeLetterIsoCode) ||
            string.IsNullOrWhiteSpace(address.Address1) ||
            string.IsNullOrWhiteSpace(address.City))
            return null;

        var province = address.StateProvinceId.HasValue
            ? await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value)
            : null;

        string? provinceCode = province?.Abbreviation?.Trim();

        if (string.IsNullOrEmpty(value: provinceCode) || provinceCode.Length > 3)
            provinceCode = null;

        return new NexiXPayAddress
        {
            Name = NullIfEmpty(value: Truncate(value: $"{address.FirstName}{" "}{address.LastName}".Trim(), maxLength: 50)),
            Street = Truncate(value: address.Address1, maxLength: 50)!,
            AdditionalInfo = NullIfEmpty(Truncate(address.Address2, 50)),
            City = Truncate(value: address.City, maxLength: 40)!,
            PostCode = NullIfEmpty(value: Truncate(value: address.ZipPostalCode, maxLength: 16)),
            Province = provinceCode,
            Country = country.ThreeLetterIsoCode.Trim().ToUpperInvariant()
        };
        #pragma warning restore format
    }

    private async Task<NexiXPayPendingPayment> LoadPendingPaymentAsync(string? value,
        int customerId, int storeId)
    {
        #pragma warning disable format
        if (string.IsNullOrWhiteSpace(value: value)) return new NexiXPayPendingPayment();

        try
        {
            var payment = JsonConvert.DeserializeObject<NexiXPayPendingPayment>(value) ?? new NexiXPayPendingPayment();

            payment.Attempts ??= new List<NexiXPayPendingAttempt>();
            payment.Attempts.RemoveAll(match: a => a == null || string.IsNullOrWhiteSpace(value: a.XPayOrderId));

            return payment;
        }
        catch (Exception ex)
        {
            await _logger.WarningAsync(message: $"{PluginLog.SystemName}: stato pendente non valido per cliente {customerId}, store {storeId}: {ex.Message}");
            return new NexiXPayPendingPayment();
        }
        #pragma warning restore format
    }

    private async Task ReconcileAuthorizedOrderAsync(Order order, NexiXPayOperation authorization,
        NexiXPayPaymentSettings settings)
    {
        #pragma warning disable format
        order = await _orderService.GetOrderByIdAsync(orderId: order.Id);
        if (!_orderProcessingService.CanMarkOrderAsAuthorized(order: order)) return;

        await AddPaymentDetailsToOrderAsync(order, authorization);
        await _orderProcessingService.MarkAsAuthorizedAsync(order: order);

        if (settings.TransactMode == TransactMode.Authorize)
        {
            await SaveOrderNoteAsync(order: order, note: $"NexiXPay HPP order {authorization?.OrderId} autorizzato, operazione {authorization?.OperationId} in stato pending");
        }
        else
        {
            await SaveOrderNoteAsync(order: order, note:
                $"NexiXPay HPP order {authorization?.OrderId} autorizzato, operazione {authorization?.OperationId} e accreditato");
        }
        #pragma warning restore format
    }

    private async Task<Order> PlaceOrderAsync(Customer customer, NexiXPayPendingAttempt attempt,
        Func<Task<Order>> action)
    {
        var store = await _storeService.GetStoreByIdAsync(attempt.StoreId) ??
                    await _storeContext.GetCurrentStoreAsync();

        var settings = await LoadSettingsAsync(storeId: store.Id);
        return await ActAsCustomerAsync(customer: customer, attempt: attempt, action: action);
    }

    private async Task<(NexiXPayHppResponse Response, string OrderId)> CreateHppAtomicAsync(NexiXPayCreateHppRequest request,
        Func<string> newOrderId, NexiXPayPaymentSettings settings, string logContext)
    {
        string orderId = null!;
        NexiXPayHppResponse response = null!;
        NexiXPayException? lastAlreadyUsed = null;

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

                await _logger.WarningAsync(message:
                    $"{PluginLog.SystemName}: orderId {orderId} già usato, nuovo tentativo {attempt + 1}/3 per {logContext}.");
            }
        }

        throw lastAlreadyUsed
              ?? new NexiXPayException(
                  message: $"{PluginLog.SystemName}: impossibile assegnare un orderId univoco a {logContext}.");
    }
}
