using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

/// <summary>
/// Response of GET /orders/{orderId}: the order status and the operations made on the order.
/// </summary>
public class NexiXPayOrderStatusResponse
{
    [JsonProperty("orderStatus")]
    public NexiXPayOrderStatus OrderStatus { get; set; }

    [JsonProperty("operations")]
    public List<NexiXPayOperation> Operations { get; set; }

    [JsonIgnore]
    public NexiXPayOrder Order => OrderStatus?.Order;

    /// <summary>Authorized amount in minor units.</summary>
    [JsonIgnore]
    public string AuthorizedAmount => OrderStatus?.AuthorizedAmount;

    /// <summary>Captured amount in minor units.</summary>
    [JsonIgnore]
    public string CapturedAmount => OrderStatus?.CapturedAmount;

    /// <summary>Gets the operations; never null.</summary>
    public IList<NexiXPayOperation> GetOperations() =>
        Operations?.Where(o => o != null).ToList() ?? new List<NexiXPayOperation>();
}

/// <summary>
/// The "orderStatus" part of the order status response.
/// </summary>
public class NexiXPayOrderStatus
{
    [JsonProperty("order")]
    public NexiXPayOrder Order { get; set; }

    [JsonProperty("authorizedAmount")]
    public string AuthorizedAmount { get; set; }

    [JsonProperty("capturedAmount")]
    public string CapturedAmount { get; set; }
}
