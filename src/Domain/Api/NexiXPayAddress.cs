using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

/// <summary>
/// Billing or shipping address of the card holder.
/// </summary>
public class NexiXPayAddress
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("street")]
    public string Street { get; set; }

    [JsonProperty("additionalInfo")]
    public string AdditionalInfo { get; set; }

    [JsonProperty("city")]
    public string City { get; set; }

    [JsonProperty("postCode")]
    public string PostCode { get; set; }

    [JsonProperty("province")]
    public string Province { get; set; }

    /// <summary>ISO 3166-1 alpha-3 country code.</summary>
    [JsonProperty("country")]
    public string Country { get; set; }
}
