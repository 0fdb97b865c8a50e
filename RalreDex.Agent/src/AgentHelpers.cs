using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace RalreDex.Agent;

/// <summary>
/// Diagnostic log of update checks, polls and delivery. Lines carry codes only, never patient
/// data. Writing never throws; the file is rotated to one ".1" copy at 512 KiB.
/// </summary>
internal static class UpdateCheckLog
{
    private const long MaximumBytes = 512 * 1024;
    private static readonly object Gate = new();

    private static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalreDex", "Agent", "update-check.log");

    public static void Write(string line)
    {
        try
        {
            // Line breaks are folded so one call always stays one log line.
            var text = DateTimeOffset.UtcNow.ToString("O") + " "
                + (line ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine;
            lock (Gate)
            {
                var path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var file = new FileInfo(path);
                if (file.Exists && file.Length >= MaximumBytes)
                {
                    var previous = path + ".1";
                    if (File.Exists(previous)) File.Delete(previous);
                    File.Move(path, previous);
                }
                File.AppendAllText(path, text, new UTF8Encoding(false));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A short token for the log: the exception type, the HTTP status when there is one, and the
    /// innermost cause. Messages are left out because they may hold names or phone numbers.
    /// Example: "HttpRequestException:503" or "HttpRequestException/SocketException".
    /// </summary>
    public static string ErrorCode(Exception exception)
    {
        var outer = UserErrorText.Unwrap(exception);
        var code = outer.GetType().Name;
        if (outer is HttpRequestException { StatusCode: { } status })
            code += ":" + ((int)status).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var inner = outer;
        while (inner.InnerException is not null) inner = inner.InnerException;
        return ReferenceEquals(inner, outer) ? code : code + "/" + inner.GetType().Name;
    }
}

/// <summary>
/// Turns failures into Russian text for the user. The project's own Russian messages pass
/// through as one line; timeouts, lost connections and English framework texts become fixed
/// Russian sentences.
/// </summary>
internal static class UserErrorText
{
    private const int MaximumLength = 240;
    private const string Timeout = "Сервер RalreDex не ответил вовремя. Проверьте подключение к интернету и повторите попытку.";
    private const string NoConnection = "Нет связи с сервером RalreDex. Проверьте подключение к интернету и повторите попытку.";

    public static string FromException(Exception exception, string fallback)
    {
        // The outermost exception that can be explained wins, so a Russian message wrapped around
        // a socket error is shown as written.
        for (Exception? current = Unwrap(exception); current is not null; current = current.InnerException)
        {
            var message = OneLine(current.Message);
            if (IsRussian(message)) return message;
            var text = current switch
            {
                OperationCanceledException or TimeoutException => Timeout,
                HttpRequestException { StatusCode: { } status } => ForStatus(status),
                HttpRequestException or WebException or SocketException => NoConnection,
                _ => null
            };
            if (text is not null) return text;
        }
        return fallback;
    }

    public static string ForConnection(Exception exception)
        => FromException(exception, "Не удалось связаться с RalreDex. Повторите попытку позже.");

    /// <summary>
    /// Server text is shown as one short line when it is Russian; anything else gives the fallback.
    /// </summary>
    public static string FromExternal(string? message, string fallback)
    {
        var text = OneLine(message);
        return IsRussian(text) ? text : fallback;
    }

    /// <summary>
    /// Self-check for --smoke-test: every sample reads as Russian, and no English word apart from
    /// the product name and "HTTP" reaches the user.
    /// </summary>
    public static bool ValidateRussianExamples()
    {
        const string fallback = "Не удалось выполнить операцию. Повторите попытку позже.";
        var samples = new[]
        {
            ForConnection(new TaskCanceledException()),
            ForConnection(new HttpRequestException("An error occurred while sending the request.",
                new WebException("Error: ConnectFailure (Connection refused)"))),
            FromException(new AggregateException(new TimeoutException("The operation has timed out.")), fallback),
            FromException(new InvalidOperationException("Sequence contains no elements"), fallback),
            FromException(new InvalidOperationException("Сервер не вернул данные регистрации."), fallback),
            FromExternal("Врач не найден.\r\n   Проверьте филиал.", fallback),
            FromExternal("Internal Server Error", fallback)
        };
        return samples.All(sample => IsRussian(sample)
                && !sample.Replace("RalreDex", "").Replace("HTTP", "").Any(character => character is >= 'A' and <= 'Z' or >= 'a' and <= 'z'))
            && samples[3] == fallback
            && samples[4] == "Сервер не вернул данные регистрации."
            && samples[5] == "Врач не найден. Проверьте филиал."
            && samples[6] == fallback;
    }

    internal static Exception Unwrap(Exception exception)
    {
        var current = exception;
        while (true)
        {
            if (current is AggregateException aggregate && aggregate.Flatten().InnerExceptions.Count > 0)
                current = aggregate.Flatten().InnerExceptions[0];
            else if (current is TargetInvocationException { InnerException: { } inner })
                current = inner;
            else
                return current;
        }
    }

    private static string ForStatus(HttpStatusCode status) => (int)status switch
    {
        401 or 403 => "Сервер RalreDex отклонил доступ этого компьютера.",
        429 => "Слишком много запросов к серверу RalreDex. Повторите попытку через минуту.",
        _ => $"Сервер RalreDex вернул ошибку HTTP {(int)status}. Повторите попытку позже."
    };

    private static bool IsRussian(string text) => text.Any(character => character is >= '\u0400' and <= '\u04FF');

    private static string OneLine(string? text)
    {
        var line = string.Join(" ", (text ?? string.Empty).Split(
            [' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries));
        return line.Length <= MaximumLength ? line : line[..(MaximumLength - 1)] + "…";
    }
}

/// <summary>
/// Workplace modes: personal (one employee), shared (a team at one PC, the default) and
/// os-profiles (one Windows profile per employee).
/// </summary>
internal static class WorkplaceModes
{
    public static string Normalize(string? mode) => mode?.Trim().ToLowerInvariant() switch
    {
        "personal" => "personal",
        "os-profiles" => "os-profiles",
        _ => "shared"
    };

    public static bool IsPersonal(string? mode) => Normalize(mode) == "personal";

    /// <summary>
    /// A personal workplace always has one employee; the others allow 1 to 50.
    /// </summary>
    public static int NormalizeEmployeeCount(string mode, int count)
        => IsPersonal(mode) ? 1 : Math.Clamp(count, 1, 50);
}

/// <summary>
/// Writes a file so that a reader sees the old or the new content, never a partial one: the data
/// goes to a temporary file beside the target, which then replaces it.
/// </summary>
internal static class AtomicFile
{
    /// <summary>
    /// Where the replaced content lies while a replacement is in progress; a finished write removes
    /// it.
    /// </summary>
    public static string BackupPath(string path) => path + ".bak";

    public static void WriteAllText(string path, string text)
        => WriteAllBytes(path, new UTF8Encoding(false).GetBytes(text));

    public static void WriteAllBytes(string path, byte[] bytes)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(full))
            {
                File.Replace(temporary, full, BackupPath(full));
                File.Delete(BackupPath(full));
            }
            else
            {
                File.Move(temporary, full);
            }
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch { }
        }
    }
}

/// <summary>
/// Feed cursors and baselines belong to one site and one platform registration. A new site
/// address resets the site feed; a new server, organization or device resets the platform feed.
/// Rotating only the site key or the device token keeps both.
/// </summary>
internal static class FeedState
{
    public static void ResetIfIdentityChanged(AppConfig previous, AppConfig current)
    {
        if (!SameAddress(previous.SiteUrl, current.SiteUrl))
        {
            current.LastSeenAppointmentId = 0;
            current.SiteAppointmentBaselineEstablished = false;
        }
        if (!SameAddress(previous.UpdateServerUrl, current.UpdateServerUrl)
            || !SameText(previous.OrganizationCode, current.OrganizationCode)
            || !SameText(previous.DeviceId, current.DeviceId))
        {
            current.LastSeenPlatformLeadId = 0;
            current.PlatformLeadBaselineEstablished = false;
        }
    }

    // A trailing slash or letter case does not make another site.
    private static bool SameAddress(string? left, string? right)
        => SameText(left?.Trim().TrimEnd('/'), right?.Trim().TrimEnd('/'));

    private static bool SameText(string? left, string? right)
        => string.Equals(left?.Trim() ?? string.Empty, right?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);
}
