/*
 * Saves a customer's pending hosted-payment attempts and builds the cardholder and address data
 * sent to the gateway. StorePendingAttemptAsync runs under a per-customer lock and rewrites the
 * stored attempt list with the new attempt first. PrepareCustomerInfoAsync loads the order's
 * addresses and customer and passes them through GetCustomerInfoAsync. That method returns null
 * when no field could be filled.
 */
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services
{
    public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
    {
        #region Pending payment (orchestration)

        public async Task StorePendingAttemptAsync(Customer customer, int storeId, NexiXPayPendingAttempt attempt)
        {
            // The lock is keyed on the customer GUID, so concurrent saves for one customer cannot
            // overwrite each other's list.
            using var _ = await NexiXPayOrderLock.LockAsync(customer.CustomerGuid);

            ClearGenericAttributeCache(customer);

            var pendingPayment = await GetPendingPaymentAsync(customer, storeId);
            // Any earlier entry with the same id is removed and the new one is put first, so the
            // newest copy is the one kept.
            pendingPayment.Attempts.RemoveAll(a => string.Equals(a.XPayOrderId, attempt.XPayOrderId, StringComparison.Ordinal));
            pendingPayment.Attempts.Insert(0, attempt);

            // Attempts older than the retention window are dropped first. The list is then capped
            // at the configured maximum from the front, keeping the newest entries.
            var retention = DateTime.UtcNow.AddDays(-NexiXPayDefaults.PendingAttemptRetentionDays);
            pendingPayment.Attempts = pendingPayment.Attempts
                .Where(a => a.CreatedOnUtc > retention)
                .Take(NexiXPayDefaults.PendingAttemptsMax)
                .ToList();

            await SavePendingPaymentAsync(customer, storeId, pendingPayment);
        }

        #endregion

        #region Helpers

        public async Task<NexiXPayCustomerInfo?> PrepareCustomerInfoAsync(Order order, Customer? customer = null)
        {
            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);

            Address? shippingAddress = null;

            if (order.ShippingAddressId != null)
                shippingAddress = await _addressService.GetAddressByIdAsync((int)order.ShippingAddressId);

            // The customer is loaded from the order only when the caller did not pass one.
            customer ??= await _customerService.GetCustomerByIdAsync(order.CustomerId);

            return await GetCustomerInfoAsync(billingAddress, shippingAddress, customer);
        }

        private async Task<NexiXPayCustomerInfo?> GetCustomerInfoAsync(Address? billingAddress, Address? shippingAddress, Customer? customer)
        {
            // The billing address email is used if valid, then the customer's email. If neither is
            // valid, no email is sent.
            var email = CommonHelper.IsValidEmail(billingAddress?.Email)
                ? billingAddress.Email
                : CommonHelper.IsValidEmail(customer?.Email)
                    ? customer.Email
                    : null;

            var customerInfo = new NexiXPayCustomerInfo
            {
                CardHolderName = billingAddress == null ? null : EncodeAlphaNumericUnicode(Truncate((billingAddress.FirstName + " " + billingAddress.LastName).Trim(), 255)),
                CardHolderEmail = email == null ? null : Truncate(email, 255),
                BillingAddress = await CreateAddressAsync(billingAddress),
                ShippingAddress = await CreateAddressAsync(shippingAddress)
            };

            // Null means no field could be filled, so the caller can leave customer data out
            // altogether.
            return customerInfo.CardHolderName == null
                && customerInfo.CardHolderEmail == null
                && customerInfo.BillingAddress == null
                && customerInfo.ShippingAddress == null
                ? null
                : customerInfo;
        }

        /// <summary>Keeps the letters, digits, spaces and name punctuation of a value; null when nothing is left.</summary>
        private static string EncodeAlphaNumericUnicode(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Example: "Anna  O'Neil (x)" keeps "Anna  O'Neil x". Splitting on whitespace and
            // rejoining then gives "Anna O'Neil x".
            var kept = new string(value.Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || c == '\'' || c == '-' || c == '.').ToArray());
            kept = string.Join(" ", kept.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            return kept.Length == 0 ? null : kept;
        }

        #endregion
    }
}
