/*
 * Turns the customer's current shopping cart into a nopCommerce order for a stored NexiXPay
 * payment attempt, then annotates that order. It checks the cart and the total and compares a
 * freshly computed checkout fingerprint with the one stored on the attempt. It then places the
 * order while an order ticket is held for the attempt's OrderGuid. After the order exists, each
 * follow-up step runs in a try block that only logs its errors, so a placed order is always
 * returned even if annotating it fails. Pre-placement failures add localized warnings and return
 * null.
 */
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

public partial class NexiXPayPaymentManager
{
    /// <summary>
    /// Loads the customer's shopping cart, places the nopCommerce order for the payment attempt,
    /// then saves notes on the NexiXPay payment state and on any difference from the reference total.
    /// The order ticket is issued for the duration of the order placement call.
    /// </summary>
    /// <param name="customer">Customer placing the order.</param>
    /// <param name="store">Store context for the order.</param>
    /// <param name="attempt">Stored NexiXPay payment attempt.</param>
    /// <param name="status">Payment status delivered by NexiXPay.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="warnings">Receives the warnings raised while placing the order.</param>
    /// <returns>Placed Order, or null when the order could not be placed.</returns>
    private async Task<Order> PlaceOrderWithNexiXPayAsync(Customer customer, Store store, NexiXPayPendingAttempt attempt, NexiXPayOrderStatusResponse status, NexiXPayPaymentSettings settings, IList<string> warnings)
    {
        // Only the cart for this store is read; an empty cart stops here before anything is saved
        // for the customer.
        var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!shoppingCart.Any())
        {
            warnings.Add(await _localizationService.GetResourceAsync(PluginLocalization.CartEmpty));
            return null;
        }

        // The payment method selection is saved for this store before the total is computed and
        // the order is placed.
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

        var totalResult = await _orderTotalCalculationService.GetShoppingCartTotalAsync(shoppingCart);
        // A null cart total means no usable total could be computed, so placement is refused; the
        // pattern binds the non-null value to orderTotal.
        if (totalResult.shoppingCartTotal is not { } orderTotal)
        {
            warnings.Add(await _localizationService.GetResourceAsync(PluginLocalization.RefreshAndRetry));
            return null;
        }

        // The fingerprint is rebuilt from the current cart, total and the attempt's currency. A
        // mismatch does not block placement; it only causes the divergence note further down.
        var fingerprint = await GetCheckoutFingerprintAsync(shoppingCart, customer, store.Id, orderTotal, attempt.Currency);
        var totalMatches = string.Equals(fingerprint, attempt.Fingerprint, StringComparison.Ordinal);

        var request = new ProcessPaymentRequest
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            PaymentMethodSystemName = PluginLog.SystemName,
            OrderGuid = attempt.OrderGuid,
        };

        // Suppress legacy ProcessPaymentAsync for the entire PlaceOrderAsync call, including
        // any events fired internally (e.g., OrderPlacedEvent).
        NexiXPayOrderTicket.Issue(attempt.OrderGuid);
        // The finally block cancels the ticket on success, on a failed result and on an exception
        // alike, so it never outlives the PlaceOrderAsync call.
        PlaceOrderResult placeResult;
        try
        {
            placeResult = await _orderProcessingService.PlaceOrderAsync(request);
        }
        catch (Exception exception)
        {
            // The inner exception's message is preferred because it usually carries the underlying
            // cause.
            warnings.Add(string.Format(
                await _localizationService.GetResourceAsync(PluginLocalization.ExceptionPlacement),
                exception.InnerException?.Message ?? exception.Message));
            return null;
        }
        finally
        {
            NexiXPayOrderTicket.Cancel(attempt.OrderGuid);
        }

        // The generic cart-changed warning comes first, followed by every error the order service
        // reported.
        if (!placeResult.Success || placeResult.PlacedOrder is null)
        {
            warnings.Add(await _localizationService.GetResourceAsync(PluginLocalization.CartChanged));
            foreach (var error in placeResult.Errors)
                warnings.Add(error);
            return null;
        }

        var order = placeResult.PlacedOrder;

        // This is isolated from the block below, so a failure here is logged and the remaining
        // post-placement steps still run.
        try
        {
            await SetOrderCreatedAfterPaymentIfNeededAsync(order);
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync($"{PluginLog.Prefix} Post-placement attribute saving failed: {order.Id} {attempt.XPayOrderId} - {exception.Message}", exception);
        }

        // All later steps share one try block. An exception stops the steps after it, but the
        // order is still returned.
        try
        {
            await _orderProcessingService.SetProcessPaymentRequestAsync();

            // Persist the client IP address captured with the payment attempt
            if (!string.IsNullOrWhiteSpace(attempt.CustomerIp)
                && !string.Equals(order.CustomerIp, attempt.CustomerIp, StringComparison.Ordinal))
            {
                // The IP is written only when the attempt captured one and it differs, which
                // avoids an unneeded order update.
                order.CustomerIp = attempt.CustomerIp;
                await _orderService.UpdateOrderAsync(order);
            }

            await MoveAttemptsToOrderAsync(attempt, order, customer);

            var resolvedState = ResolveState(status, out var statusOperation);
            // The gateway-reported operation amount is preferred. The attempt's stored minor-unit
            // amount is used only when no operation or amount is available.
            var gatewayAmount = statusOperation is not null && !string.IsNullOrWhiteSpace(statusOperation.OperationAmount)
                ? NexiXPayAmount.Format(statusOperation.OperationAmount, statusOperation.OperationCurrency)
                : NexiXPayAmount.Format(attempt.AmountMinor, attempt.Currency);

            await SaveOrderNoteAsync(
                order,
                $"NexiXPay {attempt.XPayOrderId} state={resolvedState.ToString().ToLowerInvariant()} amount={gatewayAmount} ({GetEnvironmentName(settings)}) completed={attempt.CreatedOnUtc:O}",
                false,
                false);

            // The note is added when the fingerprint differs or the totals differ by at least
            // 0.0005. For example, 10.00 against 10.0004 adds no note, but 10.00 against 10.01
            // does.
            if (!totalMatches || Math.Abs(order.OrderTotal - attempt.OrderTotal) >= 0.0005m)
            {
                await SaveOrderNoteAsync(
                    order,
                    $"NexiXPay {attempt.XPayOrderId} gateway={NexiXPayAmount.Format(attempt.AmountMinor, attempt.Currency)} reference={FormatAmount(attempt.OrderTotal)} placed={FormatAmount(order.OrderTotal)}",
                    true,
                    false);
            }

            if (_showDebugInfo)
                await LogDebugAsync($"{PluginLog.Prefix} PlaceOrder complete: order {order.Id} ({order.CustomOrderNumber}) guid {attempt.OrderGuid} xpay {attempt.XPayOrderId} total {order.OrderTotal} reference {attempt.OrderTotal} divergent {!totalMatches} customer {customer.Id} store {store.Id}");
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync($"{PluginLog.Prefix} Post-placement processing failed: {order.Id} {attempt.XPayOrderId} - {exception.Message}", exception);
        }

        // A non-null result means the order was placed, even if some annotations were not saved.
        return order;
    }
}
