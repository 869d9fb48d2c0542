namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain;

/// <summary>
/// XPay platform whose hosts the API calls go to.
/// </summary>
public enum NexiXPayPlatform
{
    XPay = 0,
    Global = 1
}
