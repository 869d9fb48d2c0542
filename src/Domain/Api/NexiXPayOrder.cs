using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

/// <summary>
/// XPay order, sent when the hosted payment is created and read back in the order status.
/// </summary>
public class NexiXPayOrder
{
    [JsonProperty("orderId")]
    public string OrderId { get; set; }

    /// <summary>Amount in minor units.</summary>
    [JsonProperty("amount")]
    public string Amount { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }

    [JsonProperty("customerId")]
    public string CustomerId { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("customField")]
    public string CustomField { get; set; }

    [JsonProperty("customerInfo")]
    public NexiXPayCustomerInfo CustomerInfo { get; set; }
}
