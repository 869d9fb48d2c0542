using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

/// <summary>
/// Body of a cancel (void) on an operation.
/// </summary>
public class NexiXPayCancelRequest
{
    [JsonProperty("description")]
    public string Description { get; set; }
}
