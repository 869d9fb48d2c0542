using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

/// <summary>
/// Response of POST /orders/hpp: the hosted page to send the customer to and the token that
/// the notifications echo.
/// </summary>
public class NexiXPayHppResponse
{
    [JsonProperty("hostedPage")]
    public string HostedPage { get; set; }

    [JsonProperty("securityToken")]
    public string SecurityToken { get; set; }
}
