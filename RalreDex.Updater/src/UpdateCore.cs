/*
 * Defines the data passed through an update run, such as staged files, backups and rollback
 * outcomes, and parses the updater's command line into a validated UpdateOptions. Parse reads the
 * arguments strictly as "--name value" pairs and rejects unknown or repeated names. It then checks
 * each value: the server URL scheme, a bare executable name, a non-negative parent process id, a
 * restart flag, a timeout range, and two distinct optional marker files. Paths are made absolute
 * against the current directory, so relative arguments resolve from where the updater was started.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalreDex.Updater;

/// <summary>
/// Signals that an update was undone; the two flags report how far recovery got, so a caller can
/// tell a full rollback from a partial one.
/// </summary>
internal sealed class UpdateRolledBackException : Exception
{
    public UpdateRolledBackException(
        string message,
        bool filesRestored,
        bool agentRecoverySucceeded,
        Exception? innerException = null)
        : base(message, innerException)
    {
        this.FilesRestored = filesRestored;
        this.AgentRecoverySucceeded = agentRecoverySucceeded;
    }

    public bool FilesRestored { get; }

    public bool AgentRecoverySucceeded { get; }
}

internal sealed record RollbackRecovery(
    string Message,
    bool FilesRestored,
    bool AgentRunning,
    Exception Exception);

internal sealed record StagedFile(string SourcePath, string RelativePath);

/// <summary>
/// PreviouslyExisted records whether the file was already in the install directory before the
/// update touched it.
/// </summary>
internal sealed record BackupFile(string RelativePath, bool PreviouslyExisted);

internal sealed record UpdateBackup(
    string InstallRoot,
    string BackupRoot,
    List<BackupFile> Files);

internal sealed record UpdateOptions(
    string ServerUrl,
    string TokenFile,
    string PublicKeyFile,
    string CurrentVersion,
    string Product,
    string Channel,
    string Platform,
    string InstallDirectory,
    string ExecutableName,
    int ParentProcessId,
    bool RestartAfterUpdate,
    string? ReadyFile,
    string? PostReadyFile,
    TimeSpan PostReadyTimeout)
{
    /// <summary>
    /// Names are matched ignoring case, so --Server and --server are the same option and also
    /// collide in the duplicate check below.
    /// </summary>
    private static readonly HashSet<string> KnownOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "server", "token-file", "public-key-file", "current-version", "product",
        "channel", "platform", "install-dir", "executable", "parent-pid",
        "restart", "ready-file", "post-ready-file", "post-ready-timeout-seconds"
    };

    public static UpdateOptions Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i += 2)
        {
            var raw = args[i];
            if (!raw.StartsWith("--", StringComparison.Ordinal) || raw.Length <= 2)
                throw new ArgumentException($"Недопустимый аргумент «{raw}»; ожидалось имя вида --name.");
            if (i + 1 >= args.Length)
                throw new ArgumentException($"Для параметра {raw} не указано значение.");
            var name = raw[2..];
            if (!KnownOptions.Contains(name)) throw new ArgumentException($"Неизвестный параметр --{name}.");
            if (!values.TryAdd(name, args[i + 1])) throw new ArgumentException($"Параметр --{name} указан больше одного раза.");
        }

        static string Required(string name, Dictionary<string, string> values)
        {
            // A value made only of whitespace counts as missing, and an accepted value is returned
            // trimmed.
            if (!values.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value))
                throw new ArgumentException($"Не указан параметр --{name}.");
            return value.Trim();
        }
        static string? OptionalPath(string name, Dictionary<string, string> values)
        {
            if (!values.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value)) return null;
            return Path.GetFullPath(value.Trim());
        }

        if (!Uri.TryCreate(Required("server", values), UriKind.Absolute, out var server) ||
            server.Scheme != Uri.UriSchemeHttps && !(server.Scheme == Uri.UriSchemeHttp && server.IsLoopback))
            throw new ArgumentException("Сервер обновлений должен использовать HTTPS (HTTP разрешён только для localhost).");
        var executableName = Required("executable", values);
        var fileName = Path.GetFileName(executableName);
        // Rejects any value with a directory part: "bin/app" yields the file name "app", which
        // differs from the input, so it fails.
        if (!string.Equals(executableName, fileName, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(fileName))
            throw new ArgumentException("Параметр --executable должен содержать только имя файла.");
        if (!int.TryParse(Required("parent-pid", values), out var parentPid) || parentPid < 0)
            throw new ArgumentException("Параметр --parent-pid должен быть неотрицательным целым числом.");
        // Restart defaults to true when --restart is absent.
        var restart = true;
        if (values.TryGetValue("restart", out var restartValue) && !bool.TryParse(restartValue.Trim(), out restart))
            throw new ArgumentException("Параметр --restart должен иметь значение true или false.");
        // The timeout defaults to 45 seconds, and the range check covers both the default and a
        // parsed value, so 4 or 301 is refused.
        var timeoutSeconds = 45;
        if ((values.TryGetValue("post-ready-timeout-seconds", out var timeoutValue) &&
             !int.TryParse(timeoutValue.Trim(), out timeoutSeconds)) || timeoutSeconds is < 5 or > 300)
            throw new ArgumentException("Параметр --post-ready-timeout-seconds должен быть целым числом от 5 до 300.");
        var readyFile = OptionalPath("ready-file", values);
        var postReadyFile = OptionalPath("post-ready-file", values);
        // Both paths are already full, so "a.txt" and "./A.TXT" resolve alike and, compared
        // ignoring case, count as the same file.
        if (readyFile is not null && postReadyFile is not null &&
            string.Equals(readyFile, postReadyFile, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Параметры --ready-file и --post-ready-file должны указывать разные файлы.");
        if (postReadyFile is not null && !restart)
            throw new ArgumentException("Параметр --post-ready-file требует --restart true.");

        return new UpdateOptions(server.ToString().TrimEnd('/'), Path.GetFullPath(Required("token-file", values)),
            Path.GetFullPath(Required("public-key-file", values)), Required("current-version", values), Required("product", values),
            Required("channel", values), Required("platform", values), Path.GetFullPath(Required("install-dir", values)),
            fileName, parentPid, restart, readyFile, postReadyFile, TimeSpan.FromSeconds(timeoutSeconds));
    }
}
