using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

/// <summary>
/// Error body of a failed API call.
/// </summary>
public class NexiXPayError
{
    [JsonProperty("errors")]
    public List<NexiXPayErrorItem> Errors { get; set; }
}

/// <summary>
/// An error or warning: code and description.
/// </summary>
public class NexiXPayErrorItem
{
    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }
}
