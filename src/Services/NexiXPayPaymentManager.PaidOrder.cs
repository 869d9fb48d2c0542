/*
 * Finishing steps once XPay reports a payment: applying an authorization to a nopCommerce order,
 * carrying a customer's pending attempts over to the created order, and rounding amounts to send.
 * The status path reloads the order, marks it paid when allowed, then synchronizes refunds. The
 * attempt move sets the order's current XPay id before merging history, and deletes the pending
 * records only afterwards.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services
{
    public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
    {
        private async Task ApplyOrderAuthorizationStatusAsync(NexiXPayOrderStatusResponse status, NexiXPayOperation authorization, Order order, NexiXPayPaymentSettings settings)
        {
            var operations = status.GetOperations();
            // The order is reloaded by id so the paid check and the update work on the stored
            // order, not the caller's copy.
            order = await _orderService.GetOrderByIdAsync(order.Id);
            if (_orderProcessingService.CanMarkOrderAsPaid(order))
            {
                await AddPaymentDetailsToOrderAsync(order, authorization);
                // A successful authorization operation from the status is preferred; the passed
                // authorization is used only when no such operation exists.
                var effectiveAuthorization = operations.FirstOrDefault(o =>
                    NexiXPayOperationResult.Is(o.OperationType, NexiXPayOperationType.Authorization) &&
                    NexiXPayOperationResult.IsSuccess(o.OperationResult)) ?? authorization;

                // An existing CaptureTransactionId is never overwritten, so a repeated call keeps
                // the first value.
                if (effectiveAuthorization is not null && string.IsNullOrWhiteSpace(order.CaptureTransactionId))
                {
                    order.CaptureTransactionId = effectiveAuthorization.OperationId;
                    order.CaptureTransactionResult = Truncate(string.Concat(effectiveAuthorization.OperationType, " / ", effectiveAuthorization.OperationResult), 400);
                    await _orderService.UpdateOrderAsync(order);
                }
                await _orderProcessingService.MarkOrderAsPaidAsync(order);
            }

            // Refund synchronization runs even when the order cannot be marked paid, for example
            // because it already is.
            await SyncRefundFromNexiAsync(order, status, authorization);
        }
        private async Task MoveAttemptsToOrderAsync(NexiXPayPendingAttempt attempt, Order order, Customer customer)
        {
            var currentId = await GetXPayOrderIdAsync(order);
            // Only an order without an XPay id adopts the attempt's id and token.
            if (string.IsNullOrWhiteSpace(currentId))
            {
                await _genericAttributeService.SaveAttributeAsync(order, NexiXPayDefaults.XPayOrderIdAttribute, attempt.XPayOrderId);
                await _genericAttributeService.SaveAttributeAsync(order, NexiXPayDefaults.SecurityTokenAttribute, attempt.SecurityToken ?? string.Empty);
                currentId = attempt.XPayOrderId;
            }

            var history = (await GetPendingAttemptsAsync(customer, attempt.OrderGuid))
                .Where(a => !string.IsNullOrWhiteSpace(a.XPayOrderId))
                .Select(a => (a.XPayOrderId, a.SecurityToken))
                .ToList();
            // Attempts already on the order, compared ordinally by XPay id, are not added again;
            // new ones are appended after the existing list.
            if (history.Any())
            {
                var current = (await GetPaymentAttemptsAsync(order)).ToList();
                foreach (var entry in history)
                    if (!current.Any(p => string.Equals(p.XPayOrderId, entry.XPayOrderId, StringComparison.Ordinal)))
                        current.Add(entry);
                await SavePaymentAttemptsAsync(order, current);
            }

            // Pending records for this OrderGuid are removed only after the merged list is saved,
            // so their ids are not lost in between.
            await RemovePendingAttemptsAsync(customer, a => a.OrderGuid == attempt.OrderGuid);
        }

        public async Task<decimal> GetAmountAsync(decimal amount, string currencyCode, bool roundAsCharged, Currency currency = null)
        {
            // Store rounding applies only when requested, a currency is given and the cart
            // rounding setting is on; the currency-code rounding in NexiXPayAmount is always
            // applied afterwards.
            if (roundAsCharged && currency != null && _shoppingCartSettings.RoundPricesDuringCalculation)
                amount = await _priceCalculationService.RoundPriceAsync(amount, currency);
            return NexiXPayAmount.RoundAmount(amount, currencyCode);
        }
    }
}
