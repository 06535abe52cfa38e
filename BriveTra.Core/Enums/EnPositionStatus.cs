namespace BriveTra.Core.Enums;

/// <summary>
/// State of a position; the socket handler marks a live position Active, the UI reads it as Open.
/// </summary>
public enum EnPositionStatus
{
    Open = 0,
    Active = Open,
    Closed = 1,
}
