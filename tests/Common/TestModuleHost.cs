/*
 * Gives module tests an IModuleHost whose data folders live under a caller-chosen root and whose
 * notifications are kept in a list for assertions, with secrets, links and logging ignored;
 * TempFolder supplies that root and deletes it afterwards.
 */
using RalreDex.Agent.Extensibility;

namespace RalreDex.Tests;

/// <summary>Минимальный IModuleHost для тестов: папка данных во временном каталоге, уведомления в список.</summary>
internal sealed class TestModuleHost(string root) : IModuleHost
{
    public List<(string Title, string Message)> Notifications { get; } = [];

    public Version ApplicationVersion { get; } = new(2, 0, 0);

    /// <summary>
    /// Creates the folder on demand and returns the same path for the same module id, so a second
    /// module instance given this host sees the first one's files.
    /// </summary>
    public string GetDataDirectory(string moduleId) => Directory.CreateDirectory(Path.Combine(root, moduleId)).FullName;

    /// <summary>
    /// No secret is ever stored, so modules always read null here.
    /// </summary>
    public string? ReadSecret(string moduleId, string secretName) => null;

    public void WriteSecret(string moduleId, string secretName, string value) { }

    public void DeleteSecret(string moduleId, string secretName) { }

    public void ShowNotification(string title, string message, string? actionUrl = null) => Notifications.Add((title, message));

    public void OpenUrl(string url) { }

    public void Log(ModuleLogLevel level, string source, string message, Exception? exception = null) { }
}

/// <summary>Временная папка, удаляемая после теста.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A new GUID-named folder is created under the system temp path for every instance, so
    /// parallel tests never share one.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralredex-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        // Only IOException is swallowed, so a folder still locked by a running process is left
        // behind rather than failing the test.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
