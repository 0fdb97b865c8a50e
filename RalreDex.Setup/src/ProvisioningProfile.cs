/*
 * Loads the provisioning kit JSON, checks it, and normalizes it into a ready-to-use profile. The
 * file comes from the path in RALREDEX_PROVISIONING_PATH or, if that variable is blank, from next
 * to the executable. TryLoad checks the file name and size, deserializes with case-insensitive
 * property names, then passes the result to TryValidate. TryValidate rejects bad input with a
 * user-facing message and rewrites fields in place: director defaults, trimmed and lowercased
 * values, and a reduced update URL. SelfTest covers validation and loading; it temporarily changes
 * the process environment variable and restores it afterwards.
 */
using System.IO;
using System.Text.Json;

namespace RalreDex.Setup;

/// <summary>
/// Подготовленный комплект содержит только адреса и короткий одноразовый код.
/// Постоянные локальные ключи API для него не предусмотрены.
/// </summary>
internal sealed class ProvisioningProfile
{
    public int SchemaVersion { get; set; }
    public string Role { get; set; } = "workplace";
    public string Label { get; set; } = string.Empty;
    public string SiteUrl { get; set; } = string.Empty;
    public string ControlUrl { get; set; } = string.Empty;
    public string UpdateServerUrl { get; set; } = "https://api.ralredex.ru";
    public string OrganizationCode { get; set; } = string.Empty;
    public string ActivationCode { get; set; } = string.Empty;
    public string UpdateChannel { get; set; } = "stable";
    public string WorkplaceMode { get; set; } = "shared";
    public string PhysicalWorkstationId { get; set; } = string.Empty;
    public string ProfileLabel { get; set; } = string.Empty;
    public int ExpectedEmployeeCount { get; set; } = 1;
    public bool LocalStorageEnabled { get; set; }
    public int LocalStorageRetentionDays { get; set; } = 30;
    public DateTimeOffset ActivationExpiresAt { get; set; }

    /// <summary>
    /// Returns null with a null error when no variable is set and the default file is absent. Every
    /// other failure sets a message, and any exception, including malformed JSON, maps to the
    /// generic read-failure message.
    /// </summary>
    public static ProvisioningProfile? TryLoad(out string? error)
    {
        error = null;
        try
        {
            var configuredPath = Environment.GetEnvironmentVariable("RALREDEX_PROVISIONING_PATH");
            // A relative value in the variable is resolved against the current directory.
            var path = string.IsNullOrWhiteSpace(configuredPath)
                ? Path.Combine(AppContext.BaseDirectory, "ralredex-provisioning.json")
                : Path.GetFullPath(configuredPath);
            // The file name must be ralredex-provisioning.json (case-insensitive), whatever
            // directory the variable points to.
            if (!string.Equals(Path.GetFileName(path), "ralredex-provisioning.json", StringComparison.OrdinalIgnoreCase))
            {
                error = "Путь подготовленного комплекта недопустим. Повторно скачайте комплект из кабинета RalreDex.";
                return null;
            }

            if (!File.Exists(path))
            {
                // A missing default file simply means no kit is present, so only a missing
                // explicitly configured file is reported.
                if (!string.IsNullOrWhiteSpace(configuredPath))
                    error = "Файл подготовленного комплекта не найден. Повторно скачайте комплект из кабинета RalreDex.";
                return null;
            }

            var length = new FileInfo(path).Length;
            // Empty files and files over 64 KiB are refused before any content is read.
            if (length <= 0 || length > 65_536)
            {
                error = "Файл подготовленного комплекта имеет недопустимый размер. Повторно скачайте комплект из кабинета RalreDex.";
                return null;
            }

            // Properties absent from the JSON keep their initializers. A missing schemaVersion
            // therefore stays 0 and fails validation.
            var profile = JsonSerializer.Deserialize<ProvisioningProfile>(File.ReadAllText(path), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            return profile is not null && TryValidate(profile, DateTimeOffset.UtcNow, out error)
                ? profile
                : null;
        }
        catch
        {
            error = "Не удалось безопасно прочитать подготовленный комплект. Повторно скачайте комплект из кабинета RalreDex.";
            return null;
        }
    }

    /// <summary>
    /// The error starts as the generic corrupt or unsupported message, so every early false return
    /// carries it; only expiry replaces it. Director defaults are written before the URL checks, so
    /// a rejected profile may already be partly modified.
    /// </summary>
    private static bool TryValidate(ProvisioningProfile profile, DateTimeOffset now, out string? error)
    {
        error = "Файл подготовленного комплекта повреждён или имеет неподдерживаемый формат. Повторно скачайте комплект из кабинета RalreDex.";
        if (profile.SchemaVersion is not (1 or 2)) return false;
        if (profile.ActivationExpiresAt <= now)
        {
            error = "Срок действия подготовленного комплекта истёк. Создайте новый комплект в кабинете RalreDex.";
            return false;
        }
        // Together with the check above, this keeps the expiry within the window (now, now + 7
        // days].
        if (profile.ActivationExpiresAt > now.AddDays(7)) return false;

        // Checked on the raw value before trimming. A surrounding space is neither a letter nor a
        // digit, so " clinic-1" is rejected.
        if (profile.OrganizationCode.Length is < 2 or > 80
            || profile.OrganizationCode.Any(character =>
                !char.IsLetterOrDigit(character) && character is not ('-' or '.' or '_')))
        {
            return false;
        }
        // Between 20 and 256 characters, with no whitespace or control characters.
        if (profile.ActivationCode.Length is < 20 or > 256
            || profile.ActivationCode.Any(char.IsWhiteSpace)
            || profile.ActivationCode.Any(char.IsControl))
        {
            return false;
        }
        // These are exact, case-sensitive matches, so "Director" or "Shared" is rejected.
        if (profile.Role is not ("workplace" or "director")) return false;
        if (profile.WorkplaceMode is not ("personal" or "shared" or "os-profiles")) return false;
        if (profile.Role == "director")
        {
            // Директору не нужно выбирать режим компьютера или ФИО сотрудников:
            // обе настройки имеют стабильное безопасное значение.
            profile.WorkplaceMode = "personal";
            profile.ExpectedEmployeeCount = 1;
        }
        else if (profile.ExpectedEmployeeCount is < 1 or > 50)
        {
            return false;
        }
        // The site URL is required and must be https; the control URL is optional but must be
        // https when given. Only the update server may use plain http, and only to a loopback
        // host.
        if (!TryHttpsUri(profile.SiteUrl, false, out _)) return false;
        if (!string.IsNullOrWhiteSpace(profile.ControlUrl) && !TryHttpsUri(profile.ControlUrl, false, out _)) return false;
        if (!TryHttpsUri(profile.UpdateServerUrl, true, out var updateUri)) return false;

        profile.UpdateServerUrl = updateUri!.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        profile.SiteUrl = profile.SiteUrl.Trim().TrimEnd('/');
        profile.ControlUrl = profile.ControlUrl.Trim();
        // Anything other than "beta" in any case, including an empty value, becomes "stable".
        profile.UpdateChannel = profile.UpdateChannel.Trim().ToLowerInvariant() == "beta" ? "beta" : "stable";
        profile.OrganizationCode = profile.OrganizationCode.Trim();
        profile.ActivationCode = profile.ActivationCode.Trim();
        profile.Role = profile.Role.Trim().ToLowerInvariant();
        profile.WorkplaceMode = profile.WorkplaceMode.Trim().ToLowerInvariant();
        profile.ProfileLabel = profile.ProfileLabel.Trim();
        // Schema 2 requires a non-empty GUID; schema 1 allows an empty workstation id, but a
        // non-empty one must still parse as a GUID.
        if (profile.SchemaVersion == 2
            && (!Guid.TryParse(profile.PhysicalWorkstationId, out var workstationGuid) || workstationGuid == Guid.Empty))
        {
            return false;
        }
        if (profile.SchemaVersion == 1 && !string.IsNullOrWhiteSpace(profile.PhysicalWorkstationId)
            && !Guid.TryParse(profile.PhysicalWorkstationId, out _))
        {
            return false;
        }
        error = null;
        return true;
    }

    private static bool TryHttpsUri(string value, bool allowLoopbackHttp, out Uri? uri)
    {
        if (Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)
            && (uri.Scheme == Uri.UriSchemeHttps || (allowLoopbackHttp && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment))
        {
            return true;
        }
        uri = null;
        return false;
    }

    /// <summary>
    /// Returns false at the first unexpected result, first for in-memory validation and then for
    /// file loading through a temporary directory.
    /// </summary>
    internal static bool SelfTest()
    {
        var now = DateTimeOffset.UtcNow;
        var legacy = new ProvisioningProfile
        {
            SchemaVersion = 1,
            Role = "workplace",
            Label = "Legacy workplace",
            SiteUrl = "https://legacy.example.ru",
            UpdateServerUrl = "https://api.ralredex.ru",
            OrganizationCode = "legacy-clinic",
            ActivationCode = "legacy-token-abcdefghijklmnopqrstuvwxyz",
            WorkplaceMode = "shared",
            ExpectedEmployeeCount = 2,
            ActivationExpiresAt = now.AddHours(2)
        };
        // A schema 1 kit without a workstation id must pass.
        if (!TryValidate(legacy, now, out _))
            return false;

        var profile = new ProvisioningProfile
        {
            SchemaVersion = 2,
            Role = "workplace",
            Label = "Стойка 1",
            SiteUrl = "https://clinic.example.ru",
            UpdateServerUrl = "https://api.ralredex.ru",
            OrganizationCode = "clinic-1",
            ActivationCode = "legacy-token-abcdefghijklmnopqrstuvwxyz",
            WorkplaceMode = "shared",
            PhysicalWorkstationId = Guid.NewGuid().ToString(),
            ExpectedEmployeeCount = 2,
            ActivationExpiresAt = now.AddHours(2)
        };
        if (!TryValidate(profile, now, out _))
            return false;

        // The same profile, already normalized by the previous call, must now fail on an
        // unsupported schema number alone.
        profile.SchemaVersion = 3;
        if (TryValidate(profile, now, out _))
            return false;

        profile.SchemaVersion = 2;
        // A kit that expired one minute ago must fail with the expiry message, not the generic
        // one.
        profile.ActivationExpiresAt = now.AddMinutes(-1);
        if (TryValidate(profile, now, out var expiredError)
            || expiredError?.Contains("истёк", StringComparison.OrdinalIgnoreCase) != true)
        {
            return false;
        }

        // The variable is process-wide, so its previous value is restored in finally whatever the
        // outcome.
        var previousPath = Environment.GetEnvironmentVariable("RALREDEX_PROVISIONING_PATH");
        var directory = Path.Combine(Path.GetTempPath(), $"ralredex-setup-provisioning-{Guid.NewGuid():N}");
        try
        {
            // The name check runs before the existence check, so this path fails with the "Путь"
            // message even though the directory does not exist yet.
            Environment.SetEnvironmentVariable("RALREDEX_PROVISIONING_PATH", Path.Combine(directory, "wrong-name.json"),
                EnvironmentVariableTarget.Process);
            if (TryLoad(out var invalidPathError) is not null
                || invalidPathError?.Contains("Путь", StringComparison.OrdinalIgnoreCase) != true)
            {
                return false;
            }

            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "ralredex-provisioning.json");
            // Schema 99 passes the size check and deserializes, then TryValidate rejects it with
            // the generic unsupported-format message.
            File.WriteAllText(path, "{\"schemaVersion\":99}");
            Environment.SetEnvironmentVariable("RALREDEX_PROVISIONING_PATH", path, EnvironmentVariableTarget.Process);
            return TryLoad(out var unsupportedError) is null
                   && unsupportedError?.Contains("неподдерживаемый", StringComparison.OrdinalIgnoreCase) == true;
        }
        finally
        {
            Environment.SetEnvironmentVariable("RALREDEX_PROVISIONING_PATH", previousPath, EnvironmentVariableTarget.Process);
            try
            {
                // Deletion is limited to a directory under the temp root whose name carries the
                // self-test prefix.
                var fullDirectory = Path.GetFullPath(directory);
                var tempRoot = Path.GetFullPath(Path.GetTempPath());
                if (fullDirectory.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)
                    && Path.GetFileName(fullDirectory).StartsWith("ralredex-setup-provisioning-", StringComparison.Ordinal))
                {
                    Directory.Delete(fullDirectory, recursive: true);
                }
            }
            catch
            {
                // Временный каталог самотеста не должен маскировать результат проверки.
            }
        }
    }
}
