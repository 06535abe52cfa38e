/*
 * Supplies the current UTC time straight from the system clock.
 */
namespace BriveTra.Trading.Time;

public sealed class SystemTimeProvider : ITimeProvider
{
    public DateTime UtcNow => DateTime.UtcNow;
}
