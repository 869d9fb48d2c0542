namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain;

/// <summary>
/// A hosted payment started from the cart before the order exists (stored as JSON on the customer).
/// </summary>
public class NexiXPayPendingAttempt
{
    public string XPayOrderId { get; set; }
    public string SecurityToken { get; set; }
    public Guid OrderGuid { get; set; }
    public int StoreId { get; set; }
    public int CustomerId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public string Fingerprint { get; set; }

    /// <summary>Order total in the primary store currency.</summary>
    public decimal OrderTotal { get; set; }

    /// <summary>Charged amount in minor units of <see cref="Currency"/>.</summary>
    public string AmountMinor { get; set; }

    public string Currency { get; set; }
    public decimal Rate { get; set; }
    public int LanguageId { get; set; }
    public int CurrencyId { get; set; }
    public string CustomerIp { get; set; }

    /// <summary>One of <see cref="NexiXPayDefaults.AttemptStates"/>.</summary>
    public string State { get; set; }

    public string Note { get; set; }
    public int OrderId { get; set; }
    public string LastError { get; set; }
}
