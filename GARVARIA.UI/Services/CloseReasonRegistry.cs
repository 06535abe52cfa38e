using System.Collections.Concurrent;

namespace GARVARIA.UI.Services;

/// <summary>
/// Why each position was closed (stop-out, SL/TP hit, closed by the user, closed by the server), by position ticket,
/// for the History and Journal tabs.
/// </summary>
public static class CloseReasonRegistry
{
    public const string ClientClose = "Closed by client";
    public const string ExternalClose = "Closed by server";

    private static readonly ConcurrentDictionary<ulong, string> Reasons = new();

    public static bool TryGet(ulong ticket, out string reason) => Reasons.TryGetValue(ticket, out reason!);

    /// <summary>Records a specific reason; it replaces any earlier one.</summary>
    public static void Record(ulong ticket, string reason)
    {
        if (ticket != 0 && !string.IsNullOrEmpty(reason))
            Reasons[ticket] = reason;
    }

    /// <summary>Marks a close the program did not ask for, unless a reason is known already.</summary>
    public static void RecordExternalClose(ulong ticket)
    {
        if (ticket != 0)
            Reasons.TryAdd(ticket, ExternalClose);
    }

    /// <summary>Marks a close the user asked for; it replaces only the generic server mark.</summary>
    public static void RecordClientClose(ulong ticket)
    {
        if (ticket == 0) return;
        Reasons.AddOrUpdate(ticket, ClientClose, (_, old) => old == ExternalClose ? ClientClose : old);
    }
}
