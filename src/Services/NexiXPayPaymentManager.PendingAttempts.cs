/*
 * Manages XPay payments started from a cart before any nopCommerce order exists. A hosted payment
 * page is requested for a cart quote and recorded as a pending attempt. Attempts are kept per
 * customer and store as a JSON record in a generic attribute, and can be looked up by XPay id or
 * order GUID and have their state changed. Once XPay reports the payment settled, an order is
 * created from the attempt under a per-GUID lock and a named lock, so concurrent callbacks end
 * with the same order. A failed placement is passed to the failure handling.
 */
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using Newtonsoft.Json;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services
{
    public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
    {
        #region Methods

        /// <summary>
        /// A null quote throws. The customer's selected payment method for the store is saved as
        /// this plugin before any request is sent.
        /// </summary>
        public virtual async Task<(NexiXPayHppResponse hpp, NexiXPayPendingAttempt pending)> CreateHostedPaymentFromCartAsync(
            NexiXPayCartQuote quote,
            IList<ShoppingCartItem> cart,
            Customer customer,
            Store store,
            string resultUrl,
            string cancelUrl)
        {
            if (quote == null)
                throw new ArgumentNullException(nameof(quote));

            var settings = await LoadSettingsAsync(store.Id);
            await _genericAttributeService.SaveAttributeAsync(
                customer,
                NopCustomerDefaults.SelectedPaymentMethodAttribute,
                PluginLog.SystemName,
                store.Id);

            NexiXPayCustomerInfo? customerInfo = null;
            // Customer details are sent only when the setting is on; a shipping address is
            // included only when the cart needs shipping, otherwise it is null.
            if (settings.SendCustomerInfo)
            {
                var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
                var shippingAddress = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart)
                    ? await _customerService.GetCustomerShippingAddressAsync(customer)
                    : null;
                customerInfo = await GetCustomerInfoAsync(billingAddress, shippingAddress, customer);
            }

            // This is a short reference used in the description: the first 8 hex digits of the
            // dashless GUID, upper-cased, e.g. a1b2c3d4-... gives A1B2C3D4.
            var orderCorrelation = quote.OrderGuid.ToString("N")[..8].ToUpperInvariant();

            // The minor-unit amount goes to both the order and the session. CustomField carries
            // the full OrderGuid, which CreateOrderFromPendingAttemptAsync compares against the
            // status. PaymentService is trimmed and upper-cased, and a blank value is sent as
            // null.
            var request = new NexiXPayCreateHppRequest
            {
                Order = new NexiXPayOrder
                {
                    OrderId = BuildXPayOrderIdAfterPayment(customer),
                    Amount = quote.AmountMinor,
                    Currency = quote.CurrencyCode,
                    CustomerId = Truncate(customer.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), NexiXPayDefaults.CustomerIdMaxLength),
                    Description = GetOrderDescription(settings, orderCorrelation),
                    CustomField = quote.OrderGuid.ToString(),
                    CustomerInfo = customerInfo
                },
                PaymentSession = new NexiXPayPaymentSession
                {
                    ActionType = NexiXPayActionType.Pay,
                    Amount = quote.AmountMinor,
                    Language = quote.Language,
                    CaptureType = GetCaptureType(settings),
                    Exemptions = settings.RequestChallenge ? NexiXPayExemptions.ChallengeRequested : NexiXPayExemptions.NoPreference,
                    PaymentService = string.IsNullOrWhiteSpace(settings.PaymentService) ? null : settings.PaymentService.Trim().ToUpperInvariant(),
                    ResultUrl = resultUrl,
                    CancelUrl = cancelUrl,
                    NotificationUrl = GetNotificationUrl(settings)
                }
            };

            if (_showDebugInfo)
            {
                await LogDebugAsync(
                    $"Creating XPay hosted payment. Customer.Id={customer.Id}, OrderGuid={quote.OrderGuid}, " +
                    $"xpayOrderId={request.Order.OrderId}, amount={NexiXPayAmount.Format(quote.AmountMinor, quote.CurrencyCode)}, " +
                    $"captureType={request.PaymentSession.CaptureType}, language={quote.Language}, paymentService={request.PaymentSession.PaymentService ?? "(none)"}, " +
                    $"customerInfo={(request.Order.CustomerInfo != null ? "yes" : "no")}");
            }

            // CreateHppAtomicAsync receives a factory for new XPay order ids. The attempt stores
            // the id it returns, which the pending lookups match on, and that need not be the id
            // first placed in the request.
            var (response, xpayOrderId) = await CreateHppAtomicAsync(
                request,
                () => BuildXPayOrderIdAfterPayment(customer),
                settings,
                $"Customer.Id={customer.Id}, OrderGuid={quote.OrderGuid}");

            // Besides the ids, the attempt keeps the quote's fingerprint, totals and rate; its
            // LanguageId and CurrencyId are what ActAsCustomerAsync applies when acting as the
            // customer.
            var attempt = new NexiXPayPendingAttempt
            {
                XPayOrderId = xpayOrderId,
                SecurityToken = response.SecurityToken,
                OrderGuid = quote.OrderGuid,
                StoreId = store.Id,
                CustomerId = customer.Id,
                CreatedOnUtc = DateTime.UtcNow,
                Fingerprint = quote.Fingerprint,
                OrderTotal = quote.OrderTotal,
                AmountMinor = quote.AmountMinor,
                Currency = quote.CurrencyCode,
                Rate = quote.Rate,
                LanguageId = quote.LanguageId,
                CurrencyId = quote.CurrencyId,
                CustomerIp = _webHelper.GetCurrentIpAddress(),
                State = NexiXPayDefaults.AttemptStates.Pending
            };

            await StorePendingAttemptAsync(customer, store.Id, attempt);

            return (response, attempt);
        }

        /// <summary>
        /// A null customer gets a new empty record instead of null; otherwise the store-scoped
        /// attribute value goes through LoadPendingPaymentAsync.
        /// </summary>
        public virtual async Task<NexiXPayPendingPayment> GetPendingPaymentAsync(Customer customer, int storeId)
        {
            if (customer is null)
                return new NexiXPayPendingPayment();

            var json = await _genericAttributeService.GetAttributeAsync<string>(
                customer,
                NexiXPayDefaults.PendingPaymentAttribute,
                storeId);
            return await LoadPendingPaymentAsync(json, customer.Id, storeId);
        }

        public virtual async Task SavePendingPaymentAsync(Customer customer, int storeId, NexiXPayPendingPayment? record)
        {
            if (customer is null)
                return;

            // A null record, or one with no attempts, is saved as a null value rather than as an
            // empty JSON record.
            var json = record?.Attempts != null && record.Attempts.Any()
                ? JsonConvert.SerializeObject(record)
                : null;

            await _genericAttributeService.SaveAttributeAsync(customer, NexiXPayDefaults.PendingPaymentAttribute, json, storeId);
        }

        /// <summary>
        /// The id is trimmed and matched ordinally, so case matters; records of every store are
        /// searched and the first match wins.
        /// </summary>
        public virtual async Task<NexiXPayPendingAttempt?> FindPendingAttemptAsync(Customer customer, string xpayOrderId)
        {
            if (customer is null || string.IsNullOrWhiteSpace(xpayOrderId))
                return null;

            xpayOrderId = xpayOrderId.Trim();

            foreach (var (_, record) in await GetPendingPaymentsForCustomerAsync(customer))
            {
                var attempt = record.Attempts.FirstOrDefault(a => string.Equals(a.XPayOrderId, xpayOrderId, StringComparison.Ordinal));
                if (attempt != null)
                    return attempt;
            }

            return null;
        }

        public virtual async Task<IList<NexiXPayPendingAttempt>> GetPendingAttemptsAsync(Customer customer, Guid orderGuid)
        {
            // An empty GUID returns an empty list; otherwise matching attempts from all stores are
            // returned newest first.
            if (customer is null || orderGuid == Guid.Empty)
                return new List<NexiXPayPendingAttempt>();

            return (await GetPendingPaymentsForCustomerAsync(customer))
                .SelectMany(r => r.payment.Attempts)
                .Where(a => a.OrderGuid == orderGuid)
                .OrderByDescending(a => a.CreatedOnUtc)
                .ToList();
        }

        public virtual async Task MarkPendingAttemptAsync(Customer customer, string xpayOrderId, string state, string? note = null, int orderId = 0)
        {
            if (customer is null || string.IsNullOrWhiteSpace(xpayOrderId))
                return;

            xpayOrderId = xpayOrderId.Trim();

            // State is always overwritten. A null note keeps the old note while an empty string
            // clears it, and orderId is set only when positive.
            await UpdatePendingAttemptsAsync(customer, a => string.Equals(a.XPayOrderId, xpayOrderId, StringComparison.Ordinal), a =>
            {
                a.State = state;
                if (note != null)
                    a.Note = note;
                if (orderId > 0)
                    a.OrderId = orderId;
            });
        }

        public virtual async Task<(Order? order, IList<string> warnings)> CreateOrderFromPendingAttemptAsync(
            Customer customer,
            NexiXPayPendingAttempt attempt,
            NexiXPayOrderStatusResponse status)
        {
            var warnings = new List<string>();

            if (customer is null || attempt == null || attempt.OrderGuid == Guid.Empty)
            {
                warnings.Add(await _localizationService.GetResourceAsync(PluginLocalization.CreateOrderFailed));
                return (null, warnings);
            }

            // Only the Paid and Authorized states may create an order; any other state returns a
            // not-settled warning.
            var state = ResolveState(status, out _);
            if (state != NexiXPayPaymentState.Paid && state != NexiXPayPaymentState.Authorized)
            {
                warnings.Add(await _localizationService.GetResourceAsync(PluginLocalization.CreateOrderNotSettled));
                return (null, warnings);
            }

            var statusOrderId = status.Order?.OrderId?.Trim();
            var statusCustomField = status.Order?.CustomField;
            // Rejects a status whose order id differs from the attempt's, or whose custom field
            // parses to a GUID other than the attempt's; a blank value, or a custom field that is
            // not a GUID, does not block.
            if ((!string.IsNullOrWhiteSpace(statusOrderId) &&
                 !string.Equals(statusOrderId, attempt.XPayOrderId, StringComparison.Ordinal)) ||
                (!string.IsNullOrWhiteSpace(statusCustomField) &&
                 Guid.TryParse(statusCustomField, out var customFieldGuid) &&
                 customFieldGuid != attempt.OrderGuid))
            {
                await _logger.ErrorAsync(
                    $"XPay: Status order mismatch. xpayOrderId={statusOrderId}, customField={statusCustomField}, expectedXPayOrderId={attempt.XPayOrderId}, expectedGuid={attempt.OrderGuid}.");
                warnings.Add(await _localizationService.GetResourceAsync(PluginLocalization.CreateOrderFailed));
                return (null, warnings);
            }

            // Serialize order creation per OrderGuid so concurrent callbacks
            // for the same attempt cannot double-create.
            using (await NexiXPayOrderLock.LockAsync(attempt.OrderGuid))
            {
                // This check runs inside the lock, so a second caller for the same GUID reuses the
                // order the first one created and only ensures the attempt is recorded on it.
                var existingOrder = await _orderService.GetOrderByGuidAsync(attempt.OrderGuid);
                if (existingOrder != null)
                {
                    await EnsureAttemptOnOrderAsync(existingOrder, attempt);
                    return (existingOrder, warnings);
                }

                Order? placed = null;

                // This second lock is keyed by the OrderGuid through CreateOrderLockKey. When it
                // is acquired, placed is whatever the worker produced, which is null after a
                // failed placement.
                if (await _locker.PerformActionWithLockAsync(
                        string.Format(NexiXPayDefaults.CreateOrderLockKey, attempt.OrderGuid),
                        TimeSpan.FromSeconds(NexiXPayDefaults.CreateOrderLockSeconds),
                        async () => { placed = await CreateOrderWorkerAsync(customer, attempt, status, warnings); }))
                {
                    return (placed, warnings);
                }

                // Another request holds the lock: wait briefly for it to finish and
                // pick up the order it created.
                for (var i = 0; i < NexiXPayDefaults.CreateOrderWaitRetries; i++)
                {
                    // The total wait is CreateOrderWaitRetries times CreateOrderWaitDelayMs; e.g.
                    // 10 retries of 500 ms poll for about 5 s.
                    await Task.Delay(NexiXPayDefaults.CreateOrderWaitDelayMs);
                    existingOrder = await _orderService.GetOrderByGuidAsync(attempt.OrderGuid);
                    if (existingOrder != null)
                    {
                        await EnsureAttemptOnOrderAsync(existingOrder, attempt);
                        return (existingOrder, warnings);
                    }
                }
            }

            // Reached only when the named lock could not be taken and no order appeared. The
            // logged seconds use integer division, so e.g. 3 retries of 500 ms are reported as 1s.
            warnings.Add(await _localizationService.GetResourceAsync(PluginLocalization.CreateOrderFailed));
            await _logger.WarningAsync(
                $"XPay: Could not acquire order-creation lock for attempt {attempt.XPayOrderId}, Guid={attempt.OrderGuid}, and no order appeared within {NexiXPayDefaults.CreateOrderWaitRetries * NexiXPayDefaults.CreateOrderWaitDelayMs / 1000}s.");
            return (null, warnings);
        }

        /// <summary>
        /// Places the order of a settled pending attempt as its customer, in the attempt's store;
        /// when no order is placed, the attempt goes through the placement-failure handling.
        /// </summary>
        private async Task<Order?> CreateOrderWorkerAsync(Customer customer, NexiXPayPendingAttempt attempt,
            NexiXPayOrderStatusResponse status, IList<string> warnings)
        {
            // Falls back to the current store when the attempt's store does not resolve; settings
            // are then loaded for whichever store is used.
            var store = await _storeService.GetStoreByIdAsync(attempt.StoreId) ?? await _storeContext.GetCurrentStoreAsync();
            var settings = await LoadSettingsAsync(store.Id);

            var order = await PlaceOrderAsync(customer, attempt,
                () => PlaceOrderWithNexiXPayAsync(customer, store, attempt, status, settings, warnings));

            // Failure handling runs here, still inside the lock, and adds its messages to the same
            // warnings list the caller returns.
            if (order == null)
                await HandleOrderPlacementFailureAsync(attempt, status, customer, warnings);

            return order;
        }

        #endregion
    }
}
