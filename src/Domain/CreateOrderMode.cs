namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain;

/// <summary>
/// When the nopCommerce order is created: before the hosted payment (and paid on its result),
/// or only after the payment succeeded.
/// </summary>
public enum CreateOrderMode
{
    AfterResult = 0,
    AfterPayment = 1
}
