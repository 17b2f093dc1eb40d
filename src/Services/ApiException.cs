/*
 * Exception carrying an integer status code alongside its message, exposed as StatusCode.
 */
namespace ProcurementMaui.Services;

public sealed class ApiException : Exception
{
    public int StatusCode { get; }

    public ApiException(string message, int statusCode) : base(message)
    {
        StatusCode = statusCode;
    }
}
