using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

/// <summary>
/// Response of a capture, refund or cancel: the new operation.
/// </summary>
public class NexiXPayPostOperationResponse
{
    [JsonProperty("operationId")]
    public string OperationId { get; set; }
}
