namespace BriveTra.Core.Models.Common.Requests;

/// <summary>
/// A request body carrying one id, sent as {"Id": value}.
/// </summary>
public sealed class ApiRequest<T>
{
    public ApiRequest(T id)
    {
        Id = id;
    }

    public T Id { get; set; }
}
