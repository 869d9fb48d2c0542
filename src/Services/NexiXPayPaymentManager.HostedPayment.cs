/*
 * Starts a NexiXPay hosted payment page for an existing order and builds the checkout fingerprint
 * that BuildCartQuoteAsync compares against pending attempts. CreateHostedPaymentAsync converts
 * the order total into minor units of the charged currency and fills the order and payment session
 * from the store settings. It creates the page through CreateHppAtomicAsync, then saves the
 * returned gateway order id and security token on the order and adds a note.
 * GetCheckoutFingerprintAsync passes the cart lines, checkout attributes, shipping or pickup
 * choice, address ids, coupons, reward-point use, total and currency to
 * NexiXPayCartFingerprint.Compute.
 */
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services
{
    public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
    {
        public async Task<(NexiXPayHppResponse hpp, string xpayOrderId)> CreateHostedPaymentAsync(
            Order order, Customer customer, Nop.Core.Domain.Stores.Store store, string resultUrl, string cancelUrl)
        {
            // Only the order is checked; the customer is used only when customer info is sent.
            if (order == null) throw new ArgumentNullException(nameof(order));

            var settings = await LoadSettingsAsync(order.StoreId);

            // The charged currency is the order's or the primary one, depending on
            // SupportMultiCurrency.
            var (amountMajor, currency) = await GetCurrencyAmountFromOrderAsync(
                order.OrderTotal, order, settings.SupportMultiCurrency);
            // The upper-cased code is used for the minor-unit amount and for the request currency.
            var currencyCode = currency.CurrencyCode.ToUpperInvariant();
            var amountMinor = NexiXPayAmount.ToMinorUnits(amountMajor, currencyCode);
            // The page language follows the language the customer used when ordering, not the
            // current request.
            var xpayLanguage = await ResolvePaymentLanguageAsync(order.CustomerLanguageId);

            // CustomField carries the order guid that CheckOrderAsync compares against the order.
            // CustomerId is cut to the gateway's maximum length, and customer info is sent only
            // when enabled in settings.
            var request = new NexiXPayCreateHppRequest
            {
                Order = new NexiXPayOrder
                {
                    OrderId = BuildXPayOrderId(order),
                    Amount = amountMinor,
                    Currency = currencyCode,
                    CustomerId = Truncate(order.CustomerId.ToString(CultureInfo.InvariantCulture), NexiXPayDefaults.CustomerIdMaxLength),
                    Description = GetOrderDescription(settings, order.CustomOrderNumber),
                    CustomField = order.OrderGuid.ToString(),
                    CustomerInfo = settings.SendCustomerInfo
                        ? await PrepareCustomerInfoAsync(order, customer)
                        : null
                },
                PaymentSession = new NexiXPayPaymentSession
                {
                    ActionType = NexiXPayActionType.Pay,
                    Amount = amountMinor,
                    Language = xpayLanguage,
                    CaptureType = GetCaptureType(settings),
                    Exemptions = settings.RequestChallenge
                        ? NexiXPayExemptions.ChallengeRequested
                        : NexiXPayExemptions.NoPreference,
                    PaymentService = string.IsNullOrWhiteSpace(settings.PaymentService)
                        ? null
                        : settings.PaymentService.Trim().ToUpperInvariant(),
                    ResultUrl = resultUrl,
                    CancelUrl = cancelUrl,
                    NotificationUrl = GetNotificationUrl(settings)
                }
            };

            if (_showDebugInfo)
                await LogDebugAsync($"[NexiXPay] PayByLink create: nopOrderId={order.Id}, xpayOrderId={request.Order.OrderId}, " +
                    $"{NexiXPayAmount.Format(amountMinor, currencyCode)}, capture={request.PaymentSession.CaptureType}, " +
                    $"language={xpayLanguage}, paymentService={request.PaymentSession.PaymentService ?? "(API key default)"}, customerInfo={(request.Order.CustomerInfo != null ? "sent" : "omitted")}");

            // The delegate lets CreateHppAtomicAsync generate another gateway order id; the id it
            // returns, not the request's, is the one saved and returned.
            var (hppResponse, xpayOrderId) = await CreateHppAtomicAsync(request,
                () => BuildXPayOrderId(order), settings, $"order {order.Id}");

            // This reads the id stored for the order before the new one is saved; when it is set
            // and differs, the note records it as well.
            var xpayOrderIdFromApi = await GetXPayOrderIdAsync(order);

            // The security token is saved together with the id, for matching later gateway replies
            // to this order.
            await SaveXPayOrderIdAsync(order, xpayOrderId, hppResponse.SecurityToken);

            var note = new StringBuilder();
            note.Append($"Nexi Pay by Link (PayByLink) initialized. xpayOrderId={xpayOrderId}, amount={NexiXPayAmount.Format(amountMinor, currencyCode)}, capture={request.PaymentSession.CaptureType}, language={xpayLanguage}");
            if (!string.IsNullOrWhiteSpace(xpayOrderIdFromApi) &&
                !string.Equals(xpayOrderIdFromApi, xpayOrderId, StringComparison.Ordinal))
            {
                note.Append($" (read-after-create xpayOrderId={xpayOrderIdFromApi})");
            }

            await SaveOrderNoteAsync(order, note.ToString(), false);

            return (hppResponse, xpayOrderId);
        }

        /// <summary>
        /// Used by BuildCartQuoteAsync to decide whether an earlier attempt covers exactly the same
        /// checkout.
        /// </summary>
        public async Task<string> GetCheckoutFingerprintAsync(IList<ShoppingCartItem> cart, Customer customer, int storeId,
            decimal orderTotal, string currencyCode)
        {
            var attrCheckout = await _genericAttributeService.GetAttributeAsync<string>(
                customer, NopCustomerDefaults.CheckoutAttributes, storeId);

            var shipping = await _genericAttributeService.GetAttributeAsync<ShippingOption>(
                customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
            var pickup = await _genericAttributeService.GetAttributeAsync<PickupPoint>(
                customer, NopCustomerDefaults.SelectedPickupPointAttribute, storeId);
            // Discount and gift card codes are read without a store id and joined with ";". For
            // example, "SAVE10" with no gift card gives "SAVE10;".
            var coupons = await _genericAttributeService.GetAttributeAsync<string>(
                customer, NopCustomerDefaults.DiscountCouponCodeAttribute) +
                ";" +
                await _genericAttributeService.GetAttributeAsync<string>(
                customer, NopCustomerDefaults.GiftCardCouponCodesAttribute);
            var points = await _genericAttributeService.GetAttributeAsync<bool>(
                customer, NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute, storeId);

            // Each cart line adds product, attributes, quantity, entered price and rental dates.
            // The shipping key is "name;computation method" and the pickup key is "id;provider";
            // either is empty when nothing is selected.
            return NexiXPayCartFingerprint.Compute(
                cart.Select(sci => new NexiXPayCartFingerprint.Item(sci.ProductId, sci.AttributesXml, sci.Quantity, sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc)),
                checkoutAttributesXml: attrCheckout,
                shippingKey: shipping == null ? "" : shipping.Name + ";" + shipping.ShippingRateComputationMethodSystemName,
                pickupKey: pickup == null ? "" : pickup.Id + ";" + pickup.ProviderSystemName,
                billingAddressId: customer.BillingAddressId,
                shippingAddressId: customer.ShippingAddressId,
                coupons,
                points,
                orderTotal: orderTotal,
                currencyCode: currencyCode);
        }
    }
}
