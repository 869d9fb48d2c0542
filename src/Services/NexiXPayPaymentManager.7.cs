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
            using var _ = await NexiXPayOrderLock.LockAsync(customer.CustomerGuid);

            ThrowIfCurrentStoreDoesntMatch(customer);

            var pendingPayment = await GetPendingPaymentAsync(customer, storeId);
            pendingPayment.Attempts.RemoveAll(a => string.Equals(a.XPayOrderId, attempt.XPayOrderId, StringComparison.Ordinal));
            pendingPayment.Attempts.Insert(0, attempt);

            var retention = DateTime.UtcNow.AddDays(-NexiXPayDefaults.PendingAttemptRetentionDays);
            pendingPayment.Attempts = pendingPayment.Attempts
                .Where(a => a.CreatedDate > retention)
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

            customer ??= await _customerService.GetCustomerByIdAsync(order.CustomerId);

            return await GetCustomerInfoAsync(billingAddress, shippingAddress, customer);
        }

        private async Task<NexiXPayCustomerInfo?> GetCustomerInfoAsync(Address? billingAddress, Address? shippingAddress, Customer? customer)
        {
            var email = CommonHelper.IsValidEmail(billingAddress?.Email)
                ? billingAddress.Email
                : CommonHelper.IsValidEmail(customer?.Email)
                    ? customer.Email
                    : null;

            var customerInfo = new NexiXPayCustomerInfo
            {
                CardHolderName = billingAddress == null ? null : EncodeAlphaNumericUnicode(EnsureMaximumLength((billingAddress.FirstName + " " + billingAddress.LastName).Trim(), 255)),
                CardHolderEmail = email == null ? null : EnsureMaximumLength(email, 255),
                BillingAddress = await GetAddressInfoAsync(billingAddress),
                ShippingAddress = await GetAddressInfoAsync(shippingAddress)
            };

            return customerInfo.CardHolderName == null
                && customerInfo.CardHolderEmail == null
                && customerInfo.BillingAddress == null
                && customerInfo.ShippingAddress == null
                ? null
                : customerInfo;
        }

        #endregion
    }
}
