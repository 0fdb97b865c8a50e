/*
 * Turns the health of the platform connection and its supporting services into tray text. Each
 * component's condition is a ConnectionComponentStatus value, built either from a fixed state or
 * by classifying a failed request with FromException. ConnectionOverview holds one status per
 * component plus the time they were observed, and renders them as a platform line, a component
 * line and an optional detail message. The platform line depends only on the Platform status, so
 * failing components never turn it into a no-connection message. ValidateContractSmoke exercises
 * these rules and returns false on the first mismatch.
 */
namespace RalreDex.Agent;

/// <summary>
/// The parameterless factories leave Message empty, while FromException fills it with text from
/// UserErrorText.ForConnection.
/// </summary>
internal readonly record struct ConnectionComponentStatus(
    ConnectionComponentState State,
    string Message = "")
{
    public static ConnectionComponentStatus Unknown()
        => new(ConnectionComponentState.Unknown);

    public static ConnectionComponentStatus NotConfigured()
        => new(ConnectionComponentState.NotConfigured);

    public static ConnectionComponentStatus Disabled()
        => new(ConnectionComponentState.Disabled);

    public static ConnectionComponentStatus Connected()
        => new(ConnectionComponentState.Connected);

    /// <summary>
    /// Sorts a failure into four states: 401 or 403 anywhere in the chain gives AccessDenied, 429
    /// gives RateLimited, any other HTTP status gives Faulted, and no status at all (refused
    /// connection, DNS, timeout) gives Unavailable. The tray uses this split to tell "server
    /// reachable" apart from "no connection".
    /// </summary>
    public static ConnectionComponentStatus FromException(Exception exception)
    {
        // Takes the first HttpRequestException found. The search checks the exception itself, then
        // each InnerException in turn, and for any AggregateException every flattened inner
        // exception.
        var http = Find<HttpRequestException>(exception);
        if (http?.StatusCode is System.Net.HttpStatusCode.Unauthorized
            or System.Net.HttpStatusCode.Forbidden)
        {
            return new(
                ConnectionComponentState.AccessDenied,
                UserErrorText.ForConnection(exception));
        }

        // A 429 reply still means the server answered, so it gets its own state rather than
        // Unavailable.
        if (http?.StatusCode == (System.Net.HttpStatusCode)429)
            return new(
                ConnectionComponentState.RateLimited,
                UserErrorText.ForConnection(exception));

        // Any other status, such as 500 or 404, still proves the server responded, so it is
        // reported as Faulted.
        if (http?.StatusCode is not null)
            return new(
                ConnectionComponentState.Faulted,
                UserErrorText.ForConnection(exception));

        // Reached when the chain holds no HttpRequestException, or the one found has no
        // StatusCode, as with a refused connection.
        return new(
            ConnectionComponentState.Unavailable,
            UserErrorText.ForConnection(exception));
    }

    /// <summary>
    /// A direct match wins over anything nested. For an AggregateException the flattened inner
    /// exceptions are searched recursively, and if none match, the loop goes on down
    /// InnerException. Returns null when nothing of type T is found.
    /// </summary>
    private static T? Find<T>(Exception exception)
        where T : Exception
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is T match)
                return match;

            if (current is AggregateException aggregate)
            {
                var nested = aggregate.Flatten()
                    .InnerExceptions
                    .Select(Find<T>)
                    .FirstOrDefault(item => item is not null);

                if (nested is not null)
                    return nested;
            }
        }

        return null;
    }
}

/// <summary>
/// The tray contract is deliberately user-centered: one sentence for
/// the platform and one muted diagnostic line for the supporting services.
/// </summary>
internal sealed class ConnectionOverview
{
    public DateTimeOffset ObservedAt { get; set; } = DateTimeOffset.Now;
    public ConnectionComponentStatus Platform { get; set; } = ConnectionComponentStatus.Unknown();
    public ConnectionComponentStatus Site { get; set; } = ConnectionComponentStatus.NotConfigured();
    public ConnectionComponentStatus RFlux { get; set; } = ConnectionComponentStatus.Unknown();
    public ConnectionComponentStatus LFlux { get; set; } = ConnectionComponentStatus.Unknown();
    public ConnectionComponentStatus LocalStorage { get; set; } = ConnectionComponentStatus.Disabled();

    /// <summary>
    /// ConnectionComponentStatus is a readonly record struct, so the copy shares no mutable state
    /// with the original. The smoke test changes Platform on a clone without touching the source.
    /// </summary>
    public ConnectionOverview Clone() => new()
    {
        ObservedAt = ObservedAt,
        Platform = Platform,
        Site = Site,
        RFlux = RFlux,
        LFlux = LFlux,
        LocalStorage = LocalStorage
    };

    public string PlatformText()
    {
        // The observation time is shown in local time, e.g. 14:05:09. NotConfigured and the
        // fallback branch leave it out.
        var time = ObservedAt.ToLocalTime().ToString("HH:mm:ss");
        // Only Unavailable appends the shortened error message, while the other failure states
        // expose it through PlatformDetail. Any state not listed, such as Unknown, Degraded or
        // Disabled, shows the still-checking text.
        return Platform.State switch
        {
            ConnectionComponentState.Connected => "●  Подключено · " + time,
            ConnectionComponentState.AccessDenied => "●  Сервер доступен · доступ ограничен · " + time,
            ConnectionComponentState.Faulted => "●  Сервер доступен · ошибка сервиса · " + time,
            ConnectionComponentState.RateLimited => "●  Сервер доступен · слишком много запросов · " + time,
            ConnectionComponentState.NotConfigured => "●  Платформа не настроена",
            ConnectionComponentState.Unavailable => "●  Нет связи с платформой · " + time + DetailSuffix(Platform.Message),
            _ => "●  Проверяем платформу…"
        };
    }

    /// <summary>
    /// Lists all four components in a fixed order, separated by a spaced middle dot. Site passes
    /// its own word for the connected state.
    /// </summary>
    public string ComponentText() =>
        string.Join("  ·  ",
            "Сайт: " + Describe(Site, "подключён"),
            "RFlux: " + Describe(RFlux, "работает"),
            "LFlux: " + Describe(LFlux, "работает"),
            "Локальная копия: " + Describe(LocalStorage, "работает"));

    /// <summary>
    /// Returns the raw, untruncated message for the four failure states and empty text otherwise,
    /// so callers show detail only when something went wrong.
    /// </summary>
    public string PlatformDetail() => Platform.State switch
    {
        ConnectionComponentState.Unavailable
            or ConnectionComponentState.AccessDenied
            or ConnectionComponentState.Faulted
            or ConnectionComponentState.RateLimited
            => Platform.Message,
        _ => string.Empty
    };

    private static string DetailSuffix(string value)
    {
        // CR and LF become spaces before splitting on spaces, so line breaks and runs of spaces
        // collapse to single spaces. Tabs are kept.
        var text = string.Join(" ",
            value.Replace('\r', ' ').Replace('\n', ' ')
                .Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // An empty or all-space message yields no suffix, so the platform line never ends in a
        // bare colon.
        if (text.Length == 0)
        {
            return string.Empty;
        }

        // Caps the text at 95 characters: a 120-character message keeps its first 94 characters
        // plus an ellipsis.
        if (text.Length > 95)
        {
            text = text[..94] + "…";
        }

        return ": " + text;
    }

    /// <summary>
    /// connectedText lets each component phrase the Connected state. Every state not listed,
    /// including Unknown, shows the checking text.
    /// </summary>
    private static string Describe(ConnectionComponentStatus status, string connectedText) =>
        status.State switch
        {
            ConnectionComponentState.Connected => connectedText,
            ConnectionComponentState.Degraded => "работает частично",
            ConnectionComponentState.NotConfigured => "не настроен",
            ConnectionComponentState.Disabled => "не подключён",
            ConnectionComponentState.AccessDenied => "нет доступа",
            ConnectionComponentState.Unavailable => "недоступен",
            ConnectionComponentState.Faulted => "ошибка",
            ConnectionComponentState.RateLimited => "слишком много запросов",
            _ => "проверяется"
        };

    /// <summary>
    /// The first scenario pairs a connected platform with failing components. It checks that the
    /// platform line stays positive while the component line reports each failure.
    /// </summary>
    internal static bool ValidateContractSmoke()
    {
        var connected = new ConnectionOverview
        {
            ObservedAt = DateTimeOffset.Now,
            Platform = ConnectionComponentStatus.Connected(),
            Site = new(ConnectionComponentState.AccessDenied, "HTTP 403"),
            RFlux = new(ConnectionComponentState.AccessDenied, "HTTP 403"),
            LFlux = ConnectionComponentStatus.Disabled(),
            LocalStorage = new(ConnectionComponentState.Faulted, "SQLite")
        };

        if (!connected.PlatformText().Contains("Подключено", StringComparison.Ordinal)
            || connected.PlatformText().Contains("Нет связи", StringComparison.Ordinal)
            || !connected.ComponentText().Contains("Сайт: нет доступа", StringComparison.Ordinal)
            || !connected.ComponentText().Contains("RFlux: нет доступа", StringComparison.Ordinal)
            || !connected.ComponentText().Contains("Локальная копия: ошибка", StringComparison.Ordinal))
            return false;

        // The check expects a 403 PlatformApiException to be reported as a reachable server with
        // restricted access, not as no connection.
        var authRequired = connected.Clone();
        authRequired.Platform = ConnectionComponentStatus.FromException(
            new PlatformApiException(
                "Forbidden",
                (int)System.Net.HttpStatusCode.Forbidden));

        if (!authRequired.PlatformText().Contains("Сервер доступен", StringComparison.Ordinal)
            || authRequired.PlatformText().Contains("Нет связи", StringComparison.Ordinal))
            return false;

        // An HttpRequestException without a status code must classify as Unavailable and render
        // the no-connection text.
        var unavailable = connected.Clone();
        unavailable.Platform = ConnectionComponentStatus.FromException(
            new HttpRequestException("Connection refused"));

        return unavailable.PlatformText().Contains(
            "Нет связи с платформой",
            StringComparison.Ordinal);
    }
}
