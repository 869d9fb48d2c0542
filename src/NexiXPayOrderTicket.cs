using System.Collections.Concurrent;

namespace MelveVo.Plugin.Payments.NexiXPayPayment;

/// <summary>
/// Marks an order GUID whose order the plug-in is placing itself after a payment, so that the
/// payment processor has nothing to do for it. A ticket lasts at most
/// <see cref="NexiXPayDefaults.OrderTicketLifetimeSeconds"/>.
/// </summary>
public static class NexiXPayOrderTicket
{
    private static readonly ConcurrentDictionary<Guid, DateTime> Tickets = new();

    /// <summary>Issues the ticket for the order GUID.</summary>
    public static void Issue(Guid orderGuid)
    {
        foreach (var expired in Tickets.Where(t => t.Value <= DateTime.UtcNow).Select(t => t.Key).ToList())
            Tickets.TryRemove(expired, out _);

        Tickets[orderGuid] = DateTime.UtcNow.AddSeconds(NexiXPayDefaults.OrderTicketLifetimeSeconds);
    }

    /// <summary>Cancels the ticket of the order GUID.</summary>
    public static void Cancel(Guid orderGuid) => Tickets.TryRemove(orderGuid, out _);

    /// <summary>Whether a ticket that has not expired is issued for the order GUID.</summary>
    public static bool IsIssued(Guid orderGuid) =>
        Tickets.TryGetValue(orderGuid, out var expiresOnUtc) && expiresOnUtc > DateTime.UtcNow;
}
