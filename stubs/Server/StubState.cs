// Заменитель: данные платформы RalreDex (организации, устройства, обновления)
// и сайтов WordPress с плагином RalreDex. Всё живёт в памяти одного процесса.
using System.Security.Cryptography;
using System.Text;

namespace RalreDex.StubServer;

/// <summary>
/// Keeps every record of the stub server in memory for one process: organizations, enrollment
/// tokens, pairing codes, activation attempts, devices keyed by token hash, WordPress sites and
/// update releases, plus an RSA-2048 update key made anew at each start. Gate is the lock object,
/// and the site middleware holds it while handling a request. Org and Site create a default entry
/// on a miss. A blank organization code means clinic-1, and site paths lose surrounding spaces and
/// slashes, so "/clinic/" and "clinic" are one site. RandomToken gives 32 random bytes as unpadded
/// base64url (43 characters). NewPairingCode draws twelve characters from an alphabet without 0, 1,
/// I, L or O and groups them as FM-XXXX-XXXX-XXXX.
/// </summary>
internal sealed class StubState
{
    public const string CodeAlphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    public readonly object Gate = new();
    // Ключ подписи пакетов обновления создаётся при каждом запуске; открытая часть уходит агенту.
    public readonly RSA UpdateKey = RSA.Create(2048);
    public readonly Dictionary<string, Organization> Organizations = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, EnrollmentToken> EnrollmentTokens = new(StringComparer.Ordinal);
    public readonly Dictionary<string, PairingCode> PairingCodes = new(StringComparer.Ordinal);
    public readonly Dictionary<Guid, Device> ActivationAttempts = new();
    public readonly Dictionary<string, Device> DevicesByTokenHash = new(StringComparer.Ordinal);
    public readonly Dictionary<string, Site> Sites = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<UpdateRelease> Updates = new();
    public long NextSiteAppointmentId = 1;

    public string PublicKeyPem => UpdateKey.ExportSubjectPublicKeyInfoPem();

    public Organization Org(string? code)
    {
        var key = string.IsNullOrWhiteSpace(code) ? "clinic-1" : code.Trim();
        if (!Organizations.TryGetValue(key, out var org)) Organizations[key] = org = new Organization { Code = key };
        return org;
    }

    public Site Site(string? path)
    {
        var key = NormalizeSitePath(path);
        if (!Sites.TryGetValue(key, out var site)) Sites[key] = site = new Site { Path = key };
        return site;
    }

    public static string NormalizeSitePath(string? path) => (path ?? "").Trim().Trim('/');

    public static string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static string Sha256Hex(string text) => Sha256Hex(Encoding.UTF8.GetBytes(text));

    public static string RandomToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string NewPairingCode()
    {
        var chars = new char[12];
        for (var i = 0; i < chars.Length; i++) chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
        var s = new string(chars);
        return $"FM-{s[..4]}-{s[4..8]}-{s[8..]}";
    }
}

internal sealed class Organization
{
    public string Code { get; init; } = "";
    public string Name { get; set; } = "Клиника «Тест»";
    public string CompanyName { get; set; } = "ООО «Тестовая клиника»";
    public List<Operator> Operators { get; } = new();
}

internal sealed class EnrollmentToken
{
    public string Token { get; init; } = "";
    public string OrganizationCode { get; init; } = "";
    public DateTimeOffset ExpiresAt { get; init; }
    public bool Used { get; set; }
}

internal sealed class PairingCode
{
    public string Code { get; init; } = "";
    public string OrganizationCode { get; init; } = "";
    public string Organization { get; init; } = "";
    public string CompanyName { get; init; } = "";
    public string SiteName { get; init; } = "";
    public string SiteUrl { get; init; } = "";
    public string ControlUrl { get; init; } = "";
    public string Role { get; init; } = "workplace";
    public string Label { get; init; } = "";
    public string WorkplaceMode { get; init; } = "shared";
    public string ProfileLabel { get; init; } = "";
    public int ExpectedEmployeeCount { get; init; } = 1;
    public List<string> Products { get; init; } = new();
    public DateTimeOffset ExpiresAt { get; init; }
    public string PreviewToken { get; set; } = "";
    public DateTimeOffset PreviewExpiresAt { get; set; }
    public Guid? UsedByAttempt { get; set; }
}

internal sealed class Device
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Organization Org { get; init; } = null!;
    public string TokenHash { get; init; } = "";
    public string Name { get; init; } = "";
    public string Channel { get; init; } = "stable";
    public string Role { get; init; } = "workplace";
    public string WorkplaceMode { get; init; } = "shared";
    public Guid PhysicalWorkstationId { get; init; }
    public string ProfileLabel { get; init; } = "";
    public int ExpectedEmployeeCount { get; init; } = 1;
    public PairingCode? Pairing { get; init; }
    public List<Guid> ActiveOperators { get; } = new();
    public DateTimeOffset? SessionStartedAt { get; set; }
    public int Heartbeats { get; set; }
    public DateTimeOffset? LastHeartbeatAt { get; set; }
    public string LastHeartbeat { get; set; } = "";
}

internal sealed class Operator
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string Role { get; init; } = "operator";
    public string Pin { get; init; } = "";
    public OperatorView View() => new(Id, Name, Role, Pin.Length > 0);
}

internal sealed record OperatorView(Guid Id, string Name, string Role, bool PinRequired);

/// <summary>
/// Запись к врачу на сайте WordPress.
/// </summary>
internal sealed class Lead
{
    public long Id { get; init; }
    public string PatientName { get; init; } = "";
    public string Phone { get; init; } = "";
    public string? Email { get; init; }
    public string? Doctor { get; init; }
    public string AppointmentAt { get; init; } = "";
    public string Comment { get; init; } = "";
    public string? SourceUrl { get; init; }
    public string? SourceTitle { get; init; }
    public string? SourceSection { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public string Status { get; set; } = "";
}

internal sealed class Site
{
    public string Path { get; init; } = "";
    public string ApiKey { get; set; } = "";
    public string Name { get; set; } = "Сайт клиники";
    public string CompanyName { get; set; } = "Клиника «Тест»";
    public List<Lead> Appointments { get; } = new();
}

internal sealed class UpdateRelease
{
    public string Version { get; init; } = "";
    public string Channel { get; init; } = "stable";
    public byte[] Package { get; init; } = [];
    public string Sha256 { get; init; } = "";
    public string Signature { get; init; } = "";
    public bool Mandatory { get; init; }
    public string Summary { get; init; } = "";
    public DateTimeOffset PublishedAt { get; init; } = DateTimeOffset.UtcNow;
}
