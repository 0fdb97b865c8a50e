/*
 * Downloads, verifies and installs an update over the agent's install folder, and rolls it back if
 * installing or restarting fails. ExecuteAsync first fetches the manifest and package
 * (DownloadVerifiedPackageAsync, Verify), unpacks the package into staging (Extract), writes the
 * ready file and waits for the agent to exit. Only then does it touch the install folder: Backup,
 * copy the staged files, write the stamp, and optionally start the new agent and wait for its
 * post-ready signal. A failure in that stage goes to Rollback, and the outcome is thrown as
 * UpdateRolledBackException. The work folder is removed at the end unless files could not be
 * restored.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace RalreDex.Updater;

/// <summary>
/// The part of the update manifest the updater uses: the agent's fields plus the package URL,
/// the SHA-256 of the zip bytes and their RSA PKCS#1 v1.5 SHA-256 signature.
/// </summary>
internal sealed record UpdateManifest(
    [property: JsonPropertyName("updateAvailable")] bool UpdateAvailable,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("packageUrl")] string? PackageUrl,
    [property: JsonPropertyName("packageSha256")] string? PackageSha256,
    [property: JsonPropertyName("packageSignature")] string? PackageSignature);

/// <summary>
/// Serialized by WriteStatus into update-status.json; this code writes the states "installed",
/// "rollback" and "error".
/// </summary>
internal sealed record UpdateStatus(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("changedAt")] DateTimeOffset ChangedAt);

/// <summary>
/// Read from the post-ready file; it is accepted only when State is "ready" and ProcessId equals
/// the id of the agent this run started.
/// </summary>
internal sealed record PostReadySignal(
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("processId")] int ProcessId);

internal sealed class UpdateRun(UpdateOptions options)
{
    // Download, staging and backup live in the updater's own temp run folder and are removed at
    // the end, so only the agent's two files (this exe and the ready file) remain there.
    private readonly string _workRoot = Path.Combine(AppContext.BaseDirectory, "work");

    /// <summary>
    /// Unlike the work folder, this folder is in the install directory and keeps
    /// last-successful.txt and update-status.json after the run.
    /// </summary>
    private string StateDirectory => Path.Combine(options.InstallDirectory, ".ralredex-update");

    public async Task ExecuteAsync()
    {
        // Becomes true only when a rollback could not restore files, so the finally block keeps
        // the backup on disk.
        var keepWork = false;
        try
        {
            // Up to the parent wait, the old agent is still running and the install folder is
            // untouched, so failures here just propagate and Program returns 1.
            var (version, package) = await DownloadVerifiedPackageAsync();
            var staged = Extract(package, Path.Combine(_workRoot, "staging"));
            // The ready file carries the verified version to the agent, which is then expected to
            // exit.
            if (options.ReadyFile is not null) File.WriteAllText(options.ReadyFile, version);
            // Throws after two minutes if the agent is still running; the install folder is still
            // unchanged then.
            WaitForParentExit();

            // From here on the agent has exited: any failure restores the backup and starts the
            // old agent again.
            var backup = new UpdateBackup(options.InstallDirectory, Path.Combine(_workRoot, "backup"), []);
            // Stays null unless StartAgent succeeded, which tells Rollback whether there is a new
            // agent to kill.
            Process? agent = null;
            var stampPath = Path.Combine(StateDirectory, "last-successful.txt");
            // Read before any change so a rollback can either restore the old stamp or delete a
            // stamp that did not exist.
            var previousStamp = File.Exists(stampPath) ? File.ReadAllText(stampPath) : null;
            try
            {
                // Runs before any copy, so every installed file that gets overwritten already has
                // a copy in the backup.
                Backup(staged, backup);
                foreach (var file in staged)
                {
                    var target = Path.Combine(options.InstallDirectory, file.RelativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Overwrites existing files; installed files that are not in the package stay
                    // as they are.
                    File.Copy(file.SourcePath, target, true);
                }
                // The restarted agent shows this time in its version line, so it is written before the
                // start and put back on rollback.
                Directory.CreateDirectory(StateDirectory);
                File.WriteAllText(stampPath, DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                if (options.RestartAfterUpdate)
                {
                    // With a post-ready file, the new agent must confirm its start, and a failure
                    // to do so rolls the update back.
                    agent = StartAgent(options.PostReadyFile);
                    if (options.PostReadyFile is not null) WaitForPostReady(agent);
                }
            }
            catch (Exception exception)
            {
                var recovery = Rollback(backup, agent, exception);
                // The stamp is put back after the files, so the old agent sees its previous time
                // again.
                if (previousStamp is null) File.Delete(stampPath);
                else File.WriteAllText(stampPath, previousStamp);
                keepWork = !recovery.FilesRestored;
                TryWriteStatus(recovery.FilesRestored ? "rollback" : "error", version);
                // The third argument is true when the old agent runs again or no restart was asked
                // for; Program returns 3 only when both flags are true, otherwise 4.
                throw new UpdateRolledBackException(recovery.Message, recovery.FilesRestored,
                    recovery.AgentRunning || !options.RestartAfterUpdate, recovery.Exception);
            }
            finally
            {
                // Releases only the process handle; a started agent keeps running.
                agent?.Dispose();
            }

            // Reached only after the inner block succeeded; from here on nothing is rolled back.
            WriteStatus("installed", version);
            if (options.PostReadyFile is not null) File.Delete(options.PostReadyFile);
        }
        finally
        {
            // A backup that could not be put back is kept for manual recovery.
            if (!keepWork) TryDeleteDirectory(_workRoot);
        }
    }

    private async Task<(string Version, byte[] Package)> DownloadVerifiedPackageAsync()
    {
        // The agent's DpapiSecretStore protects the token for the current user without entropy.
        var token = Encoding.UTF8.GetString(ProtectedData.Unprotect(
            File.ReadAllBytes(options.TokenFile), null, DataProtectionScope.CurrentUser)).Trim();
        // With redirects off, a 3xx answer is not a success code, so GetBytesAsync throws instead
        // of following it. The timeout applies to each request.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("RalreDex-Updater/2.0");

        var manifestUrl = $"{options.ServerUrl}/api/v1/updates/{Uri.EscapeDataString(options.Product)}/{Uri.EscapeDataString(options.Channel)}/manifest" +
            $"?currentVersion={Uri.EscapeDataString(options.CurrentVersion)}&platform={Uri.EscapeDataString(options.Platform)}";
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(await GetBytesAsync(client, new Uri(manifestUrl)));
        // Only a version strictly newer than the installed one is taken.
        if (manifest is not { UpdateAvailable: true } ||
            !Version.TryParse(manifest.Version?.Trim(), out var target) ||
            !Version.TryParse(options.CurrentVersion, out var current) || target <= current)
            throw new InvalidOperationException("Сервер не предлагает версию новее установленной.");
        // The package URL follows the same rule as --server: HTTPS, or HTTP on a loopback host.
        if (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var packageUri) ||
            packageUri.Scheme != Uri.UriSchemeHttps && !(packageUri.Scheme == Uri.UriSchemeHttp && packageUri.IsLoopback))
            throw new InvalidOperationException("Сервер указал недопустимый адрес пакета обновления.");

        // Fetched with the same client, so the bearer token and user agent headers are sent again.
        var package = await GetBytesAsync(client, packageUri);
        Verify(package, manifest);
        // The null-forgiving operator holds because Version.TryParse succeeded on this value
        // above.
        return (manifest.Version!.Trim(), package);
    }

    private static async Task<byte[]> GetBytesAsync(HttpClient client, Uri uri)
    {
        using var response = await client.GetAsync(uri);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Сервер обновлений вернул ошибку HTTP {(int)response.StatusCode}.");
        return await response.Content.ReadAsByteArrayAsync();
    }

    private void Verify(byte[] package, UpdateManifest manifest)
    {
        // Convert.ToHexString gives upper-case hex, so the comparison ignores case; a missing hash
        // never matches and fails.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(package)), manifest.PackageSha256?.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Контрольная сумма пакета обновления не совпадает.");
        using var reader = new StringReader(File.ReadAllText(options.PublicKeyFile));
        // Only a public key passes this pattern; an empty file gives null, and a PEM private key
        // yields a key pair object, so both fail.
        if (new PemReader(reader).ReadObject() is not AsymmetricKeyParameter { IsPrivate: false } key)
            throw new InvalidDataException("Файл ключа обновлений не содержит открытый ключ.");
        var verifier = SignerUtilities.GetSigner("SHA256withRSA");
        verifier.Init(false, key);
        verifier.BlockUpdate(package, 0, package.Length);
        byte[] signature;
        // A missing or malformed Base64 signature becomes an empty array, which the next check
        // rejects.
        try { signature = Convert.FromBase64String(manifest.PackageSignature ?? string.Empty); }
        catch (FormatException) { signature = []; }
        if (signature.Length == 0 || !verifier.VerifySignature(signature))
            throw new InvalidDataException("Подпись пакета обновления не прошла проверку.");
    }

    private List<StagedFile> Extract(byte[] package, string stagingRoot)
    {
        // The trailing separator keeps a sibling such as staging2 from passing the prefix check
        // below.
        var root = Path.GetFullPath(stagingRoot) + Path.DirectorySeparatorChar;
        var staged = new List<StagedFile>();
        using var archive = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            // Directory entries have an empty Name and are skipped; their folders are created from
            // the file paths.
            if (entry.Name.Length == 0) continue;
            // No entry may resolve outside the staging folder ("../x", absolute paths).
            var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            // For example "../x.dll" resolves to work\x.dll, which lacks the staging prefix and is
            // rejected.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Пакет обновления содержит недопустимый путь «{entry.FullName}».");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, true);
            // Keeps the full staged path for copying and the part after the root, such as
            // lib\a.dll on Windows, as the install-relative path.
            staged.Add(new StagedFile(target, target[root.Length..]));
        }
        // The executable must sit at the package root, because only a relative path equal to its
        // name counts.
        if (!staged.Any(file => string.Equals(file.RelativePath, options.ExecutableName, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException($"Пакет обновления не содержит {options.ExecutableName}.");
        return staged;
    }

    private void WaitForParentExit()
    {
        // 0 means no parent process to wait for.
        if (options.ParentProcessId == 0) return;
        Process parent;
        // An ArgumentException means no process has that id any more, so the agent is treated as
        // already gone.
        try { parent = Process.GetProcessById(options.ParentProcessId); }
        catch (ArgumentException) { return; }
        // Mono cannot WaitForExit a process it did not start, so the exit is polled.
        var deadline = DateTime.UtcNow.AddMinutes(2);
        using (parent)
            while (!parent.HasExited)
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("RalreDex Agent не завершился за 2 минуты; обновление не установлено.");
                // Polling every 250 ms gives up to about 480 checks before the two-minute
                // deadline.
                Thread.Sleep(250);
            }
    }

    private static void Backup(List<StagedFile> staged, UpdateBackup backup)
    {
        // Each file is listed only once its copy exists, so a rollback never restores a missing copy.
        foreach (var file in staged)
        {
            var installed = Path.Combine(backup.InstallRoot, file.RelativePath);
            var existed = File.Exists(installed);
            if (existed)
            {
                var copy = Path.Combine(backup.BackupRoot, file.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(installed, copy, true);
            }
            // Files that did not exist are listed too, so a rollback deletes them rather than
            // leaving new files behind.
            backup.Files.Add(new BackupFile(file.RelativePath, existed));
        }
    }

    private Process StartAgent(string? postReadyFile)
    {
        // Mono starts a managed .exe through its own runtime, so the agent is started directly on
        // both platforms.
        var startInfo = new ProcessStartInfo(Path.Combine(options.InstallDirectory, options.ExecutableName))
        {
            UseShellExecute = false,
            WorkingDirectory = options.InstallDirectory,
            Arguments = postReadyFile is null ? string.Empty : "--post-ready-file \"" + postReadyFile + "\""
        };
        // Process.Start can return null, which is turned into an exception so the caller rolls
        // back.
        return Process.Start(startInfo) ?? throw new InvalidOperationException("Не удалось запустить RalreDex Agent.");
    }

    private void WaitForPostReady(Process agent)
    {
        var deadline = DateTime.UtcNow + options.PostReadyTimeout;
        while (DateTime.UtcNow < deadline)
        {
            // The exit is read before the file, so a signal written just before exiting still counts.
            var exited = agent.HasExited;
            if (File.Exists(options.PostReadyFile))
            {
                // The first time the file exists it decides the outcome: a matching ready signal
                // returns, anything else throws.
                var signal = JsonSerializer.Deserialize<PostReadySignal>(File.ReadAllText(options.PostReadyFile!));
                if (signal is { State: "ready" } && signal.ProcessId == agent.Id) return;
                throw new InvalidDataException("Новая версия RalreDex Agent записала неверный сигнал готовности.");
            }
            if (exited)
                throw new InvalidOperationException($"Новая версия RalreDex Agent завершилась при запуске (код {agent.ExitCode}).");
            Thread.Sleep(250);
        }
        throw new TimeoutException("Новая версия RalreDex Agent не подтвердила запуск.");
    }

    private RollbackRecovery Rollback(UpdateBackup backup, Process? agent, Exception failure)
    {
        // Each rollback step catches its own errors so one failure does not stop the remaining
        // steps.
        try
        {
            if (agent is { HasExited: false })
            {
                agent.Kill();
                // Waits up to 10 seconds so the new agent releases its files before they are
                // restored.
                agent.WaitForExit(10_000);
            }
        }
        catch { }
        // Turns false if any single file fails, but the loop still tries all remaining files.
        var restored = true;
        foreach (var file in backup.Files)
        {
            try
            {
                var installed = Path.Combine(backup.InstallRoot, file.RelativePath);
                if (file.PreviouslyExisted) File.Copy(Path.Combine(backup.BackupRoot, file.RelativePath), installed, true);
                else if (File.Exists(installed)) File.Delete(installed);
            }
            catch { restored = false; }
        }
        var running = false;
        // The old agent is started only when every file is back; disposing the handle leaves it
        // running.
        if (options.RestartAfterUpdate && restored)
        {
            try
            {
                using var old = StartAgent(null);
                running = true;
            }
            catch { }
        }
        // When files are not restored the message names the backup folder, which keepWork keeps on
        // disk.
        var message = restored
            ? "Обновление не установлено: " + failure.Message + " Прежняя версия восстановлена."
            : "Обновление не установлено, и прежние файлы восстановить не удалось: " + failure.Message +
              " Резервная копия: " + backup.BackupRoot;
        return new RollbackRecovery(message, restored, running, failure);
    }

    private void WriteStatus(string status, string version)
    {
        Directory.CreateDirectory(StateDirectory);
        // Overwrites the previous status each time, with the change time in UTC.
        File.WriteAllText(Path.Combine(StateDirectory, "update-status.json"),
            JsonSerializer.Serialize(new UpdateStatus(status, version, DateTimeOffset.UtcNow)));
    }

    private void TryWriteStatus(string status, string version)
    {
        // Used on the failure path so a status write error cannot replace the update error being
        // reported.
        try { WriteStatus(status, version); }
        catch { }
    }

    private static void TryDeleteDirectory(string path)
    {
        // Recursive delete; errors are ignored because this cleanup runs in a finally block.
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch { }
    }
}
