/*
 * Holds one XPay operation, read from notifications and from order status responses, and keeps
 * every amount, id and type exactly as the gateway sent it, as a string. AmountDecimal converts
 * OperationAmount through NexiXPayAmount using OperationCurrency's decimals: "1250" with "EUR"
 * gives 12.50, "1250" with "JPY" gives 1250, and a missing or unparsable amount gives 0.
 * GetAdditionalData reads free-form extra values by key.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

/// <summary>
/// An operation on an XPay order (authorization, capture, refund, void, ...).
/// </summary>
public class NexiXPayOperation
{
    [JsonProperty("orderId")]
    public string OrderId { get; set; }

    [JsonProperty("operationId")]
    public string OperationId { get; set; }

    [JsonProperty("operationType")]
    public string OperationType { get; set; }

    [JsonProperty("operationResult")]
    public string OperationResult { get; set; }

    /// <summary>
    /// Nullable, so a JSON null or absent time gives null rather than a default date or a
    /// deserialization error.
    /// </summary>
    [JsonProperty("operationTime")]
    public DateTime? OperationTime { get; set; }

    /// <summary>Amount in minor units.</summary>
    [JsonProperty("operationAmount")]
    public string OperationAmount { get; set; }

    [JsonProperty("operationCurrency")]
    public string OperationCurrency { get; set; }

    [JsonProperty("cancelledOperationId")]
    public string CancelledOperationId { get; set; }

    [JsonProperty("paymentMethod")]
    public string PaymentMethod { get; set; }

    [JsonProperty("paymentCircuit")]
    public string PaymentCircuit { get; set; }

    [JsonProperty("paymentInstrumentInfo")]
    public string PaymentInstrumentInfo { get; set; }

    [JsonProperty("paymentEndToEndId")]
    public string PaymentEndToEndId { get; set; }

    [JsonProperty("channel")]
    public string Channel { get; set; }

    [JsonProperty("channelDetail")]
    public string ChannelDetail { get; set; }

    /// <summary>
    /// Values keep whatever object type Newtonsoft.Json builds for them; GetAdditionalData turns a
    /// value into a string with ToString and returns null for a null key, a null dictionary or an
    /// absent key.
    /// </summary>
    [JsonProperty("additionalData")]
    public Dictionary<string, object> AdditionalData { get; set; }

    /// <summary>
    /// Warnings reuse the code-and-description item of the error body.
    /// </summary>
    [JsonProperty("warnings")]
    public List<NexiXPayErrorItem> Warnings { get; set; }

    /// <summary>Operation amount in major units of the operation currency.</summary>
    [JsonIgnore]
    public decimal AmountDecimal => NexiXPayAmount.FromMinorUnits(OperationAmount, OperationCurrency);

    /// <summary>Gets a value of the additional data, or null.</summary>
    public string GetAdditionalData(string key) =>
        key != null && AdditionalData != null && AdditionalData.TryGetValue(key, out var value) ? value?.ToString() : null;
}
