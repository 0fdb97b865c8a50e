namespace RalreDex.Agent;

/// <summary>
/// A non-2xx answer of the platform API. Carries the numeric status, which
/// HttpRequestException.StatusCode reads, so callers branch on it without parsing the text.
/// </summary>
internal sealed class PlatformApiException(string message, int statusCode) : HttpRequestException(message)
{
    public int StatusCode { get; } = statusCode;
}
