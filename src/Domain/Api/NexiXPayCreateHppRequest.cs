using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

/// <summary>
/// Body of POST /orders/hpp: the order and the payment session of a hosted payment page.
/// </summary>
public class NexiXPayCreateHppRequest
{
    [JsonProperty("order")]
    public NexiXPayOrder Order { get; set; }

    [JsonProperty("paymentSession")]
    public NexiXPayPaymentSession PaymentSession { get; set; }
}
