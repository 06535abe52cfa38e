/*
 * Wraps an update check's outcome with its update info, server version or error message, and the
 * factories keep each outcome's fields consistent.
 */
namespace GARVARIA.Application.Update;

/// <summary>
/// Resultado estructurado de una comprobación de actualización.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateCheckOutcome Outcome,
    UpdateInfo? Info,
    string? ServerVersion,
    string? ErrorMessage)
{
    /// <summary>
    /// Info and ServerVersion are set and ErrorMessage is null.
    /// </summary>
    public static UpdateCheckResult UpdateAvailable(UpdateInfo info, string serverVersion)
        => new(UpdateCheckOutcome.UpdateAvailable, info, serverVersion, null);

    public static UpdateCheckResult UpToDate(UpdateInfo info, string serverVersion)
        => new(UpdateCheckOutcome.UpToDate, info, serverVersion, null);

    /// <summary>
    /// Only the message is kept, and Info and ServerVersion stay null.
    /// </summary>
    public static UpdateCheckResult Failed(string errorMessage)
        => new(UpdateCheckOutcome.Failed, null, null, errorMessage);
}
