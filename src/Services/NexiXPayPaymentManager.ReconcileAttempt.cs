/*
 * Recovers a hosted-payment attempt whose local order may not exist yet and returns that order, or
 * null with messages added to warnings. An existing order found by the attempt's OrderGuid only
 * gets the attempt linked. Otherwise the customer's stored attempts are reread and one is chosen.
 * The code then refuses completed attempts and attempts whose gateway status already shows
 * captured money. Otherwise it tries to create the order, checks once more for an order under the
 * same GUID, and hands anything unresolved to the placement-failure path.
 */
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
            var order = await _orderService.GetOrderByGuidAsync(attempt.OrderGuid);

            if (order is not null)
            {
                await EnsureAttemptOnOrderAsync(order, attempt);
                return order;
            }

            // Drops the customer's short-term attribute cache so the attempts below come from
            // storage and not from a stale copy.
            ClearGenericAttributeCache(customer);

            var attempts = await GetPendingAttemptsAsync(customer, attempt.OrderGuid);
            // An attempt marked with the authorized note that is not completed takes priority over
            // the attempt passed in. If there is none, the passed attempt is used.
            var auth = attempts.FirstOrDefault(a => a.Note == NexiXPayDefaults.AttemptStates.AuthorizedNote && a.State != NexiXPayDefaults.AttemptStates.Completed)
                ?? attempt;

            if (auth.State == NexiXPayDefaults.AttemptStates.Completed)
            {
                warnings.Add(await _localizationService.GetResourceAsync(auth.Note?.StartsWith(NexiXPayDefaults.AttemptStates.StoreMismatchMarker, StringComparison.Ordinal) ?? false
                    ? PluginLocalization.StoreMismatch
                    : PluginLocalization.AttemptExpired));

                return null;
            }

            var capturedTotal = GetCapturedAmount(status, status.GetOperations());

            // Money already captured at the gateway means an order is not created here. Only a
            // warning is logged and the attempt is reported as expired.
            if (capturedTotal > 0)
            {
                await _logger.WarningAsync($"NexiXPay: reconciliation found positive operations amount for {auth.XPayOrderId} in OrderGuid {auth.OrderGuid} with Customer {customer.Id} but local order creation stayed incomplete");
                warnings.Add(await _localizationService.GetResourceAsync(PluginLocalization.AttemptExpired));

                return null;
            }

            Order createdOrder = null;

            try
            {
                // Exceptions from order creation are turned into a warning so that the GUID
                // recheck below still runs. The inner exception's message is shown when there is
                // one.
                createdOrder = await CreateOrderWorkerAsync(customer, auth, status, warnings);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"NexiXPay: confirming expired GENERATED-only attempt {auth.XPayOrderId} failed with Message {ex.Message}", ex);
                warnings.Add(string.Format(await _localizationService.GetResourceAsync(PluginLocalization.AttemptConfirmationFailed), ex.InnerException?.Message ?? ex.Message));
            }

            if (createdOrder is not null)
                return createdOrder;

            // The order may have been stored before the creation path failed, so it is looked up
            // again by the original GUID.
            order = await _orderService.GetOrderByGuidAsync(attempt.OrderGuid);

            if (order is not null)
            {
                await _logger.ErrorAsync($"NexiXPay: order {order.Id} was found during reconciliation, but the customer attempt is not linked and will be expired without further gateway writes - XPayOrderId {auth.XPayOrderId} with Warnings {string.Join("; ", warnings)}");
                // The order exists, so the earlier warnings have been logged and are not passed to
                // the caller along with the order.
                warnings.Clear();

                try
                {
                    await SetOrderCreatedAfterPaymentIfNeededAsync(order);
                    await MoveAttemptsToOrderAsync(auth, order, customer);
                }
                catch (Exception ex)
                {
                    await _logger.ErrorAsync($"NexiXPay: reconciling order {order.Id} after linked-order lookup failed with Message {ex.Message}", ex);
                }

                return order;
            }

            await HandleOrderPlacementFailureAsync(auth, status, customer, warnings);
            return null;
        }
    }
}
