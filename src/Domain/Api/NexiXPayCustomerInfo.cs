/*
 * Holds the card holder's name, email and billing and shipping addresses, which Newtonsoft.Json
 * writes as the order's customerInfo object; both addresses share the NexiXPayAddress shape.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

/// <summary>
/// Card holder data sent with the order.
/// </summary>
public class NexiXPayCustomerInfo
{
    [JsonProperty("cardHolderName")]
    public string CardHolderName { get; set; }

    [JsonProperty("cardHolderEmail")]
    public string CardHolderEmail { get; set; }

    [JsonProperty("billingAddress")]
    public NexiXPayAddress BillingAddress { get; set; }

    [JsonProperty("shippingAddress")]
    public NexiXPayAddress ShippingAddress { get; set; }
}
