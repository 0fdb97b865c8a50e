/*
 * Tests ConfigStore, the agent's on-disk configuration, in three areas. Secrets must stay out of
 * settings.json and out of readable text in the .bin files, yet still load back. Pairing
 * activation attempts are keyed by a normalized code plus the API address, and are cleared only
 * for their own code. The --configure-install command line must refuse bad arguments and write
 * good ones into the user profile. Each test works in its own TempFolder. The last one runs the
 * agent assembly under mono, with HOME and the XDG variables pointing into that folder, so the
 * real profile is never touched.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using RalreDex.Agent;
using Xunit;

namespace RalreDex.Tests;

public sealed class ConfigStoreTests
{
    /// <summary>
    /// Written as the local storage password and then searched for in plain files. The
    /// configure-install test expects a shorter value such as "short pass" to be refused, so this
    /// one has to stay acceptable to the store.
    /// </summary>
    private const string Password = "RalreDex-Test-Password-47!";
    /// <summary>
    /// The API authority that pairing attempts are bound to; the same code looked up under another
    /// authority must not be found.
    /// </summary>
    private const string Api = "https://api.pairing.example";

    /// <summary>
    /// Only Label differs between calls, so a later lookup can tell which call's authority was
    /// kept. ExpiresAt is one hour ahead so the authority is still valid while the test runs.
    /// </summary>
    private static PendingPairingAuthority Authority(string label) => new()
    {
        Organization = "Тестовая организация", SiteName = "Главный сайт", SiteUrl = "https://clinic.example.test",
        Role = "workplace", Label = label, WorkplaceMode = "shared", ExpectedEmployeeCount = 2,
        Products = ["rflux"], ExpiresAt = DateTimeOffset.UtcNow.AddHours(1)
    };

    /// <summary>
    /// Decodes every *.bin file directly in the folder as UTF-8 and joins the results. A
    /// DoesNotContain over this text proves a value is not stored there as readable UTF-8.
    /// Subfolders are not searched.
    /// </summary>
    private static string RawText(string folder) =>
        string.Concat(Directory.GetFiles(folder, "*.bin").Select(path => Encoding.UTF8.GetString(File.ReadAllBytes(path))));

    [Fact]
    public void SecretsStayOutOfSettingsAndThePasswordFileFollowsTheStorageSwitch()
    {
        using var folder = new TempFolder();
        var store = new ConfigStore(folder.Path);
        store.Save(new AppConfig
        {
            SiteUrl = "https://clinic.example.test", ApiKey = "site-key-secret", DeviceToken = "device-token-secret",
            UpdatePublicKeyPem = "-----BEGIN PUBLIC KEY-----\nkey-secret\n-----END PUBLIC KEY-----",
            LocalStorageEnabled = true, LocalStoragePassword = Password
        });

        // Each secret must be missing from both settings.json and the raw .bin text, while Load
        // below still returns all of them, so the store keeps them only in an encoded form.
        var settings = File.ReadAllText(Path.Combine(folder.Path, "settings.json"));
        foreach (var secret in new[] { "site-key-secret", "device-token-secret", "key-secret", Password })
        {
            Assert.DoesNotContain(secret, settings);
            Assert.DoesNotContain(secret, RawText(folder.Path));
        }
        var loaded = store.Load();
        Assert.Equal(("https://clinic.example.test", "site-key-secret", "device-token-secret", Password),
            (loaded.SiteUrl, loaded.ApiKey, loaded.DeviceToken, loaded.LocalStoragePassword));
        // The updater reads the token file with DPAPI for the same user and no entropy, and the key as plain PEM.
        Assert.Equal("device-token-secret", Encoding.UTF8.GetString(
            ProtectedData.Unprotect(File.ReadAllBytes(store.UpdateTokenPath), null, DataProtectionScope.CurrentUser)));
        // The public key file holds exactly the PEM that Load returns.
        Assert.Equal(loaded.UpdatePublicKeyPem, File.ReadAllText(store.UpdatePublicKeyPath));

        // Storage on without a new password keeps the stored one; storage off deletes it.
        loaded.LocalStoragePassword = string.Empty;
        store.Save(loaded);
        // ReadLocalStoragePassword reads the stored password back, showing that the empty value
        // was not written over it.
        Assert.Equal(Password, store.ReadLocalStoragePassword());
        loaded.LocalStorageEnabled = false;
        loaded.LocalStoragePassword = Password;
        // The password is non-empty here, so the disabled flag alone decides that the stored
        // password is removed.
        store.Save(loaded);
        Assert.Equal(string.Empty, store.Load().LocalStoragePassword);
        Assert.False(File.Exists(Path.Combine(folder.Path, "local-storage-password.bin")));
    }

    [Fact]
    public void ActivationAttemptIsKeptPerCodeAndApiAuthorityAndClearedOnlyForItsCode()
    {
        using var folder = new TempFolder();
        var store = new ConfigStore(folder.Path);
        // The code is given with spaces, lowercase letters and hyphens in different places across
        // these calls. All of them resolve to the same attempt, so normalization ignores case,
        // whitespace and hyphens.
        var first = store.GetOrCreatePairingActivationAttempt(" fm 2345-6789-abcd ", Api, "preview-token-one", Authority("Стойка 1"));
        var again = store.GetOrCreatePairingActivationAttempt("FM-2345-6789-ABCD", Api, "preview-token-two", Authority("Стойка 2"));
        Assert.Equal((first.ActivationAttemptId, first.DeviceToken), (again.ActivationAttemptId, again.DeviceToken));
        Assert.True(store.TryGetPairingActivationAttempt("FM23456789ABCD", Api, out var recovered));
        Assert.Equal(("preview-token-two", "Стойка 2"), (recovered.PreviewToken, recovered.Authority!.Label));
        // DeviceTokenHash is the lowercase hex SHA-256 of the device token's UTF-8 bytes.
        using (var sha = SHA256.Create())
            Assert.Equal(string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(recovered.DeviceToken)).Select(b => b.ToString("x2"))),
                recovered.DeviceTokenHash);
        Assert.False(store.TryGetPairingActivationAttempt("FM-2345-6789-ABCD", "https://api.other.example", out _));
        var raw = RawText(folder.Path);
        // None of the code digits, preview tokens, site host or API host may appear as readable
        // text, in any letter case.
        foreach (var plain in new[] { "2345-6789-ABCD", "preview-token-", "clinic.example.test", "api.pairing.example" })
            Assert.DoesNotContain(plain, raw, StringComparison.OrdinalIgnoreCase);

        var attemptPath = Path.Combine(folder.Path, "pairing-activation-attempt.bin");
        // The code differs only in its last character. A different code creates a new attempt with
        // a new id and token and makes the old code unfindable. No AtomicFile backup is left
        // behind afterwards.
        var replacement = store.GetOrCreatePairingActivationAttempt("FM-2345-6789-ABCE", Api, "preview-token-three", Authority("Стойка 3"));
        Assert.NotEqual(first.ActivationAttemptId, replacement.ActivationAttemptId);
        Assert.NotEqual(first.DeviceToken, replacement.DeviceToken);
        Assert.False(store.TryGetPairingActivationAttempt("FM-2345-6789-ABCD", Api, out _));
        Assert.False(File.Exists(AtomicFile.BackupPath(attemptPath)));

        // A code that does not match the stored attempt leaves it pending. The matching code, even
        // spelled with spaces and lowercase, removes it and deletes its file.
        store.ClearPairingActivationAttemptIfMatches("FM-2345-6789-ABCD");
        Assert.True(store.HasPendingPairingActivationAttempt());
        store.ClearPairingActivationAttemptIfMatches("fm 2345 6789 abce");
        Assert.False(store.HasPendingPairingActivationAttempt());
        Assert.False(File.Exists(attemptPath));
    }

    [Fact]
    public void ConfigureInstallSavesValuesIntoTheUserProfileOrRefusesBadOnesWith17()
    {
        using var home = new TempFolder();
        // Where the agent's files are expected to land, under the XDG_DATA_HOME set for the child
        // process.
        var agentFolder = Path.Combine(home.Path, ".local", "share", "RalreDex", "Agent");
        int Run(string arguments, string input = "")
        {
            // Starts the assembly that holds ConfigStore under mono. The input is written to stdin
            // and stdin is closed, then stdout is read to the end before waiting, and the child
            // gets at most 60 seconds.
            var start = new ProcessStartInfo("mono", $"\"{typeof(ConfigStore).Assembly.Location}\" --configure-install {arguments}")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.EnvironmentVariables["HOME"] = home.Path;
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home.Path, ".local", "share");
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home.Path, ".config");
            using var process = Process.Start(start)!;
            process.StandardInput.WriteLine(input);
            process.StandardInput.Close();
            process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60_000));
            return process.ExitCode;
        }

        // Three invalid inputs each exit with 17: a non-numeric count, a flag value other than
        // true, and a short password. None of them leaves a settings.json behind.
        Assert.Equal(17, Run("--expected-employee-count=many"));
        Assert.Equal(17, Run("--local-storage-enabled=yes"));
        Assert.Equal(17, Run("--local-storage-enabled=true --local-storage-secret-stdin", "short pass"));
        Assert.False(File.Exists(Path.Combine(agentFolder, "settings.json")));

        Assert.Equal(0, Run("--site-url https://clinic.example.test --expected-employee-count=80 " +
            "--local-storage-enabled=true --local-storage-secret-stdin", Password));
        var settings = File.ReadAllText(Path.Combine(agentFolder, "settings.json"));
        Assert.Contains("\"SiteUrl\": \"https://clinic.example.test\"", settings);
        // A requested count of 80 is saved as 50.
        Assert.Contains("\"ExpectedEmployeeCount\": 50", settings);
        Assert.DoesNotContain(Password, settings);
        // The password is kept out of settings.json and written to its own .bin file.
        Assert.True(File.Exists(Path.Combine(agentFolder, "local-storage-password.bin")));
        // The default store writes the per-user Run entry (under Mono: the file-backed registry in HOME).
        Assert.Contains("--background", File.ReadAllText(Path.Combine(home.Path,
            ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml")));
    }
}
