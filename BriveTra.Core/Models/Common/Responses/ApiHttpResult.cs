using System.Net;

namespace BriveTra.Core.Models.Common.Responses;

/// <summary>
/// A response with its HTTP status and raw body kept beside the parsed data.
/// </summary>
public sealed class ApiHttpResult<T>
{
    public bool IsSuccessStatusCode { get; set; }
    public HttpStatusCode StatusCode { get; set; }
    public string? RawContent { get; set; }
    public T? Data { get; set; }
}
