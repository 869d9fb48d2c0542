using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

/// <summary>
/// Body of a capture or refund on an operation.
/// </summary>
public class NexiXPayPostOperationRequest
{
    /// <summary>Amount in minor units.</summary>
    [JsonProperty("amount")]
    public string Amount { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }
}
