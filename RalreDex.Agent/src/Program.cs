/*
 * Routes the process by command-line switch: installer configuration modes, smoke and diagnostic
 * tests, or the normal tray application. The first three configuration modes (argument-driven,
 * JSON over standard input, and the pending-pairing lookup) run only while holding a per-session
 * configuration mutex. They load AppConfig through ConfigStore, apply the request, open local
 * storage once as a preflight, optionally enroll or activate pairing through PlatformApiClient,
 * reset feed state on an identity change and then save once. Pairing keeps an encrypted activation
 * attempt between runs so a retry reuses the same identifier. That attempt is cleared after a
 * committed configuration (and the parent's ACK when one is required) or after a definitive server
 * rejection. Each mode reports its outcome as a numeric exit code.
 */
using RalreDex.Agent.Extensibility;
using RalreDex.Agent.Modules;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace RalreDex.Agent;

static partial class Program
{
    /// <summary>
    /// Windows Forms message boxes, the tray icon and the forms built by the test modes all run on
    /// this thread, which needs a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main()
    {
        // Element 0 is the executable path, so it is dropped here; the smoke-test checks further
        // down search the full array instead. Switches are matched exactly and case-insensitively.
        // The first matching branch wins, so the order of these checks decides which mode runs
        // when several switches are given.
        var arguments = Environment.GetCommandLineArgs().Skip(1).ToArray();
        // This is checked before the plain JSON switch. Because matching is exact, the order only
        // matters when both switches are present, and then the acknowledged form wins.
        if (arguments.Any(a => a.Equals("--configure-install-json-stdin-ack", StringComparison.OrdinalIgnoreCase)))
            return RunExclusiveConfiguration(() =>
                ConfigureInstallationFromJsonAsync(true).GetAwaiter().GetResult());
        if (arguments.Any(a => a.Equals("--configure-install-json-stdin", StringComparison.OrdinalIgnoreCase)))
            return RunExclusiveConfiguration(() =>
                ConfigureInstallationFromJsonAsync(false).GetAwaiter().GetResult());
        if (arguments.Any(a => a.Equals("--pending-pairing-preview-json-stdin", StringComparison.OrdinalIgnoreCase)))
            return RunExclusiveConfiguration(() =>
                ReadPendingPairingPreviewAsync().GetAwaiter().GetResult());
        // In this mode the values come from other "--name value" or "--name=value" arguments, read
        // by ArgumentValue. The mode switch itself must appear bare.
        if (arguments.Any(a => a.Equals("--configure-install", StringComparison.OrdinalIgnoreCase)))
            return RunExclusiveConfiguration(() => ConfigureInstallationAsync(arguments).GetAwaiter().GetResult());
        if (Environment.GetCommandLineArgs().Any(a => a.Equals("--smoke-test", StringComparison.OrdinalIgnoreCase)))
            return RunSmokeTest();
        // Returns exit code 21 on failure, the same code the configuration paths use for a failed
        // local-storage preflight.
        if (Environment.GetCommandLineArgs().Any(a => a.Equals("--local-storage-smoke-test", StringComparison.OrdinalIgnoreCase)))
            return LocalStorageService.RunSmokeTest() ? 0 : 21;
        if (Environment.GetCommandLineArgs().Any(a => a.Equals("--module-smoke-test", StringComparison.OrdinalIgnoreCase)))
            return RunModuleSmokeTest();
        if (Environment.GetCommandLineArgs().Any(a => a.Equals("--ui-smoke-test", StringComparison.OrdinalIgnoreCase)))
            return RunUiSmokeTest();
        if (Environment.GetCommandLineArgs().Any(a => a.Equals("--notification-test", StringComparison.OrdinalIgnoreCase)))
            return RunNotificationTest();
        if (Environment.GetCommandLineArgs().Any(a => a.Equals("--connection-test", StringComparison.OrdinalIgnoreCase)))
            return RunConnectionTestAsync().GetAwaiter().GetResult();
        if (arguments.Any(a => a.Equals("--pairing-state-smoke-test", StringComparison.OrdinalIgnoreCase)))
            return RunPairingStateSmokeTest();
        if (arguments.Any(a => a.Equals("--pairing-heartbeat-smoke-test", StringComparison.OrdinalIgnoreCase)))
            return RunPairingHeartbeatSmokeTestAsync().GetAwaiter().GetResult();

        // Runs only on a normal launch, before the single-instance check, so even a second
        // instance that exits at once still removes finished updater folders. It never throws.
        TryCleanupStaleUpdaterDirectories();
        // The mutex is created already owned. The Local namespace limits it to the current logon
        // session. The using declaration keeps it held until Main returns, which happens only
        // after Application.Run ends.
        using var singleInstance = new Mutex(true, "Local\\RalreDex.Agent.SingleInstance", out var firstInstance);
        if (!firstInstance)
        {
            // A duplicate launch only shows an informational box and exits with 0, so it is not
            // reported as an error.
            MessageBox.Show("RalreDex Agent уже запущен. Найдите значок приложения рядом с часами.",
                "RalreDex Agent", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        // Must run before the context is built, because TrayApplicationContext creates UI objects.
        ApplicationConfiguration.Initialize();
        var context = new TrayApplicationContext();
        // When a ready file is requested, it must be written before the message loop starts. If
        // writing fails, the context is shut down and the process exits with 12 instead of
        // running.
        var postUpdateReadyPath = ArgumentValue(arguments, "post-ready-file");
        if (!string.IsNullOrWhiteSpace(postUpdateReadyPath)
            && !TrySignalPostUpdateReady(postUpdateReadyPath))
        {
            UpdateCheckLog.Write("post-update-ready-error reason=signal-failed");
            context.ShutdownForFailedStartup();
            return 12;
        }
        Application.Run(context);
        return 0;
    }

    /// <summary>
    /// Uses a mutex that is not owned at creation, and WaitOne(0) tries to take it without waiting.
    /// An AbandonedMutexException still gives ownership to this thread, so a configuration run that
    /// died does not lock out later runs. A concurrent run gets 26 immediately. The mutex is
    /// released only when it was acquired, because releasing a mutex this thread does not own
    /// throws.
    /// </summary>
    private static int RunExclusiveConfiguration(Func<int> action)
    {
        using var mutex = new Mutex(false, "Local\\RalreDex.Agent.ConfigureInstallation");
        var owned = false;
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        try { return owned ? action() : 26; }
        finally
        {
            if (owned) mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Looks only at the first level under the temp Updater folder and counts the directories that
    /// were actually removed. It logs only when that count is positive, and swallows every
    /// exception so startup cannot fail here.
    /// </summary>
    private static void TryCleanupStaleUpdaterDirectories()
    {
        try
        {
            var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "RalreDex", "Updater"));
            if (!Directory.Exists(root)) return;
            var removed = 0;
            foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
                if (TryCleanupUpdaterRunDirectory(directory)) removed++;
            if (removed > 0) UpdateCheckLog.Write($"updater-temp-cleanup removed={removed}");
        }
        catch { }
    }

    /// <summary>
    /// Refuses unless the directory exists, its name is a run name, it is not a reparse point and
    /// its parent is exactly the Updater root (compared case-insensitively). This means a junction,
    /// a nested path or a differently named folder is never touched. Every exception becomes false.
    /// </summary>
    internal static bool TryCleanupUpdaterRunDirectory(string directory)
    {
        try
        {
            var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "RalreDex", "Updater"));
            var full = new DirectoryInfo(Path.GetFullPath(directory));
            if (!full.Exists
                || !IsUpdaterRunDirectoryName(full.Name)
                || full.Attributes.HasFlag(FileAttributes.ReparsePoint)
                || !string.Equals(full.Parent?.FullName, root, StringComparison.OrdinalIgnoreCase))
                return false;

            var updater = Path.Combine(full.FullName, "RalreDex.Updater.exe");
            // An in-use/log/foreign file must not make startup fail or delete an
            // unrelated user-selected directory. Remove only the isolated updater
            // helper, then remove sentinel evidence only when no children remain.
            if (File.Exists(updater) && !CanDeleteUpdaterFile(updater)) return false;
            // A missing helper counts as deleted, so a run folder that holds only the ready marker
            // can still be removed.
            if (!TryDeleteKnownUpdaterFile(updater)) return false;
            // The result is ignored on purpose: if the marker remains, the emptiness check below
            // keeps the directory.
            TryDeleteKnownUpdaterFile(Path.Combine(full.FullName, "prepared.ready"));
            // DirectoryInfo caches its state, so it is refreshed before existence and the reparse
            // flag are checked again after the deletions.
            full.Refresh();
            if (!full.Exists || full.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            // Any remaining file or subfolder, such as a log or a foreign file, keeps the
            // directory. The non-recursive Delete would also throw on a non-empty folder, which
            // would end in false.
            if (Directory.EnumerateFileSystemEntries(full.FullName, "*").Any()) return false;
            Directory.Delete(full.FullName, false);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch { return false; }
    }

    /// <summary>
    /// Splits at the first hyphen. The prefix must parse as a positive integer and the rest must be
    /// a GUID in "N" form, which is 32 hex digits with no hyphens. For example, "4120-" followed by
    /// 32 hex digits passes; "0-…" fails because pid is 0; "-…" fails because the separator index
    /// is 0; a hyphenated GUID fails the exact format.
    /// </summary>
    private static bool IsUpdaterRunDirectoryName(string name)
    {
        var separator = name.IndexOf('-');
        return separator > 0
            && int.TryParse(name[..separator], out var pid)
            && pid > 0
            && Guid.TryParseExact(name[(separator + 1)..], "N", out _);
    }

    /// <summary>
    /// Opening with FileShare.None fails while any other handle to the file is open, for example
    /// while the helper is still running, so success shows the file is free. The stream is closed
    /// at once. Reparse points and directories are rejected. A file that disappears meanwhile
    /// surfaces as an IOException and gives false.
    /// </summary>
    private static bool CanDeleteUpdaterFile(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if (attributes.HasFlag(FileAttributes.ReparsePoint)
                || attributes.HasFlag(FileAttributes.Directory)) return false;
            using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// An absent file counts as success. Reparse points and directories are refused. After
    /// File.Delete the file's existence is checked again, so true means the file is really gone.
    /// </summary>
    private static bool TryDeleteKnownUpdaterFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return true;
            var attributes = File.GetAttributes(path);
            if (attributes.HasFlag(FileAttributes.ReparsePoint)
                || attributes.HasFlag(FileAttributes.Directory)) return false;
            File.Delete(path);
            return !File.Exists(path);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Writes a JSON marker with state, version, process id and UTC completion time. The text goes
    /// to a uniquely named temporary sibling, which is then moved over the target with overwrite,
    /// so a reader sees either the old file or the complete new one. Any failure returns false, and
    /// the finally block removes a temporary file left behind.
    /// </summary>
    private static bool TrySignalPostUpdateReady(string path)
    {
        string? temporary = null;
        try
        {
            var safeRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".ralredex-update"));
            var requested = Path.GetFullPath(path);
            // The separator is appended so that a sibling such as ".ralredex-update-x" cannot pass
            // the prefix check. The ready file must sit inside the ".ralredex-update" folder under
            // the application base directory.
            if (!requested.StartsWith(safeRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return false;
            // The requested path lies strictly inside safeRoot, so its parent is safeRoot or a
            // folder below it, and this creates it if needed.
            Directory.CreateDirectory(Path.GetDirectoryName(requested)!);
            temporary = requested + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
            var payload = JsonSerializer.Serialize(
                new { state = "ready", version, processId = Environment.ProcessId, completedAt = DateTimeOffset.UtcNow });
            File.WriteAllText(temporary, payload);
            // After a successful move the temporary file no longer exists, so the cleanup in
            // finally finds nothing to delete.
            File.Move(temporary, requested, true);
            UpdateCheckLog.Write("post-update-ready version=" + version);
            return true;
        }
        catch { return false; }
        finally
        {
            if (!string.IsNullOrWhiteSpace(temporary))
            {
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Each option changes the loaded configuration only when it is present and not blank; absent
    /// options keep their saved values. The secret-including clone taken first lets FeedState
    /// compare identity before and after. Bad numbers, booleans or passwords return 17 before Save,
    /// a failed storage preflight returns 21, and any other exception, including a failed
    /// enrollment, returns 8.
    /// </summary>
    private static async Task<int> ConfigureInstallationAsync(string[] arguments)
    {
        try
        {
            var store = new ConfigStore();
            var config = store.Load();
            var previousConfig = config.Clone(includeSecrets: true);
            var role = ArgumentValue(arguments, "role");
            // Only the exact, case-sensitive values "workplace" and "director" are accepted; any
            // other value is ignored without an error.
            if (role is "workplace" or "director") config.UserRole = role;
            var siteUrl = ArgumentValue(arguments, "site-url");
            if (!string.IsNullOrWhiteSpace(siteUrl)) config.SiteUrl = siteUrl.Trim();
            var controlUrl = ArgumentValue(arguments, "control-url");
            if (!string.IsNullOrWhiteSpace(controlUrl)) config.ControlPanelUrl = controlUrl.Trim();
            var updateServer = ArgumentValue(arguments, "update-server");
            if (!string.IsNullOrWhiteSpace(updateServer))
                config.UpdateServerUrl = updateServer.TrimEnd('/');
            var organization = ArgumentValue(arguments, "organization-code");
            if (!string.IsNullOrWhiteSpace(organization)) config.OrganizationCode = organization.Trim();
            var channel = ArgumentValue(arguments, "update-channel");
            if (!string.IsNullOrWhiteSpace(channel))
                config.UpdateChannel = channel.Trim().ToLowerInvariant();
            var workplaceMode = ArgumentValue(arguments, "workplace-mode");
            if (!string.IsNullOrWhiteSpace(workplaceMode))
                config.WorkplaceMode = WorkplaceModes.Normalize(workplaceMode);
            // Applied after the mode argument, so a director, whether named by this run or already
            // in the saved configuration, always ends up in personal mode.
            if (config.UserRole == "director") config.WorkplaceMode = "personal";
            var physicalWorkstation = ArgumentValue(arguments, "physical-workstation-id");
            if (!string.IsNullOrWhiteSpace(physicalWorkstation))
                config.PhysicalWorkstationId = physicalWorkstation.Trim();
            var profileLabel = ArgumentValue(arguments, "profile-label");
            if (!string.IsNullOrWhiteSpace(profileLabel))
                config.WorkplaceProfileLabel = profileLabel.Trim();
            var expectedEmployeeCount = ArgumentValue(arguments, "expected-employee-count");
            if (!string.IsNullOrWhiteSpace(expectedEmployeeCount))
            {
                // A non-integer returns 17 before anything is saved. A valid value is clamped, so
                // 0 becomes 1 and 80 becomes 50.
                if (!int.TryParse(expectedEmployeeCount, out var count)) return 17;
                config.ExpectedEmployeeCount = Math.Clamp(count, 1, 50);
            }
            // The retention, archive and secret options are read only when this option is given;
            // without it they are ignored.
            var localStorageEnabled = ArgumentValue(arguments, "local-storage-enabled");
            if (!string.IsNullOrWhiteSpace(localStorageEnabled))
            {
                if (!bool.TryParse(localStorageEnabled, out var enabled)) return 17;
                config.LocalStorageEnabled = enabled;
                var days = ArgumentValue(arguments, "local-storage-retention-days");
                if (!string.IsNullOrWhiteSpace(days))
                {
                    if (!int.TryParse(days, out var retentionDays)) return 17;
                    // For example, 5000 is clamped to 3650 and -3 to 1.
                    config.LocalStorageRetentionDays = Math.Clamp(retentionDays, 1, 3650);
                }
                var archive = ArgumentValue(arguments, "local-storage-daily-archive");
                if (!string.IsNullOrWhiteSpace(archive))
                {
                    if (!bool.TryParse(archive, out var daily)) return 17;
                    config.LocalStorageDailyArchive = daily;
                }
                if (enabled && arguments.Any(value => value.Equals("--local-storage-secret-stdin", StringComparison.OrdinalIgnoreCase)))
                {
                    // Read the initialization secret from input, never from argv, so it
                    // does not appear in process listings or setup logs.
                    var password = await Console.In.ReadLineAsync() ?? string.Empty;
                    // The line is used exactly as read, without trimming, so a trailing space
                    // fails the no-whitespace rule and the run returns 17.
                    if (!IsAcceptableLocalStoragePassword(password)) return 17;
                    config.LocalStoragePassword = password;
                }
                // Enabling storage needs either a new password or one already loaded from the
                // store; otherwise the run returns 17.
                if (enabled && string.IsNullOrEmpty(config.LocalStoragePassword)) return 17;
            }
            // This tests the resulting configuration, so storage that was already enabled is
            // validated and its password written again even when no storage option was passed.
            if (config.LocalStorageEnabled)
            {
                try
                {
                    // Open the database first so a file from an unsupported
                    // storage version is rejected before the password is written.
                    using var validate = new LocalStorageService();
                    validate.Configure(config, true);
                    // The password is written separately from, and before, the Save below; it is
                    // written only after the storage opened with this configuration.
                    store.WriteLocalStoragePassword(config.LocalStoragePassword);
                }
                catch { return 21; }
            }
            // Enrollment uses the values after all argument overrides above, including the forced
            // personal mode for a director.
            var token = ArgumentValue(arguments, "enrollment-token");
            if (!string.IsNullOrWhiteSpace(token))
            {
                var enrollment = await PlatformApiClient.EnrollAsync(
                    config.UpdateServerUrl, config.OrganizationCode, token, config.UpdateChannel,
                    config.UserRole, config.WorkplaceMode, config.PhysicalWorkstationId,
                    config.WorkplaceProfileLabel, config.ExpectedEmployeeCount);
                ApplyEnrollment(config, enrollment);
            }
            // As the smoke test below checks, a change of ApiKey or DeviceToken alone keeps the
            // appointment and lead baselines.
            FeedState.ResetIfIdentityChanged(previousConfig, config);
            store.Save(config);
            return 0;
        }
        catch
        {
            return 8;
        }
    }

    /// <summary>
    /// Unlike the argument mode, every configuration field is taken from one JSON request. It then
    /// performs pairing activation by code, token enrollment, or neither. When acknowledgement is
    /// required, it waits for the parent's reply after printing the committed summary. Exit codes:
    /// 17 invalid request, 18 no resumable attempt or definitive rejection, 19 transient network
    /// failure or cancellation, 21 storage preflight, 22 missing acknowledgement, 8 anything else.
    /// </summary>
    private static async Task<int> ConfigureInstallationFromJsonAsync(bool requireParentAcknowledgement)
    {
        ConfigStore? pairingStore = null;
        var pairingCodeForFailure = string.Empty;
        try
        {
            // The legacy exchange reads until EOF; the acknowledged form reads a
            // single line and later one acknowledgement after committing.
            var payloadText = requireParentAcknowledgement
                ? await Console.In.ReadLineAsync() ?? string.Empty
                : await Console.In.ReadToEndAsync();
            // The limit counts UTF-16 characters: 65,536 at most, and an empty payload is rejected
            // as well.
            if (payloadText.Length is > 64 * 1024 or 0) return 17;
            var request = JsonSerializer.Deserialize<SecureInstallConfigurationRequest>(
                payloadText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (request is null || !PlatformApiClient.TryNormalizeServerUrl(request.ApiUrl, out var apiUri)) return 17;
            var hasPairingCode = !string.IsNullOrWhiteSpace(request.PairingCode);
            var hasPreviewToken = !string.IsNullOrWhiteSpace(request.PreviewToken);
            var hasEnrollmentToken = !string.IsNullOrWhiteSpace(request.EnrollmentToken);
            // && binds tighter than ||, so two combinations are refused: a preview token without a
            // pairing code, and a pairing code together with an enrollment token.
            if (!hasPairingCode && hasPreviewToken
                || hasPairingCode && hasEnrollmentToken) return 17;
            // A shared code is valid only at RalreDex's canonical public activation
            // endpoint. Loopback HTTP is accepted solely for tests that isolate the
            // per-user configuration/DPAPI state; never use that state on a real PC.
            var canonicalPairingCode = hasPairingCode
                ? PairingCodeFormat.Normalize(request.PairingCode)
                : string.Empty;
            // Normalize yields an empty string for text it cannot parse, and such a code is
            // rejected.
            if (hasPairingCode && canonicalPairingCode == string.Empty) return 17;
            if (hasPairingCode && !PlatformApiClient.IsCanonicalPairingServer(apiUri)
                && !(ConfigStore.IsTestDataMode && apiUri.IsLoopback)) return 17;
            // Token enrollment needs an organization code. The pairing path takes organization
            // data from the server instead.
            if (hasEnrollmentToken && string.IsNullOrWhiteSpace(request.OrganizationCode)) return 17;
            // Only a supplied password is checked here. An empty one with storage enabled is
            // handled below, where a stored password may be used instead.
            if (request.LocalStorageEnabled && request.LocalStoragePassword.Length > 0
                && !IsAcceptableLocalStoragePassword(request.LocalStoragePassword))
                return 17;

            // Do not use UI Application.DoEvents() here: it would re-enter
            // tray-menu/update actions during this mutation.
            var store = new ConfigStore();
            // These are set before any network call, so the HttpRequestException handler can clear
            // the attempt for this code. Earlier returns have not touched any stored attempt.
            pairingStore = store;
            pairingCodeForFailure = canonicalPairingCode;
            ConfigStore.PairingActivationAttempt? activationAttempt = null;
            // A preview owns the UI authority. Once the server has already accepted
            // an exact code, a retry/recreation must not call preview again; it
            // recovers the encrypted, same-code activation attempt bound to its
            // API authority and preserves the original activation identifier.
            PendingPairingAuthority? pairingAuthority = null;
            var previewToken = request.PreviewToken;
            if (hasPairingCode)
            {
                // The attempt is keyed by the canonical code and the API authority, meaning
                // scheme, host and port. Recreating it for the same pair updates the preview token
                // and authority but keeps the identifier and device token, as the smoke test
                // checks.
                if (hasPreviewToken)
                {
                    pairingAuthority = request.ConfirmedPairingAuthority;
                    if (pairingAuthority is null || !pairingAuthority.IsValid()) return 17;
                    // One activation identifier is reused for every recreation of this
                    // still-unconfirmed preview. Keep the existing identifier when the
                    // same code and authority are submitted again.
                    activationAttempt = store.GetOrCreatePairingActivationAttempt(
                        canonicalPairingCode, apiUri.GetLeftPart(UriPartial.Authority),
                        request.PreviewToken, pairingAuthority);
                }
                else
                {
                    // Without a preview, the only way forward is to resume a stored attempt for
                    // this code and server. When there is none, or it lacks an authority, the run
                    // returns 18, and its stored preview token and authority are then used.
                    if (!store.TryGetPairingActivationAttempt(
                            canonicalPairingCode, apiUri.GetLeftPart(UriPartial.Authority),
                            out var retryAttempt) || retryAttempt.Authority is null)
                        return 18;
                    activationAttempt = retryAttempt;
                    pairingAuthority = retryAttempt.Authority;
                    previewToken = retryAttempt.PreviewToken;
                }
            }

            var config = store.Load();
            var previousConfig = config.Clone(includeSecrets: true);
            // Unlike the argument mode, these fields are overwritten even when the request leaves
            // them blank, except for the channel default on the next line.
            config.UpdateServerUrl = request.ApiUrl.TrimEnd('/');
            config.UpdateChannel = string.IsNullOrWhiteSpace(request.Channel)
                ? "stable" : request.Channel.Trim().ToLowerInvariant();
            config.OrganizationCode = request.OrganizationCode.Trim();
            // A pairing authority's role is used as given. Otherwise only the exact request value
            // "director" selects director, and anything else becomes workplace.
            config.UserRole = pairingAuthority?.Role ?? (request.Role == "director" ? "director" : "workplace");
            config.SiteUrl = (pairingAuthority?.SiteUrl ?? request.SiteUrl).Trim().TrimEnd('/');
            // The fixed control-panel address is chosen only when the pairing authority says
            // director; a director role that comes from the request alone keeps the request's
            // ControlUrl.
            config.ControlPanelUrl = pairingAuthority?.Role == "director"
                ? "https://admin.panel.example/"
                : request.ControlUrl.Trim();
            config.WorkplaceMode = config.UserRole == "director"
                ? "personal"
                : WorkplaceModes.Normalize(pairingAuthority?.WorkplaceMode ?? request.WorkplaceMode);
            config.PhysicalWorkstationId = request.PhysicalWorkstationId.Trim();
            config.WorkplaceProfileLabel = (pairingAuthority?.ProfileLabel ?? request.ProfileLabel).Trim();
            config.ExpectedEmployeeCount = WorkplaceModes.NormalizeEmployeeCount(
                config.WorkplaceMode,
                pairingAuthority?.ExpectedEmployeeCount ?? request.ExpectedEmployeeCount);
            config.LocalStorageEnabled = request.LocalStorageEnabled;
            config.LocalStorageRetentionDays = Math.Clamp(request.LocalStorageRetentionDays, 1, 3650);
            config.LocalStorageDailyArchive = request.LocalStorageDailyArchive;
            // Disabled storage clears the password; a supplied password replaces the loaded one;
            // when storage is enabled and the request has no password, the stored one is kept, or
            // the run returns 17 if there is none.
            if (!request.LocalStorageEnabled)
            {
                config.LocalStoragePassword = string.Empty;
            }
            else if (request.LocalStoragePassword.Length > 0)
            {
                config.LocalStoragePassword = request.LocalStoragePassword;
            }
            else if (string.IsNullOrEmpty(config.LocalStoragePassword))
            {
                // An upgrade to pairing/enrollment must not activate storage without
                // its separate protected local-data password.
                return 17;
            }
            // This opens storage without writing the password. The password is only stored by the
            // single Save below.
            if (config.LocalStorageEnabled)
            {
                try
                {
                    // Same preflight as the local-password install path: reject a future
                    // storage schema before pairing/enrollment can consume its one-use token.
                    using var validate = new LocalStorageService();
                    validate.Configure(config, true);
                }
                catch { return 21; }
            }

            PairingActivationResponse? activation = null;
            if (hasPairingCode)
            {
                // activationAttempt is never null here: the preview branch assigned it, and the
                // resume branch either assigned it or returned 18.
                activation = await PlatformApiClient.ActivatePairingAsync(
                    config.UpdateServerUrl, canonicalPairingCode, previewToken,
                    request.DeviceName, config.UpdateChannel,
                    activationAttempt!.ActivationAttemptId, activationAttempt.DeviceTokenHash);
                // Test data mode only: optionally pause before the configuration is committed.
                await PauseAfterPairingActivationForTestAsync();
                // Keep the server-generated identity and the already-saved DPAPI token
                // for this exact code. They match the resolved authority only after
                // the API accepts the confirmation.
                ApplyEnrollment(config, activation.Enrollment);
                // This must come after ApplyEnrollment, which sets the token from the enrollment
                // response. The attempt's device token, whose hash was sent in the activation
                // request, replaces it.
                config.DeviceToken = activationAttempt.DeviceToken;
                // The server's confirmed role and addresses replace the ones taken earlier from
                // the stored authority or the request.
                config.UserRole = activation.Role == "director" ? "director" : "workplace";
                config.SiteUrl = activation.SiteUrl.Trim();
                config.ControlPanelUrl = activation.ControlUrl.Trim();
                // ApplyEnrollment has just set the mode from the server response, so personal mode
                // is forced again for a director.
                if (config.UserRole == "director") config.WorkplaceMode = "personal";
            }
            else if (hasEnrollmentToken)
            {
                var enrollment = await PlatformApiClient.EnrollAsync(
                    config.UpdateServerUrl, config.OrganizationCode, request.EnrollmentToken, config.UpdateChannel,
                    config.UserRole, config.WorkplaceMode, config.PhysicalWorkstationId,
                    config.WorkplaceProfileLabel, config.ExpectedEmployeeCount);
                ApplyEnrollment(config, enrollment);
            }

            // One commit owns identity, state and secrets.
            FeedState.ResetIfIdentityChanged(previousConfig, config);
            store.Save(config);
            // The summary holds no device token or password. Without an activation the response
            // fields fall back to the configuration's values and the product list is empty.
            var committed = new
            {
                paired = hasPairingCode || hasEnrollmentToken,
                deviceId = config.DeviceId,
                responseOrganization = activation?.Organization ?? config.OrganizationCode,
                responseSiteName = activation?.SiteName ?? config.SiteUrl,
                siteUrl = config.SiteUrl,
                controlUrl = config.ControlPanelUrl,
                role = activation?.Role ?? config.UserRole,
                profileLabel = activation?.Label ?? config.WorkplaceProfileLabel,
                workplaceMode = config.WorkplaceMode,
                products = activation?.Products ?? new List<string>()
            };
            await Console.Out.WriteLineAsync(JsonSerializer.Serialize(committed));
            await Console.Out.FlushAsync();
            // The configuration is already saved at this point. A timeout after 30 seconds, end of
            // input (null) or any reply other than exact "ACK" returns 22 and keeps the pairing
            // attempt, so a later run without a preview can resume it.
            if (requireParentAcknowledgement)
            {
                // A committed configuration is not success yet: the parent process
                // must acknowledge it before the activation attempt is removed.
                using var acknowledgementTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                string? acknowledgement;
                try { acknowledgement = await Console.In.ReadLineAsync(acknowledgementTimeout.Token); }
                catch (OperationCanceledException) { return 22; }
                if (!string.Equals(acknowledgement, "ACK", StringComparison.Ordinal)) return 22;
            }
            // Clearing happens only when the stored attempt belongs to this code, so a newer
            // attempt for another code is not removed.
            if (hasPairingCode) store.ClearPairingActivationAttemptIfMatches(canonicalPairingCode);
            return 0;
        }
        catch (HttpRequestException failure)
        {
            // Only the exception message goes to standard error; the exit code below tells the
            // caller which case occurred.
            Console.Error.WriteLine(failure.Message);
            // 404, 409 and 410 count as final answers: the attempt is cleared and 18 returned.
            // Other statuses, or a failure with no status at all, return 19 and keep the attempt
            // for a retry.
            var definitiveRejection = failure.StatusCode is HttpStatusCode.NotFound
                or HttpStatusCode.Conflict or HttpStatusCode.Gone;
            // A code rejected before the server accepted its activation attempt is
            // non-retryable and must not remain as a hidden local resume state.
            if (definitiveRejection && pairingStore is not null
                && pairingCodeForFailure != string.Empty)
                pairingStore.ClearPairingActivationAttemptIfMatches(pairingCodeForFailure);
            return definitiveRejection ? 18 : 19;
        }
        catch (OperationCanceledException) { return 19; }
        catch { return 8; }
    }

    /// <summary>
    /// Reads one line of at most 4,096 characters, applies the same server rule as pairing, and
    /// prints the stored authority for the matching attempt in camelCase JSON. Every failure,
    /// including an exception, returns 23, and nothing is written to the store.
    /// </summary>
    private static async Task<int> ReadPendingPairingPreviewAsync()
    {
        try
        {
            var payloadText = await Console.In.ReadLineAsync() ?? string.Empty;
            if (payloadText.Length is 0 or > 4096) return 23;
            var request = JsonSerializer.Deserialize<PendingPairingLookupRequest>(
                payloadText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Precedence groups this as: no request, or an invalid URL, or a server that is
            // neither canonical nor loopback in test data mode.
            if (request is null || !PlatformApiClient.TryNormalizeServerUrl(
                    request.ApiUrl, out var apiUri)
                || !PlatformApiClient.IsCanonicalPairingServer(apiUri)
                    && !(ConfigStore.IsTestDataMode && apiUri.IsLoopback)) return 23;
            var canonicalCode = PairingCodeFormat.Normalize(request.PairingCode);
            if (canonicalCode == string.Empty) return 23;

            var store = new ConfigStore();
            // This read-only lookup exposes only the stored authority, never the
            // device token.
            if (!store.TryGetPairingActivationAttempt(
                    canonicalCode, apiUri.GetLeftPart(UriPartial.Authority), out var attempt)
                || attempt.Authority is null) return 23;
            await Console.Out.WriteLineAsync(JsonSerializer.Serialize(
                attempt.Authority,
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
            await Console.Out.FlushAsync();
            return 0;
        }
        catch
        {
            return 23;
        }
    }

    /// <summary>
    /// Does nothing outside test data mode, or when the variable is missing, not an integer, or not
    /// positive. Otherwise it delays up to 10,000 ms, so 25000 waits 10 seconds. The delay falls
    /// between server activation and the local Save.
    /// </summary>
    private static async Task PauseAfterPairingActivationForTestAsync()
    {
        if (!ConfigStore.IsTestDataMode) return;
        if (!int.TryParse(
                Environment.GetEnvironmentVariable("RALREDEX_AGENT_TEST_PAUSE_AFTER_ACTIVATION_MS"),
                out var milliseconds) || milliseconds <= 0) return;
        await Task.Delay(Math.Clamp(milliseconds, 1, 10_000));
    }

    /// <summary>
    /// Overwrites the identity, channel and update key from the server response. An empty
    /// workstation GUID falls back to the device id, and the employee count is clamped to 1–50, so
    /// 0 is stored as 1.
    /// </summary>
    private static void ApplyEnrollment(AppConfig config, EnrollDeviceResponse enrollment)
    {
        config.DeviceId = enrollment.DeviceId.ToString();
        config.DeviceToken = enrollment.DeviceToken;
        config.UpdateChannel = enrollment.Channel;
        config.UpdatePublicKeyPem = enrollment.PublicKeyPem;
        config.WorkplaceMode = WorkplaceModes.Normalize(enrollment.WorkplaceMode);
        config.PhysicalWorkstationId = enrollment.PhysicalWorkstationId == Guid.Empty
            ? enrollment.DeviceId.ToString()
            : enrollment.PhysicalWorkstationId.ToString();
        config.WorkplaceProfileLabel = enrollment.ProfileLabel;
        config.ExpectedEmployeeCount = Math.Clamp(enrollment.ExpectedEmployeeCount, 1, 50);
    }

    /// <summary>
    /// The "--name=value" form wins and uses the first match. Otherwise the element after a bare
    /// "--name" is returned, even if it looks like another switch. For example,
    /// ["--role","director"] and ["--role=director"] both give "director", while a trailing
    /// "--role" with nothing after it gives empty. Absent and blank options both come back as an
    /// empty string.
    /// </summary>
    private static string ArgumentValue(string[] arguments, string name)
    {
        var prefix = "--" + name + "=";
        var inline = arguments.FirstOrDefault(value =>
            value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        if (inline is not null) return inline[prefix.Length..];
        for (var i = 0; i < arguments.Length - 1; i++)
            if (arguments[i].Equals("--" + name, StringComparison.OrdinalIgnoreCase))
                return arguments[i + 1];
        return string.Empty;
    }

    private static bool IsAcceptableLocalStoragePassword(string password)
    {
        // The minimum is 14 characters with no whitespace, plus at least three of four classes:
        // lowercase, uppercase, digit and other. For example, "RalreDex-Smoke-Password-47!" has all
        // four.
        if (password.Length < 14 || password.Any(char.IsWhiteSpace))
            return false;
        // Require at least three character classes.
        var classes = 0;
        // The class checks are Unicode-aware, so non-ASCII letters count as lower or upper case.
        // For example, "Abcdefghijklmn" has 14 characters but only two classes and fails, while
        // "abcdefghijk12!" has lower case, digits and a symbol and passes.
        if (password.Any(char.IsLower)) classes++;
        if (password.Any(char.IsUpper)) classes++;
        if (password.Any(char.IsDigit)) classes++;
        // Any character that is not a letter or digit counts here. Whitespace has already been
        // rejected above.
        if (password.Any(character => !char.IsLetterOrDigit(character))) classes++;
        return classes >= 3;
    }

    /// <summary>
    /// Runs only in test data mode. It passes when the saved configuration has a device id and
    /// token and no activation attempt remains, which is the state a completed and cleared pairing
    /// leaves. All other cases return 25.
    /// </summary>
    private static int RunPairingStateSmokeTest()
    {
        if (!ConfigStore.IsTestDataMode) return 25;
        try
        {
            // Load the real persisted pairing state.
            var store = new ConfigStore();
            var config = store.Load();
            return !string.IsNullOrWhiteSpace(config.DeviceId)
                && !string.IsNullOrWhiteSpace(config.DeviceToken)
                && !store.HasPendingPairingActivationAttempt()
                ? 0 : 25;
        }
        catch
        {
            return 25;
        }
    }

    /// <summary>
    /// Needs a saved device identity and sends one heartbeat with empty integration and extra
    /// lists. Any exception, including one from the request, returns 27.
    /// </summary>
    private static async Task<int> RunPairingHeartbeatSmokeTestAsync()
    {
        if (!ConfigStore.IsTestDataMode) return 27;
        try
        {
            var config = new ConfigStore().Load();
            if (string.IsNullOrWhiteSpace(config.DeviceId)
                || string.IsNullOrWhiteSpace(config.DeviceToken)) return 27;
            using var client = new PlatformApiClient(config);
            // Send a single heartbeat through the real client.
            await client.SendHeartbeatAsync(Array.Empty<IntegrationHeartbeatPayload>(),
                Array.Empty<string>(), null, true);
            return 0;
        }
        catch
        {
            return 27;
        }
    }

    private static int RunNotificationTest()
    {
        ApplicationConfiguration.Initialize();
        // The fallback is a clone, so disposing it does not dispose the shared system icon.
        using var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)
            ?? (Icon)SystemIcons.Information.Clone();
        var tray = new NotifyIcon
        {
            Icon = icon,
            Text = "RalreDex Agent — проверка",
            Visible = true,
            BalloonTipTitle = "RalreDex Agent",
            BalloonTipText = "Всплывающие уведомления работают.",
            BalloonTipIcon = ToolTipIcon.Info
        };
        try
        {
            // The balloon is shown for 8 seconds while messages are pumped every 50 ms for 9
            // seconds, because without DoEvents the tray icon and balloon would not be processed.
            // The finally block removes the tray icon.
            tray.ShowBalloonTip(8000);
            var deadline = DateTime.UtcNow.AddSeconds(9);
            while (DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            return 0;
        }
        finally
        {
            tray.Dispose();
        }
    }

    /// <summary>
    /// Checks pure contracts first, each with its own code (26 to 29). It then builds a real form,
    /// feeds it a connectivity overview and a failure state, and checks the rendered status text
    /// after each step. Finally it shows and closes the window. Exceptions are logged by error code
    /// and return 14.
    /// </summary>
    private static int RunUiSmokeTest()
    {
        try
        {
            if (!OperatorActionCoordinator.ValidatePolicyContractSmoke()) return 26;
            if (!DesktopNotificationDeliveryCoordinator.ValidateContractSmoke())
                return 27;
            if (!ConnectionOverview.ValidateContractSmoke()) return 28;
            // These calls fix the expected results: true for all four arguments true and for only
            // the fourth true; false when only the third, or only the second, of the
            // otherwise-true arguments is false.
            if (!AppointmentsForm.ShouldLoadRFlux(true, true, true, true)
                || AppointmentsForm.ShouldLoadRFlux(true, true, false, true)
                || AppointmentsForm.ShouldLoadRFlux(true, false, true, true)
                || !AppointmentsForm.ShouldLoadRFlux(false, false, false, true))
                return 29;
            ApplicationConfiguration.Initialize();
            using var form = new AppointmentsForm(() => new AppConfig(), null);
            var observedAt = DateTimeOffset.Now;
            form.SetConnectivityState(new ConnectionOverview
            {
                ObservedAt = observedAt,
                Platform = ConnectionComponentStatus.Connected(),
                Site = new ConnectionComponentStatus(ConnectionComponentState.AccessDenied,
                    "HTTP 403"),
                RFlux = new ConnectionComponentStatus(ConnectionComponentState.Degraded,
                    "WordPress временно недоступен"),
                LFlux = ConnectionComponentStatus.Disabled(),
                LocalStorage = new ConnectionComponentStatus(ConnectionComponentState.Faulted,
                    "SQLite")
            });
            // Marking the connection as pending afterwards must keep the connected wording and the
            // observation time as local HH:mm:ss, must not show the disconnected wording, and each
            // component line must reflect its state; any mismatch returns 24.
            form.SetConnectionPending();
            // Verify the actual window content. Process liveness and a hidden
            // tray status cannot detect a broken modal/dialog layout.
            if (!form.ConnectionStatusText.Contains("Подключено", StringComparison.Ordinal)
                || !form.ConnectionStatusText.Contains(
                    observedAt.ToLocalTime().ToString("HH:mm:ss"), StringComparison.Ordinal)
                || form.ConnectionStatusText.Contains("Нет связи", StringComparison.Ordinal)
                || !form.ComponentStatusText.Contains("Сайт: нет доступа", StringComparison.Ordinal)
                || !form.ComponentStatusText.Contains("RFlux: работает частично", StringComparison.Ordinal)
                || !form.ComponentStatusText.Contains("Локальная копия: ошибка", StringComparison.Ordinal))
                return 24;
            // After a failure state, pending must keep the disconnected wording and the error
            // text, or the test returns 25.
            form.SetConnectionState(false, "Тестовая ошибка", observedAt);
            form.SetConnectionPending();
            if (!form.ConnectionStatusText.Contains("Нет связи", StringComparison.Ordinal)
                || !form.ConnectionStatusText.Contains("Тестовая ошибка", StringComparison.Ordinal))
                return 25;
            form.Show();
            Application.DoEvents();
            // The form must actually be visible with a created window handle after one message
            // pump; otherwise the result is 13.
            if (!form.Visible || !form.IsHandleCreated) return 13;
            form.Close();
            Application.DoEvents();
            return 0;
        }
        catch (Exception exception)
        {
            UpdateCheckLog.Write("ui-smoke-error " + UpdateCheckLog.ErrorCode(exception));
            return 14;
        }
    }

    /// <summary>
    /// Needs a saved ApiKey and SiteUrl, or returns 10. It then checks the connection and requests
    /// appointments starting from id 0, and any failure returns 11.
    /// </summary>
    private static async Task<int> RunConnectionTestAsync()
    {
        try
        {
            var config = new ConfigStore().Load();
            if (string.IsNullOrWhiteSpace(config.ApiKey) || string.IsNullOrWhiteSpace(config.SiteUrl))
                return 10;
            using var client = new RalreDexSiteClient(config);
            await client.TestConnectionAsync();
            await client.GetAppointmentsAsync(0);
            return 0;
        }
        catch
        {
            return 11;
        }
    }

    /// <summary>
    /// Runs offline checks against a unique temporary file and configuration folder, which the
    /// finally block always deletes. In order it checks pairing-code parsing, a DPAPI round trip,
    /// the activation-attempt lifecycle, password separation and the feed baseline, then sounds and
    /// error texts. Each stage has its own exit code, 23 is used by two of them, and any exception
    /// returns 3.
    /// </summary>
    private static int RunSmokeTest()
    {
        var temp = Path.Combine(Path.GetTempPath(), $"ralredex-agent-{Guid.NewGuid():N}.bin");
        var configDirectory = Path.Combine(
            Path.GetTempPath(), $"ralredex-agent-config-{Guid.NewGuid():N}");
        var secret = Guid.NewGuid().ToString("N");
        try
        {
            // Schema-versioned code parsing is a pure, network-free contract. It
            // must accept the pasted copy-button shape and reject unknown schemas.
            if (!PairingCodeFormat.SelfTest()) return 23;
            DpapiSecretStore.Write(temp, secret);
            if (DpapiSecretStore.Read(temp) != secret)
                return 2;

            var store = new ConfigStore(configDirectory);
            var pairingApi = "https://api.pairing.example";
            var authority = new PendingPairingAuthority
            {
                Organization = "Тестовая организация",
                CompanyName = "Тестовая клиника",
                SiteName = "Главный сайт",
                SiteUrl = "https://clinic.example.test",
                Role = "workplace",
                Label = "Стойка 1",
                WorkplaceMode = "shared",
                ProfileLabel = "Общий профиль",
                ExpectedEmployeeCount = 2,
                Products = ["rflux", "lflux"],
                ExpiresAt = DateTimeOffset.UtcNow.AddHours(1)
            };
            // The spaced lower-case code here and "FM-2345-6789-ABCD" below must count as the same
            // code, while "…ABCE" must not.
            var firstAttempt = store.GetOrCreatePairingActivationAttempt(
                " fm 2345-6789-abcd ", pairingApi, "preview-token-not-stored-in-plaintext-1", authority);
            // Recreating the same code keeps its activation identifier and device
            // token while taking the newer preview token and authority.
            var updatedAuthority = new PendingPairingAuthority
            {
                Organization = authority.Organization,
                CompanyName = authority.CompanyName,
                SiteName = authority.SiteName,
                SiteUrl = authority.SiteUrl,
                Role = authority.Role,
                Label = "Стойка 1 — обновлено",
                WorkplaceMode = authority.WorkplaceMode,
                ProfileLabel = authority.ProfileLabel,
                ExpectedEmployeeCount = authority.ExpectedEmployeeCount,
                Products = [.. authority.Products],
                ExpiresAt = authority.ExpiresAt
            };
            var secondAttempt = store.GetOrCreatePairingActivationAttempt(
                "FM-2345-6789-ABCD", pairingApi, "preview-token-not-stored-in-plaintext-2", updatedAuthority);
            if (firstAttempt.ActivationAttemptId != secondAttempt.ActivationAttemptId
                || firstAttempt.DeviceToken != secondAttempt.DeviceToken
                || secondAttempt.PreviewToken != "preview-token-not-stored-in-plaintext-2"
                || secondAttempt.Authority?.Label != updatedAuthority.Label
                || !store.TryGetPairingActivationAttempt("FM-2345-6789-ABCD", pairingApi, out var recovered)
                || recovered.ActivationAttemptId != firstAttempt.ActivationAttemptId
                || store.TryGetPairingActivationAttempt("FM-2345-6789-ABCE", pairingApi, out _))
                return 24;
            // The persisted attempt must not contain the code, preview tokens or site in plain text.
            var attemptPath = Path.Combine(configDirectory, "pairing-activation-attempt.bin");
            // The encrypted file is decoded as UTF-8 only to search it for any of the plain
            // values.
            var protectedAttempt = Encoding.UTF8.GetString(File.ReadAllBytes(attemptPath));
            if (protectedAttempt.Contains("FM-2345-6789-ABCD", StringComparison.OrdinalIgnoreCase)
                || protectedAttempt.Contains("preview-token-not-stored-in-plaintext-1", StringComparison.Ordinal)
                || protectedAttempt.Contains("preview-token-not-stored-in-plaintext-2", StringComparison.Ordinal)
                || protectedAttempt.Contains(authority.SiteUrl, StringComparison.OrdinalIgnoreCase))
                return 24;
            // A different code replaces the attempt with a new identity and leaves no backup.
            var replacementAttempt = store.GetOrCreatePairingActivationAttempt(
                "FM-2345-6789-ABCE", pairingApi, "preview-token-for-the-replacement-code", updatedAuthority);
            // A different code must get a new identifier and device token, make the old code
            // unrecoverable and leave no backup file behind.
            if (replacementAttempt.ActivationAttemptId == firstAttempt.ActivationAttemptId
                || replacementAttempt.DeviceToken == firstAttempt.DeviceToken
                || store.TryGetPairingActivationAttempt("FM-2345-6789-ABCD", pairingApi, out _)
                || !store.TryGetPairingActivationAttempt("FM-2345-6789-ABCE", pairingApi, out _)
                || File.Exists(AtomicFile.BackupPath(attemptPath)))
                return 24;
            // Clearing with a code that does not match must leave the current attempt in place.
            store.ClearPairingActivationAttemptIfMatches("FM-2345-6789-ABCD");
            if (!store.HasPendingPairingActivationAttempt()) return 24;
            store.ClearPairingActivationAttemptIfMatches("FM-2345-6789-ABCE");
            if (store.HasPendingPairingActivationAttempt()) return 24;

            store.Save(new AppConfig
            {
                LocalStorageEnabled = true,
                LocalStorageRetentionDays = 45,
                LocalStorageDailyArchive = true,
                LocalStoragePassword = "RalreDex-Smoke-Password-47!",
                StartWithWindows = false
            });
            // settings.json must contain neither the password nor its property name (else 18). The
            // separate password file must not hold it readable (else 19).
            var ordinaryConfig = File.ReadAllText(Path.Combine(configDirectory, "settings.json"));
            if (ordinaryConfig.Contains("RalreDex-Smoke-Password-47!", StringComparison.Ordinal)
                || ordinaryConfig.Contains(nameof(AppConfig.LocalStoragePassword), StringComparison.Ordinal))
                return 18;
            // The password is stored in a separate protected file.
            var protectedPassword = File.ReadAllBytes(Path.Combine(configDirectory, "local-storage-password.bin"));
            if (Encoding.UTF8.GetString(protectedPassword).Contains(
                "RalreDex-Smoke-Password-47!", StringComparison.Ordinal))
                return 19;
            var loaded = store.Load();
            if (!loaded.LocalStorageEnabled || loaded.LocalStorageRetentionDays != 45
                || loaded.LocalStoragePassword != "RalreDex-Smoke-Password-47!")
                return 20;
            // Saving with an empty password must keep the stored one, so an empty value means
            // "unchanged" to Save, not "erase"; otherwise the test returns 22.
            loaded.LocalStoragePassword = string.Empty;
            store.Save(loaded);
            if (store.Load().LocalStoragePassword != "RalreDex-Smoke-Password-47!") return 22;

            // Rotating only the credentials must keep the established
            // appointment and lead baselines.
            var authorityBefore = new AppConfig
            {
                SiteUrl = "https://clinic.example.test/branch/",
                UpdateServerUrl = "https://api.example.test",
                OrganizationCode = "clinic",
                DeviceId = "device-1",
                ApiKey = "old-site-key",
                DeviceToken = "old-device-token",
                LastSeenAppointmentId = 125,
                LastSeenPlatformLeadId = 240,
                SiteAppointmentBaselineEstablished = true,
                PlatformLeadBaselineEstablished = true,
                BaselineStateVersion = 1
            };
            // Only the API key and device token change between the two configurations, so the
            // reset must keep the last-seen ids 125 and 240 and both baseline flags.
            var authorityAfter = authorityBefore.Clone(includeSecrets: true);
            authorityAfter.ApiKey = "rotated-site-key";
            authorityAfter.DeviceToken = "rotated-device-token";
            FeedState.ResetIfIdentityChanged(authorityBefore, authorityAfter);
            if (authorityAfter.LastSeenAppointmentId != 125
                || authorityAfter.LastSeenPlatformLeadId != 240
                || !authorityAfter.SiteAppointmentBaselineEstablished
                || !authorityAfter.PlatformLeadBaselineEstablished) return 23;

            if (!NotificationSoundPlayer.ValidateGeneratedSounds()) return 15;
            return UserErrorText.ValidateRussianExamples() ? 0 : 16;
        }
        catch
        {
            return 3;
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
            if (Directory.Exists(configDirectory)) Directory.Delete(configDirectory, true);
        }
    }

    /// <summary>
    /// Checks that a module secret can be written, read back (else 6) and deleted (else 7). It then
    /// loads modules and needs one with the statistics id (else 4). Exceptions return 5, and the
    /// host is always cleaned up.
    /// </summary>
    private static int RunModuleSmokeTest()
    {
        var host = new SmokeTestModuleHost();
        try
        {
            host.WriteSecret("ralredex.smoke-test", "token", "protected-test-value");
            if (host.ReadSecret("ralredex.smoke-test", "token") != "protected-test-value") return 6;
            host.DeleteSecret("ralredex.smoke-test", "token");
            if (!string.IsNullOrEmpty(host.ReadSecret("ralredex.smoke-test", "token"))) return 7;

            using var manager = new ModuleManager(host);
            manager.LoadModules();
            return manager.LoadedModules.Any(module => module.Metadata.Id == "ralredex.statistics")
                ? 0 : 4;
        }
        catch
        {
            return 5;
        }
        finally
        {
            host.Cleanup();
        }
    }
}
