namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain;

/// <summary>
/// Payment state resolved from the XPay order status.
/// </summary>
public enum NexiXPayPaymentState
{
    NotStarted,
    Pending,
    Authorized,
    Paid,
    Failed,
    Canceled,
    Voided,
    Declined,
    Refunded
}
