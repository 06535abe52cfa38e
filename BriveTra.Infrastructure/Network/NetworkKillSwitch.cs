namespace BriveTra.Infrastructure.Network;

/// <summary>
/// The process-wide network kill switch: while it is engaged the program counts as offline and sends no trade
/// requests.
/// </summary>
public static class NetworkKillSwitch
{
    public static bool IsEngaged { get; set; }
}
