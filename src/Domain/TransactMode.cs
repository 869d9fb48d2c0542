namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain;

/// <summary>
/// When the payment is captured: at once, or authorized only and captured later.
/// </summary>
public enum TransactMode
{
    Immediate = 0,
    Authorize = 1
}
