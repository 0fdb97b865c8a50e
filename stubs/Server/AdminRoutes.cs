// Заменитель: люди вокруг продукта — кабинет RalreDex (токены регистрации, коды подключения,
// сотрудники, публикация обновлений) и администратор WordPress (ключ API плагина, записи на сайте).
// Только для тестов и ручных прогонов.
using System.Security.Cryptography;

namespace RalreDex.StubServer;

internal static class AdminRoutes
{
    internal sealed record EnrollmentTokenRequest(string? OrganizationCode, string? OrganizationName, string? CompanyName, int? ExpiresInMinutes);
    internal sealed record PairingCodeRequest(string? OrganizationCode, string? Organization, string? CompanyName, string? SiteName, string? SiteUrl,
        string? ControlUrl, string? Role, string? Label, string? WorkplaceMode, string? ProfileLabel, int? ExpectedEmployeeCount,
        List<string>? Products, int? ExpiresInMinutes);
    internal sealed record OperatorRequest(string? OrganizationCode, string? Name, string? Role, string? Pin);
    internal sealed record LeadRequest(string? OrganizationCode, string? Site, string? PatientName, string? Phone, string? Email, string? Doctor,
        string? AppointmentAt, string? Comment, string? SourceUrl, string? SourceTitle, string? SourceSection);
    internal sealed record SiteKeyRequest(string? Site, string? ApiKey, string? SiteName, string? CompanyName);

    static IResult Error(int status, string message) => PlatformRoutes.Error(status, message);

    public static void Map(WebApplication app, StubState s)
    {
        app.MapPost("/stub/enrollment-tokens", (EnrollmentTokenRequest body) =>
        {
            lock (s.Gate)
            {
                var org = s.Org(body.OrganizationCode);
                if (!string.IsNullOrWhiteSpace(body.OrganizationName)) org.Name = body.OrganizationName.Trim();
                if (!string.IsNullOrWhiteSpace(body.CompanyName)) org.CompanyName = body.CompanyName.Trim();
                var token = new EnrollmentToken
                {
                    Token = StubState.RandomToken(),
                    OrganizationCode = org.Code,
                    ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(body.ExpiresInMinutes ?? 60)
                };
                s.EnrollmentTokens[token.Token] = token;
                return Results.Json(new { token = token.Token, organizationCode = org.Code, expiresAt = token.ExpiresAt });
            }
        });

        app.MapPost("/stub/pairing-codes", (PairingCodeRequest body) =>
        {
            lock (s.Gate)
            {
                var org = s.Org(body.OrganizationCode);
                var role = body.Role ?? "workplace";
                var code = new PairingCode
                {
                    Code = StubState.NewPairingCode(),
                    OrganizationCode = org.Code,
                    Organization = body.Organization ?? org.Name,
                    CompanyName = body.CompanyName ?? org.CompanyName,
                    SiteName = body.SiteName ?? "Сайт клиники",
                    SiteUrl = body.SiteUrl ?? "https://clinic.example.test",
                    ControlUrl = body.ControlUrl ?? (role == "director" ? "https://admin.clinic.example.test/" : ""),
                    Role = role,
                    Label = body.Label ?? "",
                    WorkplaceMode = role == "director" ? "personal" : body.WorkplaceMode ?? "shared",
                    ProfileLabel = body.ProfileLabel ?? "",
                    ExpectedEmployeeCount = body.ExpectedEmployeeCount ?? 1,
                    Products = body.Products ?? ["rflux", "lflux"],
                    ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(body.ExpiresInMinutes ?? 60)
                };
                s.PairingCodes[code.Code] = code;
                return Results.Json(new { code = code.Code, organizationCode = org.Code, expiresAt = code.ExpiresAt });
            }
        });

        app.MapPost("/stub/operators", (OperatorRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name)) return Error(400, "Укажите имя сотрудника.");
            lock (s.Gate)
            {
                var op = new Operator { Name = body.Name.Trim(), Role = body.Role ?? "operator", Pin = body.Pin?.Trim() ?? "" };
                s.Org(body.OrganizationCode).Operators.Add(op);
                return Results.Json(op.View());
            }
        });

        app.MapPut("/stub/sites/api-key", (SiteKeyRequest body) =>
        {
            lock (s.Gate)
            {
                var site = s.Site(body.Site);
                site.ApiKey = body.ApiKey?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(body.SiteName)) site.Name = body.SiteName.Trim();
                if (!string.IsNullOrWhiteSpace(body.CompanyName)) site.CompanyName = body.CompanyName.Trim();
                return Results.Json(new { site = site.Path, apiKey = site.ApiKey });
            }
        });

        app.MapPost("/stub/sites/appointments", (LeadRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.PatientName) || string.IsNullOrWhiteSpace(body.Phone)) return Error(400, "Укажите имя и телефон.");
            lock (s.Gate)
            {
                var site = s.Site(body.Site);
                var appointment = NewLead(s.NextSiteAppointmentId++, body);
                site.Appointments.Add(appointment);
                return Results.Json(new { id = appointment.Id });
            }
        });

        app.MapPost("/stub/updates", async (HttpRequest request, string? version, string? channel, bool? mandatory, string? summary) =>
        {
            if (!Version.TryParse(version, out var parsed) || parsed.Build < 0 || parsed.Revision >= 0) return Error(400, "Версия должна быть вида x.y.z.");
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            var package = buffer.ToArray();
            if (package.Length == 0) return Error(400, "Пустой пакет обновления.");
            lock (s.Gate)
            {
                var release = new UpdateRelease
                {
                    Version = parsed.ToString(3),
                    Channel = string.IsNullOrWhiteSpace(channel) ? "stable" : channel.Trim(),
                    Package = package,
                    Sha256 = StubState.Sha256Hex(package),
                    Signature = Convert.ToBase64String(s.UpdateKey.SignData(package, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
                    Mandatory = mandatory ?? false,
                    Summary = summary ?? $"Версия {parsed.ToString(3)}"
                };
                if (s.Updates.Any(u => u.Channel == release.Channel && u.Version == release.Version)) return Error(409, "Эта версия уже опубликована.");
                s.Updates.Add(release);
                return Results.Json(new { version = release.Version, channel = release.Channel, packageSha256 = release.Sha256, packageSignature = release.Signature });
            }
        });

        app.MapGet("/stub/devices", () =>
        {
            lock (s.Gate)
                return Results.Json(s.DevicesByTokenHash.Values.Select(d => new
                {
                    id = d.Id, organizationCode = d.Org.Code, name = d.Name, role = d.Role, heartbeats = d.Heartbeats,
                    lastHeartbeatAt = d.LastHeartbeatAt, lastHeartbeat = d.LastHeartbeat
                }).ToList());
        });

        app.MapGet("/stub/public-key", () => Results.Text(s.PublicKeyPem, "application/x-pem-file"));
    }

    static Lead NewLead(long id, LeadRequest body) => new()
    {
        Id = id,
        PatientName = body.PatientName?.Trim() ?? "",
        Phone = body.Phone?.Trim() ?? "",
        Email = body.Email,
        Doctor = body.Doctor,
        AppointmentAt = body.AppointmentAt ?? "",
        Comment = body.Comment ?? "",
        SourceUrl = body.SourceUrl,
        SourceTitle = body.SourceTitle,
        SourceSection = body.SourceSection
    };
}
