/*
 * Chooses the customer for a checkout callback: the signed-in customer when its guid matches, else
 * the customer found by the guid. The flag is true only for that fallback.
 */
using Nop.Core.Domain.Customers;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Controllers;

public partial class NexiXPayPaymentController : BasePaymentController
{
    private async Task<(Customer Customer, bool CameFromCheckout)> ResolveCheckoutCustomerAsync(Guid customerGuid)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        if (customer != null && customer.CustomerGuid == customerGuid)
            return (customer, false);

        var guidCustomer = await _customerService.GetCustomerByGuidAsync(customerGuid);
        // With no match, the current customer, possibly null, comes back flagged false.
        if (guidCustomer == null)
            return (customer, false);

        if (_showDebugInfo)
        {
            await LogAsync($"NexiXPay: Checkout.CompleteRedirectionPayment — using customer guid fallback after auth failure. CurrentAuthCustId={customer?.Id}, GuidAuthCustId={guidCustomer.Id}");
        }

        return (guidCustomer, true);
    }
}
