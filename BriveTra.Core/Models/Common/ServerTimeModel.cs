/*
 * Server clock readings as UTC, local time, Unix milliseconds and a time zone name; only the epoch
 * value is required.
 */
namespace BriveTra.Core.Models.Common;

public sealed class ServerTimeModel
{
    public DateTime? ServerUtc { get; set; }

    public DateTime? ServerLocal { get; set; }

    public long UnixEpochMs { get; set; }

    public string? TimeZone { get; set; }
}
