/*
 * Uniform reply envelope built through two static factories: one gives a success that carries
 * data, and the other gives a failure that carries a message and an optional error code. Both
 * stamp the current UTC time.
 */
namespace BriveTra.Core.Models.Common.Responses;

public sealed class ApiResponse<T>
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public T Data { get; set; }
    public string ErrorCode { get; set; }
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Uses a default message when none is given; ErrorCode stays null.
    /// </summary>
    public static ApiResponse<T> SuccessResponse(T data, string message = null)
    {
        return new ApiResponse<T>
        {
            Success = true,
            Data = data,
            Message = message ?? "Operation completed successfully",
            Timestamp = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Data keeps its type's default, and a null message is kept as null.
    /// </summary>
    public static ApiResponse<T> ErrorResponse(string message, string errorCode = null)
    {
        return new ApiResponse<T>
        {
            Success = false,
            Message = message,
            ErrorCode = errorCode,
            Timestamp = DateTime.UtcNow
        };
    }
}
