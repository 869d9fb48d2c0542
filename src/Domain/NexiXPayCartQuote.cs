using Nop.Core.Domain.Directory;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain;

/// <summary>
/// What a cart payment charges: amounts, currency, language and the cart fingerprint.
/// </summary>
public class NexiXPayCartQuote
{
    /// <summary>Order total in the primary store currency.</summary>
    public decimal OrderTotal { get; set; }

    /// <summary>Charged amount, rounded, in the payment currency.</summary>
    public decimal Amount { get; set; }

    public Currency Currency { get; set; }
    public string CurrencyCode { get; set; }
    public string AmountMinor { get; set; }
    public decimal Rate { get; set; }
    public string Fingerprint { get; set; }
    public int LanguageId { get; set; }
    public int CurrencyId { get; set; }

    /// <summary>XPay language code.</summary>
    public string Language { get; set; }

    public Guid OrderGuid { get; set; }
    public bool OrderGuidReused { get; set; }
}
