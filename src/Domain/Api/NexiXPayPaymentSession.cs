/*
 * Holds the session half of the hosted payment page request, sent next to the order with these
 * JSON property names; every value, the amount included, is a plain string, so formatting and
 * units are the caller's job.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

/// <summary>
/// Payment session of a hosted payment page request.
/// </summary>
public class NexiXPayPaymentSession
{
    [JsonProperty("actionType")]
    public string ActionType { get; set; }

    [JsonProperty("amount")]
    public string Amount { get; set; }

    [JsonProperty("language")]
    public string Language { get; set; }

    [JsonProperty("captureType")]
    public string CaptureType { get; set; }

    [JsonProperty("exemptions")]
    public string Exemptions { get; set; }

    [JsonProperty("paymentService")]
    public string PaymentService { get; set; }

    [JsonProperty("resultUrl")]
    public string ResultUrl { get; set; }

    [JsonProperty("cancelUrl")]
    public string CancelUrl { get; set; }

    /// <summary>
    /// Target of the NexiXPayNotification bodies XPay posts.
    /// </summary>
    [JsonProperty("notificationUrl")]
    public string NotificationUrl { get; set; }
}
