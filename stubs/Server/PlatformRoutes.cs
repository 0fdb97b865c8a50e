// Заменитель: API платформы RalreDex (регистрация, подключение по коду, устройства, сотрудники, обновления агента) —
// пути и поля как у агента (005 PlatformApiClient.cs) и установщика (002 PairingApiClient.cs).
// Лицензия здесь всегда не выдана: продукты RFlux, LFlux и панель директора выключены.
using System.Text.Json;

namespace RalreDex.StubServer;

internal static class PlatformRoutes
{
    internal sealed record EnrollRequest(string? OrganizationCode, string? DeviceName, string? Platform, string? Architecture,
        string? Channel, string? Role, string? WorkplaceMode, string? PhysicalWorkstationId, string? ProfileLabel, int ExpectedEmployeeCount);
    internal sealed record PreviewRequest(string? Code, string? Platform, string? Architecture, string? MachineName, string? SetupVersion);
    internal sealed record ActivateRequest(string? Code, string? PreviewToken, string? DeviceName, string? Platform, string? Architecture,
        string? Channel, string? AgentVersion, Guid ActivationAttemptId, string? DeviceTokenHash);

    public static IResult Error(int status, string message, string? code = null) =>
        code is null ? Results.Json(new { message }, statusCode: status) : Results.Json(new { code, message }, statusCode: status);

    static Device Dev(HttpContext http) => (Device)http.Items["device"]!;

    /// <summary>
    /// Маршруты устройства (api/v1/devices/…, api/v1/updates/…) требуют Authorization: Bearer с токеном,
    /// SHA-256 которого сервер знает; проверка идёт до разбора тела.
    /// </summary>
    public static void UseDeviceAuthentication(WebApplication app, StubState s) => app.Use(async (http, next) =>
    {
        var path = http.Request.Path.Value ?? "";
        if (path.StartsWith("/api/v1/devices", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/api/v1/updates", StringComparison.OrdinalIgnoreCase))
        {
            var header = http.Request.Headers.Authorization.ToString();
            Device? device = null;
            if (header.StartsWith("Bearer ", StringComparison.Ordinal) && header.Length > 7)
                lock (s.Gate) s.DevicesByTokenHash.TryGetValue(StubState.Sha256Hex(header[7..].Trim()), out device);
            if (device is null)
            {
                await Error(401, "Токен устройства не принят.").ExecuteAsync(http);
                return;
            }
            http.Items["device"] = device;
        }
        await next(http);
    });

    public static void Map(WebApplication app, StubState s)
    {
        app.MapPost("/api/v1/enroll", (HttpContext http, EnrollRequest body) =>
        {
            var token = http.Request.Headers["X-RalreDex-Enrollment-Token"].ToString().Trim();
            if (token.Length == 0) return Error(401, "Нет токена регистрации.");
            var role = body.Role ?? "workplace";
            var mode = body.WorkplaceMode ?? "shared";
            if (role is not ("workplace" or "director") || mode is not ("personal" or "shared" or "os-profiles")
                || body.ExpectedEmployeeCount is < 1 or > 50 || body.Platform != "windows")
                return Error(400, "Некорректные данные регистрации.");
            lock (s.Gate)
            {
                if (!s.EnrollmentTokens.TryGetValue(token, out var issued)
                    || !string.Equals(issued.OrganizationCode, body.OrganizationCode?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return Error(404, "Организация или токен регистрации не найдены.");
                if (issued.Used) return Error(409, "Токен регистрации уже использован.");
                if (issued.ExpiresAt <= DateTimeOffset.UtcNow) return Error(410, "Срок действия токена регистрации истёк.");
                issued.Used = true;
                var deviceToken = StubState.RandomToken();
                var device = new Device
                {
                    Org = s.Org(issued.OrganizationCode),
                    TokenHash = StubState.Sha256Hex(deviceToken),
                    Name = body.DeviceName ?? "",
                    Channel = Channel(body.Channel),
                    Role = role,
                    WorkplaceMode = role == "director" ? "personal" : mode,
                    PhysicalWorkstationId = Guid.TryParse(body.PhysicalWorkstationId, out var workstation) ? workstation : Guid.Empty,
                    ProfileLabel = body.ProfileLabel ?? "",
                    ExpectedEmployeeCount = body.ExpectedEmployeeCount
                };
                s.DevicesByTokenHash[device.TokenHash] = device;
                return Results.Json(Enrollment(s, device, deviceToken));
            }
        });

        app.MapPost("/api/v1/pairing/preview", (PreviewRequest body) =>
        {
            lock (s.Gate)
            {
                if (body.Code is null || !s.PairingCodes.TryGetValue(body.Code, out var code))
                    return Error(404, "Код подключения не найден.", "pairing_not_found");
                if (code.UsedByAttempt is not null) return Error(409, "Код подключения уже использован.", "pairing_already_used");
                if (code.ExpiresAt <= DateTimeOffset.UtcNow) return Error(410, "Срок действия кода истёк.", "pairing_expired");
                if (code.Products.Count == 0) return Error(409, "Для сайта не включён ни один продукт.", "product_disabled");
                code.PreviewToken = StubState.RandomToken();
                code.PreviewExpiresAt = new[] { DateTimeOffset.UtcNow.AddMinutes(10), code.ExpiresAt }.Min();
                return Results.Json(new
                {
                    previewToken = code.PreviewToken,
                    previewExpiresAt = code.PreviewExpiresAt,
                    organization = code.Organization,
                    companyName = code.CompanyName,
                    siteName = code.SiteName,
                    siteUrl = code.SiteUrl,
                    role = code.Role,
                    label = code.Label,
                    workplaceMode = code.WorkplaceMode,
                    profileLabel = code.ProfileLabel,
                    expectedEmployeeCount = code.ExpectedEmployeeCount,
                    products = code.Products,
                    expiresAt = code.ExpiresAt
                });
            }
        });

        app.MapPost("/api/v1/pairing/activate", (ActivateRequest body) =>
        {
            var hash = body.DeviceTokenHash?.Trim() ?? "";
            if (body.ActivationAttemptId == Guid.Empty || hash.Length != 64 || !hash.All(Uri.IsHexDigit) || hash != hash.ToLowerInvariant())
                return Error(400, "Некорректный запрос подключения.");
            lock (s.Gate)
            {
                // Повтор той же попытки (тот же код и тот же хэш токена) получает то же устройство.
                if (s.ActivationAttempts.TryGetValue(body.ActivationAttemptId, out var known))
                    return known.Pairing!.Code == body.Code && known.TokenHash == hash
                        ? Results.Json(Activation(s, known))
                        : Error(409, "Код подключения уже использован.", "pairing_already_used");
                if (body.Code is null || !s.PairingCodes.TryGetValue(body.Code, out var code))
                    return Error(404, "Код подключения не найден.", "pairing_not_found");
                if (code.UsedByAttempt is not null) return Error(409, "Код подключения уже использован.", "pairing_already_used");
                if (code.ExpiresAt <= DateTimeOffset.UtcNow) return Error(410, "Срок действия кода истёк.", "pairing_expired");
                if (code.PreviewToken.Length == 0 || body.PreviewToken != code.PreviewToken)
                    return Error(409, "Сначала проверьте код подключения в установщике.", "preview_required");
                if (code.PreviewExpiresAt <= DateTimeOffset.UtcNow) return Error(410, "Срок проверки кода истёк.", "pairing_expired");
                if (s.DevicesByTokenHash.ContainsKey(hash)) return Error(409, "Этот токен устройства уже зарегистрирован.");
                var device = new Device
                {
                    Org = s.Org(code.OrganizationCode),
                    TokenHash = hash,
                    Name = body.DeviceName ?? "",
                    Channel = Channel(body.Channel),
                    Role = code.Role,
                    WorkplaceMode = code.Role == "director" ? "personal" : code.WorkplaceMode,
                    ProfileLabel = code.ProfileLabel,
                    ExpectedEmployeeCount = code.ExpectedEmployeeCount,
                    Pairing = code
                };
                code.UsedByAttempt = body.ActivationAttemptId;
                s.ActivationAttempts[body.ActivationAttemptId] = device;
                s.DevicesByTokenHash[hash] = device;
                return Results.Json(Activation(s, device));
            }
        });

        app.MapPost("/api/v1/devices/heartbeat", (HttpContext http, JsonElement body) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                device.Heartbeats++;
                device.LastHeartbeatAt = DateTimeOffset.UtcNow;
                device.LastHeartbeat = body.GetRawText();
            }
            return Results.NoContent();
        });

        app.MapGet("/api/v1/devices/config", (HttpContext http) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                var org = device.Org;
                return Results.Json(new
                {
                    schema_version = 3,
                    // Лицензия не выдана: оба продукта выключены всегда.
                    products = new { rflux = new { enabled = false }, lflux = new { enabled = false }, director = new { enabled = false } },
                    operatorPolicy = new
                    {
                        mode = device.WorkplaceMode,
                        actionsEnabled = true,
                        boundOperatorId = (Guid?)null,
                        allowedOperatorIds = org.Operators.Select(o => o.Id).ToList(),
                        requireExplicitSelection = device.WorkplaceMode != "personal",
                        requirePin = org.Operators.Any(o => o.Pin.Length > 0)
                    },
                    device = DeviceView(device),
                    branding = new { companyName = org.CompanyName, displayName = org.Name, notificationTitle = "Новая заявка", logoUrl = "" }
                });
            }
        });

        app.MapGet("/api/v1/devices/operators", (HttpContext http) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                var active = device.ActiveOperators.Select(id => device.Org.Operators.First(o => o.Id == id).View()).ToList();
                return Results.Json(new
                {
                    activeOperator = active.LastOrDefault(),
                    activeOperators = active,
                    sessionStartedAt = device.SessionStartedAt,
                    items = device.Org.Operators.Select(o => o.View())
                });
            }
        });

        MapUpdates(app, s);
    }

    static void MapUpdates(WebApplication app, StubState s)
    {
        app.MapGet("/api/v1/updates/{product}/{channel}/manifest", (HttpContext http, string product, string channel, string? currentVersion) =>
        {
            if (product != "ralredex-agent") return Error(404, "Продукт не найден.");
            Version.TryParse(currentVersion, out var current);
            lock (s.Gate)
            {
                var latest = s.Updates.Where(u => u.Channel == channel)
                    .OrderByDescending(u => Version.Parse(u.Version)).FirstOrDefault();
                if (latest is null || (current is not null && Version.Parse(latest.Version) <= current))
                    return Results.Json(new { updateAvailable = false, version = "", mandatory = false, summary = "",
                        newFeatures = Array.Empty<string>(), fixes = Array.Empty<string>(), importantChanges = Array.Empty<string>(),
                        compatibility = "", releaseNotes = "" });
                var request = http.Request;
                return Results.Json(new
                {
                    updateAvailable = true,
                    version = latest.Version,
                    mandatory = latest.Mandatory,
                    summary = latest.Summary,
                    newFeatures = new[] { latest.Summary },
                    fixes = Array.Empty<string>(),
                    importantChanges = Array.Empty<string>(),
                    compatibility = "Windows 10 и новее",
                    releaseNotes = latest.Summary,
                    packageUrl = $"{request.Scheme}://{request.Host}/api/v1/updates/ralredex-agent/{Uri.EscapeDataString(channel)}/packages/{latest.Version}.zip",
                    packageSha256 = latest.Sha256,
                    packageSignature = latest.Signature
                });
            }
        });

        app.MapGet("/api/v1/updates/{product}/{channel}/packages/{version}.zip", (string product, string channel, string version) =>
        {
            lock (s.Gate)
            {
                var release = s.Updates.FirstOrDefault(u => product == "ralredex-agent" && u.Channel == channel && u.Version == version);
                return release is null ? Error(404, "Пакет обновления не найден.") : Results.Bytes(release.Package, "application/zip");
            }
        });
    }

    internal static object Feed(IReadOnlyList<Lead> all, long afterId, bool newest, int limit, Func<Lead, object> view)
    {
        if (newest)
        {
            var recent = all.OrderBy(l => l.Id).TakeLast(Math.Clamp(limit, 1, 500)).ToList();
            return new { items = recent.Select(view), lastId = recent.LastOrDefault()?.Id ?? 0, hasMore = false, isRecent = true };
        }
        const int pageSize = 100;
        var page = all.Where(l => l.Id > afterId).OrderBy(l => l.Id).Take(pageSize + 1).ToList();
        var hasMore = page.Count > pageSize;
        if (hasMore) page.RemoveAt(pageSize);
        return new { items = page.Select(view), lastId = page.LastOrDefault()?.Id ?? Math.Max(0, afterId), hasMore, isRecent = false };
    }

    internal static object LeadView(Lead l, string adminUrl) => new
    {
        id = l.Id,
        patientName = l.PatientName,
        phone = l.Phone,
        email = l.Email,
        doctor = l.Doctor,
        appointmentAt = l.AppointmentAt,
        comment = l.Comment,
        adminUrl,
        createdAt = l.CreatedAt.ToString("O"),
        status = l.Status,
        sourceUrl = l.SourceUrl,
        sourceTitle = l.SourceTitle,
        sourceSection = l.SourceSection
    };

    static object DeviceView(Device d) => new
    {
        id = d.Id,
        name = d.Name,
        organization = d.Org.Code,
        role = d.Role,
        workplaceMode = d.WorkplaceMode,
        profileLabel = d.ProfileLabel,
        expectedEmployeeCount = d.ExpectedEmployeeCount,
        physicalWorkstationId = d.PhysicalWorkstationId,
        channel = d.Channel
    };

    static object Enrollment(StubState s, Device d, string deviceToken) => new
    {
        deviceId = d.Id,
        deviceToken,
        channel = d.Channel,
        publicKeyPem = s.PublicKeyPem,
        workplaceMode = d.WorkplaceMode,
        physicalWorkstationId = d.PhysicalWorkstationId,
        profileLabel = d.ProfileLabel,
        expectedEmployeeCount = d.ExpectedEmployeeCount
    };

    // Токен устройства при подключении по коду делает сам агент; сервер знает только его хэш.
    static object Activation(StubState s, Device d) => new
    {
        enrollment = Enrollment(s, d, ""),
        role = d.Role,
        siteUrl = d.Pairing!.SiteUrl,
        controlUrl = d.Pairing.ControlUrl,
        organization = d.Pairing.Organization,
        siteName = d.Pairing.SiteName,
        label = d.Pairing.Label,
        products = d.Pairing.Products
    };

    static string Channel(string? channel) => channel?.Trim() is "beta" ? "beta" : "stable";
}
