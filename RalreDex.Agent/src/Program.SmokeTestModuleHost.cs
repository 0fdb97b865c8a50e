/*
 * Implements the module host for smoke tests: data directories sit under a per-instance temp
 * folder, secrets live only in memory, and notifications, URLs and logging are ignored. Call
 * Cleanup after use to remove the folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RalreDex.Agent.Extensibility;

namespace RalreDex.Agent;

internal static partial class Program
{
    private sealed class SmokeTestModuleHost : IModuleHost
    {
        private readonly string _root;
        /// <summary>
        /// Keying by module and name lets two modules reuse a secret name without clashing.
        /// </summary>
        private readonly Dictionary<(string ModuleId, string SecretName), string> _secrets;

        public SmokeTestModuleHost()
        {
            _root = Path.Combine(Path.GetTempPath(), $"ralredex-module-test-{Guid.NewGuid():N}");
            _secrets = [];
        }

        public Version ApplicationVersion => new(1, 1, 0);
        public string GetDataDirectory(string moduleId)
        {
            // Created on every call, so callers always get an existing directory.
            var dir = Path.Combine(_root, moduleId);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public string ReadSecret(string moduleId, string secretName)
        {
            // A missing secret reads as an empty string instead of throwing.
            return _secrets.TryGetValue((moduleId, secretName), out var value) ? value : string.Empty;
        }

        public void WriteSecret(string moduleId, string secretName, string value) => _secrets[(moduleId, secretName)] = value;
        public void DeleteSecret(string moduleId, string secretName) => _secrets.Remove((moduleId, secretName));
        public void ShowNotification(string title, string message, string? actionUrl = null)
        {
        }

        public void OpenUrl(string url)
        {
        }

        public void Log(ModuleLogLevel level, string source, string message, Exception? exception = null)
        {
        }

        public void Cleanup()
        {
            // Deletion errors are swallowed, so Cleanup never throws.
            try { if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true); } catch { }
        }
    }
}
