namespace MelveVo.Plugin.Payments.NexiXPayPayment.Domain;

/// <summary>
/// The customer's pending payment attempts for one store (stored as JSON in a generic attribute).
/// </summary>
public class NexiXPayPendingPayment
{
    public List<NexiXPayPendingAttempt> Attempts { get; set; } = new();
}
