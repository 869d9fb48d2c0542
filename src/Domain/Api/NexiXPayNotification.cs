using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

/// <summary>
/// Body of the notification XPay posts to the notification URL.
/// </summary>
public class NexiXPayNotification
{
    [JsonProperty("eventId")]
    public string EventId { get; set; }

    [JsonProperty("securityToken")]
    public string SecurityToken { get; set; }

    [JsonProperty("operation")]
    public NexiXPayOperation Operation { get; set; }
}
