/*
 * Carries data for the payment info view: the order creation mode, the URL that starts payment,
 * terms-of-service display settings, a redirection tip and warnings, which the constructor sets to
 * an empty list so callers can add to it without a null check.
 */
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Models;

/// <summary>
/// Payment info model
/// </summary>
public record PaymentInfoModel : BaseNopModel
{
    public PaymentInfoModel()
    {
        Warnings = new List<string>();
    }

    public CreateOrderMode CreateOrderMode { get; set; }
    public string StartPaymentUrl { get; set; }
    public bool ExternalCheckoutPlugin { get; set; }
    public bool TermsOfServiceRequired { get; set; }
    public bool TermsOfServicePopup { get; set; }
    public string TermsOfServiceUrl { get; set; }
    public string TermsOfServicePopupUrl { get; set; }
    public string RedirectionTip { get; set; }
    public IList<string> Warnings { get; set; }
}
