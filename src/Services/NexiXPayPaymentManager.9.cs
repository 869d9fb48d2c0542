using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services
{
    public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
    {
        public async Task<Order> ReconcileAttemptAsync(NexiXPayPendingAttempt attempt,
            Customer customer,
            IList<string> warnings,
            NexiXPayOrderStatusResponse status)
        {
            var order = await orderService.GetOrderByGuidAsync(attempt.OrderGuid);

            if (order is not null)
            {
                await EnsureAttemptOnOrderAsync(order, attempt);
                return order;
            }

            CheckPermission(customer);

            var attempts = await GetPendingAttemptsAsync(customer, attempt.OrderGuid);
            var auth = attempts.FirstOrDefault(a => a.Note == NexiXPayConstants.AuthorizedNote && a.State != NexiXPayConstants.CompletedState)
                ?? attempt;

            if (auth.State == NexiXPayConstants.CompletedState)
            {
                warnings.Add(await localizationService.GetResourceAsync(auth.Note?.StartsWith(NexiXPayConstants.StoreMismatchMarker, StringComparison.Ordinal) ?? false
                    ? Localization.StoreMismatch
                    : Localization.AttemptExpired));

                return null;
            }

            var capturedTotal = GetPositiveAmount(status.GetOperations());

            if (capturedTotal > 0)
            {
                await logger.WarningAsync($"NexiXPay: reconciliation found positive operations amount for {auth.XPayOrderId} in OrderGuid {auth.OrderGuid} with Customer {customer.Id} but local order creation stayed incomplete");
                warnings.Add(await localizationService.GetResourceAsync(Localization.AttemptExpired));

                return null;
            }

            Order createdOrder = null;

            try
            {
                createdOrder = await ConfirmGeneratedOnlyAttemptAsync(customer, auth, status, warnings);
            }
            catch (Exception ex)
            {
                await logger.ErrorAsync($"NexiXPay: confirming expired GENERATED-only attempt {auth.XPayOrderId} failed with Message {ex.Message}", ex);
                warnings.Add(string.Format(await localizationService.GetResourceAsync(Localization.AttemptConfirmationFailed), ex.InnerException?.Message ?? ex.Message));
            }

            if (createdOrder is not null)
                return createdOrder;

            order = await orderService.GetOrderByGuidAsync(attempt.OrderGuid);

            if (order is not null)
            {
                await logger.ErrorAsync($"NexiXPay: order {order.Id} was found during reconciliation, but the customer attempt is not linked and will be expired without further gateway writes - XPayOrderId {auth.XPayOrderId} with Warnings {string.Join("; ", warnings)}");
                warnings.Clear();

                try
                {
                    await ReconcileOrderAsync(order);
                    await LinkAttemptToOrderAsync(order, customer, auth);
                }
                catch (Exception ex)
                {
                    await logger.ErrorAsync($"NexiXPay: reconciling order {order.Id} after linked-order lookup failed with Message {ex.Message}", ex);
                }

                return order;
            }

            await AttemptExpiredAsync(customer, auth, status, warnings);
            return null;
        }
    }
}
