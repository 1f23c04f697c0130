namespace DravoRio.Core.Api;

/// <summary>
/// A failed API call. StatusCode is the HTTP status when the failure came from a response or a
/// missing sign-in (401), and null for checks made on the client.
/// </summary>
public sealed class TalbetecApiException(string message, int? statusCode = null) : Exception(message)
{
    public int? StatusCode { get; } = statusCode;
}
