/*
 * Carries warning messages plus a return link URL and text for an error view; Warnings starts as
 * an empty list.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Models;

/// <summary>
/// Error message model
/// </summary>
public record ErrorMessageModel : BaseNopModel
{
    public ErrorMessageModel()
    {
        Warnings = new List<string>();
    }

    public IList<string> Warnings { get; set; }
    public string ReturnUrl { get; set; }
    public string ReturnText { get; set; }
}
