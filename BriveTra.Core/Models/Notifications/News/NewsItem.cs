namespace BriveTra.Core.Models.Notifications.News;

/// <summary>
/// A news item of the broker's news feed.
/// </summary>
public sealed class NewsItem
{
    public ulong Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Content { get; set; }
    public DateTime DateTime { get; set; }
}
