using RalreDex.Agent.Extensibility;

namespace RalreDex.Agent.Modules;

/// <summary>
/// The agent's services for modules: per-module data folders and DPAPI secrets under the per-user
/// data root, notifications on the UI thread and logging into the agent's log.
/// </summary>
internal sealed class ModuleHost(
    SynchronizationContext uiContext,
    Func<string, string, string?, bool> showNotification,
    Action<string> openUrl,
    Func<string> brandDisplayName,
    Func<string> brandNotificationTitle) : IModuleHost
{
    private static readonly string DataRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalreDex", "Agent");

    public Version ApplicationVersion { get; } = typeof(ModuleHost).Assembly.GetName().Version ?? new Version(0, 0, 0);

    public string BrandDisplayName => brandDisplayName();

    public string BrandNotificationTitle => brandNotificationTitle();

    public string GetDataDirectory(string moduleId)
        => Directory.CreateDirectory(Path.Combine(DataRoot, "Modules", PlainName(moduleId, nameof(moduleId)))).FullName;

    public string? ReadSecret(string moduleId, string secretName)
        => DpapiSecretStore.TryRead(SecretPath(moduleId, secretName), out var value) ? value : string.Empty;

    public void WriteSecret(string moduleId, string secretName, string value)
        => DpapiSecretStore.Write(SecretPath(moduleId, secretName), value);

    public void DeleteSecret(string moduleId, string secretName)
    {
        var path = SecretPath(moduleId, secretName);
        if (File.Exists(path)) File.Delete(path);
    }

    public void ShowNotification(string title, string message, string? actionUrl = null)
        => TryShowNotification(title, message, actionUrl);

    /// <summary>
    /// Shows the notification on the UI thread and returns the tray's answer, so the module manager
    /// knows whether an appointment's balloon was really displayed.
    /// </summary>
    internal bool TryShowNotification(string title, string message, string? actionUrl)
    {
        if (SynchronizationContext.Current == uiContext) return showNotification(title, message, actionUrl);
        var shown = false;
        uiContext.Send(_ => shown = showNotification(title, message, actionUrl), null);
        return shown;
    }

    public void OpenUrl(string url) => openUrl(url);

    public void Log(ModuleLogLevel level, string source, string message, Exception? exception = null)
        => UpdateCheckLog.Write(
            $"module-{level.ToString().ToLowerInvariant()} source={source} {message.Replace('\r', ' ').Replace('\n', ' ')}" +
            (exception is null ? string.Empty : " code=" + UpdateCheckLog.ErrorCode(exception)));

    private static string SecretPath(string moduleId, string secretName)
        => Path.Combine(DataRoot, "ModuleSecrets", PlainName(moduleId, nameof(moduleId)), PlainName(secretName, nameof(secretName)) + ".bin");

    /// <summary>A name becomes one folder or file name: no separators, no "." or "..".</summary>
    private static string PlainName(string name, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name is "." or ".." ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(['/', '\\']) >= 0)
        {
            throw new ArgumentException("Недопустимое имя модуля или секрета.", parameterName);
        }
        return name;
    }
}
