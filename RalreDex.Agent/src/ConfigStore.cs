using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalreDex.Agent;

/// <summary>
/// The agent's per-user configuration: plain settings in settings.json, every [JsonIgnore] secret
/// of AppConfig in its own DPAPI file beside it, and the one pending pairing activation attempt.
/// </summary>
internal sealed class ConfigStore
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "RalreDex Agent";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _directory;
    private readonly bool _appliesStartWithWindows;

    /// <summary>
    /// Test data mode (RALREDEX_AGENT_TEST_DATA_MODE=1, read once at start): allows a loopback
    /// pairing server, the pause after activation and the pairing smoke tests.
    /// </summary>
    public static bool IsTestDataMode { get; } =
        Environment.GetEnvironmentVariable("RALREDEX_AGENT_TEST_DATA_MODE") == "1";

    /// <summary>
    /// The per-user store; only this one writes the Windows start-up entry on Save.
    /// </summary>
    public ConfigStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalreDex", "Agent"))
    {
        _appliesStartWithWindows = true;
    }

    public ConfigStore(string configDirectory)
    {
        _directory = Path.GetFullPath(configDirectory);
    }

    /// <summary>
    /// The device token file itself, handed to the updater as --token-file.
    /// </summary>
    public string UpdateTokenPath => Path.Combine(_directory, "device-token.bin");

    /// <summary>
    /// Plain PEM copy of UpdatePublicKeyPem for the updater's --public-key-file.
    /// </summary>
    public string UpdatePublicKeyPath => Path.Combine(_directory, "update-public-key.pem");

    private string SettingsPath => Path.Combine(_directory, "settings.json");
    private string ApiKeyPath => Path.Combine(_directory, "api-key.bin");
    private string UpdatePublicKeyPemPath => Path.Combine(_directory, "update-public-key.bin");
    private string LocalStoragePasswordPath => Path.Combine(_directory, "local-storage-password.bin");
    private string PairingAttemptPath => Path.Combine(_directory, "pairing-activation-attempt.bin");

    /// <summary>
    /// A missing settings file gives the defaults; a secret file that is missing or unreadable
    /// gives an empty value.
    /// </summary>
    public AppConfig Load()
    {
        var config = File.Exists(SettingsPath)
            ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(SettingsPath), JsonOptions) ?? new AppConfig()
            : new AppConfig();
        DpapiSecretStore.TryRead(ApiKeyPath, out var apiKey);
        DpapiSecretStore.TryRead(UpdateTokenPath, out var deviceToken);
        DpapiSecretStore.TryRead(UpdatePublicKeyPemPath, out var publicKey);
        config.ApiKey = apiKey;
        config.DeviceToken = deviceToken;
        config.UpdatePublicKeyPem = publicKey;
        config.LocalStoragePassword = ReadLocalStoragePassword();
        return config;
    }

    /// <summary>
    /// Each file is replaced atomically. An empty secret removes its file, except the storage
    /// password: storage off deletes it, storage on keeps it unless a new password is given.
    /// </summary>
    public void Save(AppConfig config)
    {
        Directory.CreateDirectory(_directory);
        WriteOrDelete(ApiKeyPath, config.ApiKey);
        WriteOrDelete(UpdateTokenPath, config.DeviceToken);
        WriteOrDelete(UpdatePublicKeyPemPath, config.UpdatePublicKeyPem);
        if (string.IsNullOrEmpty(config.UpdatePublicKeyPem)) File.Delete(UpdatePublicKeyPath);
        else AtomicFile.WriteAllText(UpdatePublicKeyPath, config.UpdatePublicKeyPem);
        if (!config.LocalStorageEnabled) File.Delete(LocalStoragePasswordPath);
        else if (config.LocalStoragePassword.Length > 0) WriteLocalStoragePassword(config.LocalStoragePassword);
        AtomicFile.WriteAllText(SettingsPath, JsonSerializer.Serialize(config, JsonOptions));
        if (_appliesStartWithWindows) ApplyStartWithWindows(config.StartWithWindows);
    }

    public string ReadLocalStoragePassword() =>
        DpapiSecretStore.TryRead(LocalStoragePasswordPath, out var password) ? password : string.Empty;

    public void WriteLocalStoragePassword(string password) =>
        DpapiSecretStore.Write(LocalStoragePasswordPath, password);

    /// <summary>
    /// The same canonical code and API authority keep the stored attempt identifier and device
    /// token and take the newer preview token and authority. Anything else replaces the attempt.
    /// </summary>
    public PairingActivationAttempt GetOrCreatePairingActivationAttempt(
        string code, string apiAuthority, string previewToken, PendingPairingAuthority authority)
    {
        var canonicalCode = PairingCodeFormat.Normalize(code);
        if (canonicalCode == string.Empty) throw new ArgumentException("Неверный код подключения.", nameof(code));
        if (!TryLoadAttempt(out var stored) || !stored.Matches(canonicalCode, apiAuthority))
        {
            stored = new StoredPairingActivationAttempt
            {
                DigestKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                ActivationAttemptId = Guid.NewGuid(),
                DeviceToken = Hex(RandomNumberGenerator.GetBytes(32))
            };
            stored.CodeDigest = stored.Digest(canonicalCode);
            stored.ApiAuthorityDigest = stored.Digest(apiAuthority.ToLowerInvariant());
        }
        stored.PreviewToken = previewToken;
        stored.Authority = authority;
        // The whole record is DPAPI ciphertext on disk, and the code and API authority are kept
        // only as keyed digests inside it.
        DpapiSecretStore.Write(PairingAttemptPath, JsonSerializer.Serialize(stored));
        return stored.ToAttempt();
    }

    public bool TryGetPairingActivationAttempt(
        string code, string apiAuthority, out PairingActivationAttempt attempt)
    {
        var found = TryLoadAttempt(out var stored)
            && stored.Matches(PairingCodeFormat.Normalize(code), apiAuthority);
        attempt = found ? stored.ToAttempt() : new PairingActivationAttempt();
        return found;
    }

    public void ClearPairingActivationAttemptIfMatches(string code)
    {
        if (TryLoadAttempt(out var stored)
            && stored.CodeDigest == stored.Digest(PairingCodeFormat.Normalize(code)))
            File.Delete(PairingAttemptPath);
    }

    public bool HasPendingPairingActivationAttempt() => TryLoadAttempt(out _);

    private bool TryLoadAttempt(out StoredPairingActivationAttempt stored)
    {
        stored = new StoredPairingActivationAttempt();
        try
        {
            if (!DpapiSecretStore.TryRead(PairingAttemptPath, out var json)) return false;
            stored = JsonSerializer.Deserialize<StoredPairingActivationAttempt>(json) ?? stored;
            return stored.ActivationAttemptId != Guid.Empty && stored.DigestKey.Length > 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static void WriteOrDelete(string path, string value)
    {
        if (string.IsNullOrEmpty(value)) File.Delete(path);
        else DpapiSecretStore.Write(path, value);
    }

    /// <summary>
    /// The per-user Run entry starts the agent in the tray (--background) at sign-in.
    /// </summary>
    private static void ApplyStartWithWindows(bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled) run.SetValue(RunValueName, $"\"{Application.ExecutablePath}\" --background");
        else run.DeleteValue(RunValueName, false);
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    internal sealed class PairingActivationAttempt
    {
        public Guid ActivationAttemptId { get; init; }
        public string DeviceToken { get; init; } = string.Empty;

        /// <summary>
        /// Lowercase hex SHA-256 of the token's UTF-8 bytes; the server registers it at activation
        /// and then accepts the token itself as Bearer.
        /// </summary>
        public string DeviceTokenHash => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(DeviceToken)));

        public string PreviewToken { get; init; } = string.Empty;
        public PendingPairingAuthority? Authority { get; init; }
    }

    private sealed class StoredPairingActivationAttempt
    {
        [JsonPropertyName("digestKey")] public string DigestKey { get; set; } = string.Empty;
        [JsonPropertyName("codeDigest")] public string CodeDigest { get; set; } = string.Empty;
        [JsonPropertyName("apiAuthorityDigest")] public string ApiAuthorityDigest { get; set; } = string.Empty;
        [JsonPropertyName("activationAttemptId")] public Guid ActivationAttemptId { get; set; }
        [JsonPropertyName("deviceToken")] public string DeviceToken { get; set; } = string.Empty;
        [JsonPropertyName("previewToken")] public string PreviewToken { get; set; } = string.Empty;
        [JsonPropertyName("authority")] public PendingPairingAuthority? Authority { get; set; }

        public string Digest(string value)
            => Hex(HMACSHA256.HashData(Convert.FromBase64String(DigestKey), Encoding.UTF8.GetBytes(value)));

        public bool Matches(string canonicalCode, string apiAuthority) =>
            CodeDigest == Digest(canonicalCode) && ApiAuthorityDigest == Digest(apiAuthority.ToLowerInvariant());

        public PairingActivationAttempt ToAttempt() => new()
        {
            ActivationAttemptId = ActivationAttemptId,
            DeviceToken = DeviceToken,
            PreviewToken = PreviewToken,
            Authority = Authority
        };
    }
}
