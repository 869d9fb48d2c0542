using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

/// <summary>
/// Response of GET /payment_methods.
/// </summary>
public class NexiXPayPaymentMethodsResponse
{
    [JsonProperty("paymentMethods")]
    public List<NexiXPayPaymentMethod> PaymentMethods { get; set; }
}

/// <summary>
/// A payment method enabled for the API key.
/// </summary>
public class NexiXPayPaymentMethod
{
    [JsonProperty("paymentMethod")]
    public string MethodType { get; set; }

    [JsonProperty("circuit")]
    public string Circuit { get; set; }

    [JsonProperty("imageLink")]
    public string ImageLink { get; set; }

    [JsonProperty("recurring")]
    public bool? RecurringSupported { get; set; }
}
