// Заменитель: API платформы RalreDex (регистрация, подключение по коду, устройства, заявки RFlux,
// сотрудники, чаты LFlux, аналитика директора, окна Stom, уведомления, обновления агента) —
// пути и поля как у агента (005 PlatformApiClient.cs) и установщика (002 PairingApiClient.cs).
// Лицензия здесь всегда не выдана: продукты RFlux, LFlux и панель директора выключены.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace RalreDex.StubServer;

internal static class PlatformRoutes
{
    internal sealed record EnrollRequest(string? OrganizationCode, string? DeviceName, string? Platform, string? Architecture,
        string? Channel, string? Role, string? WorkplaceMode, string? PhysicalWorkstationId, string? ProfileLabel, int ExpectedEmployeeCount);
    internal sealed record PreviewRequest(string? Code, string? Platform, string? Architecture, string? MachineName, string? SetupVersion);
    internal sealed record ActivateRequest(string? Code, string? PreviewToken, string? DeviceName, string? Platform, string? Architecture,
        string? Channel, string? AgentVersion, Guid ActivationAttemptId, string? DeviceTokenHash);
    internal sealed record OperatorRequest(Guid? OperatorId, string? Pin);
    internal sealed record StatusRequest(string? Status, Guid? OperatorId, string? Pin);
    internal sealed record MessageRequest(string? Message, Guid? OperatorId, string? Pin);
    internal sealed record ReadRequest(long LastMessageId);
    internal sealed record NotificationItem(string? Kind, string? ItemId, Guid LeaseId);
    internal sealed record ClaimRequest(bool InteractiveSession, List<NotificationItem>? Items);
    internal sealed record AckRequest(List<NotificationItem>? Items);
    internal sealed record SlotRequest(Guid? OperatorId, string? Pin, Guid? ConnectorId, DateTimeOffset? StartAt, DateTimeOffset? EndAt,
        string? DoctorName, string? Specialty, string? ServiceName, string? BranchName, string? Note, bool? Publish);

    static readonly string[] LeadStatuses = ["accepted", "contacted", "booked", "completed", "lost", "spam"];
    static readonly TimeSpan LeaseTime = TimeSpan.FromMinutes(2);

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

        app.MapGet("/api/v1/devices/leads", (HttpContext http, long? afterId, string? newest, int? limit) =>
        {
            var device = Dev(http);
            lock (s.Gate)
                return Results.Json(Feed(device.Org.Leads, afterId ?? 0, newest is "true" or "1", limit ?? 500,
                    lead => LeadView(lead, device.Org, device, "")));
        });

        app.MapPost("/api/v1/devices/leads/{id:long}/claim", (HttpContext http, long id, OperatorRequest body) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                if (CheckOperator(device.Org, body.OperatorId, body.Pin, out var op) is { } refused) return refused;
                var lead = device.Org.Leads.FirstOrDefault(l => l.Id == id);
                if (lead is null) return Error(404, "Заявка не найдена.");
                if (lead.OperatorId is { } other && other != op.Id) return Error(409, "Заявку уже принял другой сотрудник.");
                lead.OperatorId = op.Id;
                lead.AcceptedAt ??= DateTimeOffset.UtcNow;
                if (lead.Status == "") lead.Status = "accepted";
                return Results.NoContent();
            }
        });

        app.MapMethods("/api/v1/devices/leads/{id:long}", ["PATCH"], (HttpContext http, long id, StatusRequest body) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                if (CheckOperator(device.Org, body.OperatorId, body.Pin, out var op) is { } refused) return refused;
                var lead = device.Org.Leads.FirstOrDefault(l => l.Id == id);
                if (lead is null) return Error(404, "Заявка не найдена.");
                if (!LeadStatuses.Contains(body.Status)) return Error(400, "Неизвестный статус заявки.");
                if (lead.OperatorId is { } other && other != op.Id) return Error(409, "Заявку ведёт другой сотрудник.");
                lead.OperatorId = op.Id;
                lead.AcceptedAt ??= DateTimeOffset.UtcNow;
                lead.Status = body.Status!;
                return Results.NoContent();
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

        app.MapPost("/api/v1/devices/operator-session", (HttpContext http, OperatorRequest body) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                if (CheckOperator(device.Org, body.OperatorId, body.Pin, out var op) is { } refused) return refused;
                if (!device.ActiveOperators.Contains(op.Id)) device.ActiveOperators.Add(op.Id);
                device.SessionStartedAt ??= DateTimeOffset.UtcNow;
                return Results.NoContent();
            }
        });

        app.MapDelete("/api/v1/devices/operator-session/{operatorId:guid}", (HttpContext http, Guid operatorId) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                device.ActiveOperators.Remove(operatorId);
                if (device.ActiveOperators.Count == 0) device.SessionStartedAt = null;
                return Results.NoContent();
            }
        });

        MapLFlux(app, s);
        MapStom(app, s);
        MapNotifications(app, s);
        MapUpdates(app, s);

        app.MapGet("/api/v1/devices/director/analytics", (HttpContext http, int? days) =>
        {
            var device = Dev(http);
            var period = Math.Clamp(days ?? 30, 1, 366);
            var since = DateTimeOffset.UtcNow.AddDays(-period);
            lock (s.Gate)
            {
                var org = device.Org;
                var leads = org.Leads.Where(l => l.CreatedAt >= since).ToList();
                var chats = org.Conversations.Where(c => c.CreatedAt >= since).ToList();
                return Results.Json(new
                {
                    periodDays = period,
                    generatedAt = DateTimeOffset.UtcNow,
                    rflux = new
                    {
                        total = leads.Count,
                        newCount = leads.Count(l => l.Status == ""),
                        accepted = leads.Count(l => l.Status == "accepted"),
                        contacted = leads.Count(l => l.Status == "contacted"),
                        booked = leads.Count(l => l.Status == "booked"),
                        completed = leads.Count(l => l.Status == "completed"),
                        lost = leads.Count(l => l.Status == "lost"),
                        averageAcceptanceSeconds = Average(leads.Select(l => l.AcceptedAt - l.CreatedAt))
                    },
                    lflux = new
                    {
                        total = chats.Count,
                        open = chats.Count(c => c.Status != "closed"),
                        closed = chats.Count(c => c.Status == "closed"),
                        averageFirstResponseSeconds = Average(chats.Select(c => c.FirstResponseAt - c.CreatedAt))
                    },
                    operators = org.Operators.Select(o => new
                    {
                        operatorId = o.Id,
                        name = o.Name,
                        accepted = leads.Count(l => l.OperatorId == o.Id),
                        completed = leads.Count(l => l.OperatorId == o.Id && l.Status == "completed"),
                        conversations = chats.Count(c => c.OperatorId == o.Id),
                        averageAcceptanceSeconds = Average(leads.Where(l => l.OperatorId == o.Id).Select(l => l.AcceptedAt - l.CreatedAt))
                    })
                });
            }
        });
    }

    static void MapLFlux(WebApplication app, StubState s)
    {
        const string root = "/api/v1/devices/lflux/conversations";
        app.MapGet(root, (HttpContext http, string? status, int? offset, int? limit) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                var org = device.Org;
                var all = org.Conversations
                    .Where(c => string.IsNullOrWhiteSpace(status) || c.Status == status)
                    .OrderByDescending(c => c.Messages.LastOrDefault()?.CreatedAt ?? c.CreatedAt).ToList();
                var from = Math.Max(0, offset ?? 0);
                var page = all.Skip(from).Take(Math.Clamp(limit ?? 100, 1, 250)).ToList();
                var active = device.ActiveOperators.Select(id => org.Operators.First(o => o.Id == id)).LastOrDefault();
                return Results.Json(new
                {
                    unreadCount = org.Conversations.Sum(Unread),
                    totalCount = all.Count,
                    hasMore = from + page.Count < all.Count,
                    nextOffset = from + page.Count,
                    @operator = new { name = active?.Name ?? "", status = active is null ? "offline" : "online" },
                    items = page.Select(c => ConversationView(c, org, device))
                });
            }
        });

        app.MapGet(root + "/{id:guid}/messages", (HttpContext http, Guid id) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                var c = device.Org.Conversations.FirstOrDefault(x => x.Id == id);
                if (c is null) return Error(404, "Диалог не найден.");
                return Results.Json(new
                {
                    conversation = ConversationView(c, device.Org, device),
                    messages = c.Messages.Select(m => new { id = m.Id, sender = m.Sender, text = m.Text, createdAt = m.CreatedAt, operatorName = m.OperatorName }),
                    lastReadMessageId = c.LastReadMessageId
                });
            }
        });

        app.MapPost(root + "/{id:guid}/read", (HttpContext http, Guid id, ReadRequest body) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                var c = device.Org.Conversations.FirstOrDefault(x => x.Id == id);
                if (c is null) return Error(404, "Диалог не найден.");
                var last = c.Messages.LastOrDefault()?.Id ?? 0;
                c.LastReadMessageId = Math.Max(c.LastReadMessageId, Math.Min(body.LastMessageId, last));
                return Results.NoContent();
            }
        });

        app.MapPost(root + "/{id:guid}/claim", (HttpContext http, Guid id, OperatorRequest body) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                if (CheckOperator(device.Org, body.OperatorId, body.Pin, out var op) is { } refused) return refused;
                var c = device.Org.Conversations.FirstOrDefault(x => x.Id == id);
                if (c is null) return Error(404, "Диалог не найден.");
                if (c.Status == "closed") return Error(409, "Диалог закрыт.");
                if (c.OperatorId is { } other && other != op.Id) return Error(409, "Диалог уже ведёт другой сотрудник.");
                c.OperatorId = op.Id;
                c.DeviceId = device.Id;
                c.UpdatedAt = DateTimeOffset.UtcNow;
                return Results.NoContent();
            }
        });

        app.MapPost(root + "/{id:guid}/messages", (HttpContext http, Guid id, MessageRequest body) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                if (CheckOperator(device.Org, body.OperatorId, body.Pin, out var op) is { } refused) return refused;
                var c = device.Org.Conversations.FirstOrDefault(x => x.Id == id);
                if (c is null) return Error(404, "Диалог не найден.");
                if (string.IsNullOrWhiteSpace(body.Message)) return Error(400, "Пустое сообщение.");
                if (c.Status == "closed") return Error(409, "Диалог закрыт.");
                if (c.OperatorId is { } other && other != op.Id) return Error(409, "Диалог ведёт другой сотрудник.");
                var now = DateTimeOffset.UtcNow;
                c.OperatorId = op.Id;
                c.DeviceId = device.Id;
                c.Messages.Add(new ChatMessage(s.NextMessageId++, "operator", body.Message.Trim(), now, op.Name));
                c.FirstResponseAt ??= now;
                c.Status = "waiting_visitor";
                c.UpdatedAt = now;
                return Results.NoContent();
            }
        });

        app.MapMethods(root + "/{id:guid}", ["PATCH"], (HttpContext http, Guid id, StatusRequest body) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                if (CheckOperator(device.Org, body.OperatorId, body.Pin, out var op) is { } refused) return refused;
                var c = device.Org.Conversations.FirstOrDefault(x => x.Id == id);
                if (c is null) return Error(404, "Диалог не найден.");
                if (body.Status is not ("closed" or "waiting_operator")) return Error(400, "Неизвестный статус диалога.");
                if (c.OperatorId is { } other && other != op.Id) return Error(409, "Диалог ведёт другой сотрудник.");
                c.Status = body.Status;
                c.UpdatedAt = DateTimeOffset.UtcNow;
                return Results.NoContent();
            }
        });
    }

    static void MapStom(WebApplication app, StubState s)
    {
        const string root = "/api/v1/devices/stom/free-slots";
        app.MapGet(root, (HttpContext http, bool? includePast) =>
        {
            var device = Dev(http);
            lock (s.Gate)
                return Results.Json(new
                {
                    items = device.Org.Slots.Where(x => includePast == true || x.EndAt > DateTimeOffset.UtcNow).OrderBy(x => x.StartAt).ToList()
                });
        });

        app.MapPost(root, (HttpContext http, SlotRequest body) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                if (CheckOperator(device.Org, body.OperatorId, body.Pin, out _) is { } refused) return refused;
                if (body.StartAt is not { } start || body.EndAt is not { } end || end <= start || string.IsNullOrWhiteSpace(body.DoctorName))
                    return Error(422, "Укажите врача и время окна (конец позже начала).");
                var now = DateTimeOffset.UtcNow;
                var slot = new StomSlot
                {
                    ConnectorId = body.ConnectorId,
                    StartAt = start,
                    EndAt = end,
                    SiteName = device.Pairing?.SiteName ?? device.Org.Name,
                    DoctorName = body.DoctorName.Trim(),
                    Specialty = body.Specialty ?? "",
                    ServiceName = body.ServiceName ?? "",
                    BranchName = body.BranchName ?? "",
                    Note = body.Note ?? "",
                    Status = body.Publish == false ? "draft" : "published",
                    PublishedAt = body.Publish == false ? null : now
                };
                device.Org.Slots.Add(slot);
                return Results.Json(slot);
            }
        });

        app.MapMethods(root + "/{id:guid}", ["PATCH"], (HttpContext http, Guid id, SlotRequest body) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                if (CheckOperator(device.Org, body.OperatorId, body.Pin, out _) is { } refused) return refused;
                var slot = device.Org.Slots.FirstOrDefault(x => x.Id == id);
                if (slot is null) return Error(404, "Свободное окно не найдено.");
                if (slot.Status is not ("draft" or "published")) return Error(409, "Окно уже занято, изменить его нельзя.");
                var start = body.StartAt ?? slot.StartAt;
                var end = body.EndAt ?? slot.EndAt;
                if (end <= start) return Error(422, "Конец окна должен быть позже начала.");
                (slot.StartAt, slot.EndAt) = (start, end);
                slot.DoctorName = body.DoctorName ?? slot.DoctorName;
                slot.Specialty = body.Specialty ?? slot.Specialty;
                slot.ServiceName = body.ServiceName ?? slot.ServiceName;
                slot.BranchName = body.BranchName ?? slot.BranchName;
                slot.Note = body.Note ?? slot.Note;
                if (body.Publish == true && slot.Status == "draft") (slot.Status, slot.PublishedAt) = ("published", DateTimeOffset.UtcNow);
                slot.UpdatedAt = DateTimeOffset.UtcNow;
                return Results.Json(slot);
            }
        });

        app.MapDelete(root + "/{id:guid}", (HttpContext http, Guid id, [FromBody] OperatorRequest body) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                if (CheckOperator(device.Org, body.OperatorId, body.Pin, out _) is { } refused) return refused;
                var slot = device.Org.Slots.FirstOrDefault(x => x.Id == id);
                if (slot is null) return Error(404, "Свободное окно не найдено.");
                if (slot.Status is not ("draft" or "published")) return Error(409, "Окно уже занято пациентом.");
                slot.Status = "cancelled";
                slot.CancelledAt = slot.UpdatedAt = DateTimeOffset.UtcNow;
                return Results.NoContent();
            }
        });

        app.MapPost(root + "/{id:guid}/{action}", (HttpContext http, Guid id, string action, OperatorRequest body) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                if (CheckOperator(device.Org, body.OperatorId, body.Pin, out var op) is { } refused) return refused;
                var slot = device.Org.Slots.FirstOrDefault(x => x.Id == id);
                if (slot is null) return Error(404, "Свободное окно не найдено.");
                var now = DateTimeOffset.UtcNow;
                switch (action)
                {
                    case "take" when slot.Status == "reserved":
                        (slot.Status, slot.CallbackOperator, slot.CallbackClaimedAt) = ("callback_in_progress", op.View(), now);
                        break;
                    case "callback" when slot.Status == "callback_in_progress":
                        slot.CallbackCompletedAt = now;
                        break;
                    case "confirm" when slot.Status is "reserved" or "callback_in_progress":
                        (slot.Status, slot.ConfirmedBy, slot.ConfirmedAt) = ("booked", op.View(), now);
                        slot.CallbackCompletedAt ??= now;
                        break;
                    case "refuse" when slot.Status is "reserved" or "callback_in_progress":
                        slot.Status = "refused";
                        slot.CallbackCompletedAt ??= now;
                        break;
                    case "reopen" when slot.Status is "refused" or "cancelled" or "reserved" or "callback_in_progress":
                        (slot.Status, slot.PublishedAt, slot.ReservationLeadId, slot.ReservedAt) = ("published", now, null, null);
                        (slot.ClientName, slot.ClientPhone, slot.ClientMessage, slot.RequestedAt) = ("", "", "", null);
                        (slot.CallbackOperator, slot.CallbackClaimedAt, slot.CallbackCompletedAt) = (null, null, null);
                        slot.Reopened++;
                        break;
                    case "take" or "callback" or "confirm" or "refuse" or "reopen":
                        return Error(409, "Окно уже изменилось. Обновите список.");
                    default:
                        return Error(404, "Неизвестное действие.");
                }
                slot.UpdatedAt = now;
                return Results.Json(slot);
            }
        });

        app.MapGet("/api/v1/devices/director/stom/free-slots/statistics", (HttpContext http, int? days) =>
        {
            var device = Dev(http);
            var period = Math.Clamp(days ?? 30, 1, 366);
            var since = DateTimeOffset.UtcNow.AddDays(-period);
            lock (s.Gate)
            {
                var slots = device.Org.Slots.Where(x => x.CreatedAt >= since).ToList();
                var reserved = slots.Where(x => x.ReservedAt is not null).ToList();
                var confirmed = slots.Count(x => x.Status == "booked");
                return Results.Json(new
                {
                    periodDays = period,
                    generatedAt = DateTimeOffset.UtcNow,
                    published = slots.Count(x => x.PublishedAt is not null),
                    reservations = reserved.Count,
                    awaitingCallback = slots.Count(x => x.Status == "reserved"),
                    callbackInProgress = slots.Count(x => x.Status == "callback_in_progress"),
                    confirmed,
                    refused = slots.Count(x => x.Status == "refused"),
                    reopened = slots.Sum(x => x.Reopened),
                    cancelled = slots.Count(x => x.Status == "cancelled"),
                    conversionPercent = reserved.Count == 0 ? 0 : Math.Round(100.0 * confirmed / reserved.Count, 1),
                    averageResponseSeconds = Average(reserved.Select(x => x.CallbackClaimedAt - x.ReservedAt)),
                    averageConfirmationSeconds = Average(reserved.Select(x => x.ConfirmedAt - x.ReservedAt)),
                    operators = device.Org.Operators.Select(o => new
                    {
                        operatorId = o.Id,
                        name = o.Name,
                        reservations = reserved.Count(x => x.CallbackOperator?.Id == o.Id),
                        claimed = reserved.Count(x => x.CallbackOperator?.Id == o.Id),
                        callbacks = reserved.Count(x => x.CallbackOperator?.Id == o.Id && x.CallbackCompletedAt is not null),
                        confirmed = slots.Count(x => x.ConfirmedBy?.Id == o.Id),
                        refused = slots.Count(x => x.CallbackOperator?.Id == o.Id && x.Status == "refused"),
                        averageResponseSeconds = Average(reserved.Where(x => x.CallbackOperator?.Id == o.Id).Select(x => x.CallbackClaimedAt - x.ReservedAt)),
                        averageConfirmationSeconds = Average(slots.Where(x => x.ConfirmedBy?.Id == o.Id).Select(x => x.ConfirmedAt - x.ReservedAt))
                    })
                });
            }
        });
    }

    static void MapNotifications(WebApplication app, StubState s)
    {
        // Одно уведомление показывает одно рабочее место организации: первое, взявшее аренду;
        // после подтверждения оно больше никому не выдаётся.
        app.MapPost("/api/v1/devices/desktop-notifications/claim", (HttpContext http, ClaimRequest body) =>
        {
            var device = Dev(http);
            if (!body.InteractiveSession)
                return Results.Json(new { items = Array.Empty<object>(), deliveryMode = "lease", reason = "no_interactive_session" });
            lock (s.Gate)
            {
                var now = DateTimeOffset.UtcNow;
                var granted = new List<object>();
                foreach (var item in body.Items ?? [])
                {
                    var kind = item.Kind?.Trim().ToLowerInvariant();
                    if (kind is not ("rflux" or "lflux") || string.IsNullOrWhiteSpace(item.ItemId)) continue;
                    var key = kind + ":" + item.ItemId;
                    if (device.Org.Leases.TryGetValue(key, out var lease))
                    {
                        if (lease.Delivered) continue;
                        if (lease.DeviceId != device.Id && lease.ExpiresAt > now) continue;
                        if (lease.DeviceId != device.Id || lease.ExpiresAt <= now) lease.LeaseId = Guid.NewGuid();
                        lease.DeviceId = device.Id;
                        lease.ExpiresAt = now + LeaseTime;
                    }
                    else device.Org.Leases[key] = lease = new NotificationLease { LeaseId = Guid.NewGuid(), DeviceId = device.Id, ExpiresAt = now + LeaseTime };
                    granted.Add(new { kind, itemId = item.ItemId, leaseId = lease.LeaseId });
                }
                return Results.Json(new { items = granted, deliveryMode = "lease", reason = granted.Count == 0 ? "not_selected" : "" });
            }
        });

        app.MapPost("/api/v1/devices/desktop-notifications/ack", (HttpContext http, AckRequest body) =>
        {
            var device = Dev(http);
            lock (s.Gate)
            {
                var status = "delivered";
                foreach (var item in body.Items ?? [])
                {
                    var key = item.Kind?.Trim().ToLowerInvariant() + ":" + item.ItemId;
                    if (!device.Org.Leases.TryGetValue(key, out var lease) || lease.LeaseId != item.LeaseId || lease.DeviceId != device.Id)
                    {
                        status = "stale";
                        continue;
                    }
                    if (lease.Delivered && status == "delivered") status = "current";
                    lease.Delivered = true;
                }
                return Results.Json(new { status });
            }
        });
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

    /// <summary>
    /// Действия сотрудника: нет сотрудника — 428 (начните смену), чужой или неверный PIN — 403.
    /// </summary>
    static IResult? CheckOperator(Organization org, Guid? operatorId, string? pin, out Operator op)
    {
        op = null!;
        if (operatorId is not { } id || id == Guid.Empty) return Error(428, "Сначала начните смену сотрудника.");
        var found = org.Operators.FirstOrDefault(o => o.Id == id);
        if (found is null) return Error(403, "Сотрудник не найден.");
        if (found.Pin.Length > 0 && found.Pin != pin?.Trim()) return Error(403, "Неверный PIN-код сотрудника.");
        op = found;
        return null;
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

    internal static object LeadView(Lead l, Organization? org, Device? device, string adminUrl) => new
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
        assignedOperator = org?.Operators.FirstOrDefault(o => o.Id == l.OperatorId)?.View(),
        assignedToCurrentOperator = device is not null && l.OperatorId is { } id && device.ActiveOperators.Contains(id),
        sourceUrl = l.SourceUrl,
        sourceTitle = l.SourceTitle,
        sourceSection = l.SourceSection
    };

    static int Unread(Conversation c) => c.Messages.Count(m => m.Sender == "visitor" && m.Id > c.LastReadMessageId);

    static object ConversationView(Conversation c, Organization org, Device device)
    {
        var last = c.Messages.LastOrDefault();
        return new
        {
            id = c.Id,
            connectorId = c.ConnectorId,
            siteName = c.SiteName,
            name = c.Name,
            contact = c.Contact,
            sourceUrl = c.SourceUrl,
            sourceTitle = c.SourceTitle,
            status = c.Status,
            assignedOperator = org.Operators.FirstOrDefault(o => o.Id == c.OperatorId)?.View(),
            assignedToCurrentDevice = c.DeviceId == device.Id,
            canReply = c.Status != "closed" && (c.DeviceId is null || c.DeviceId == device.Id),
            createdAt = c.CreatedAt,
            updatedAt = c.UpdatedAt,
            lastMessageAt = last?.CreatedAt ?? c.CreatedAt,
            lastMessage = last?.Text ?? "",
            lastSender = last?.Sender ?? "",
            messageCount = c.Messages.Count,
            unreadCount = Unread(c)
        };
    }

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

    static double? Average(IEnumerable<TimeSpan?> spans)
    {
        var values = spans.Where(x => x is not null).Select(x => x!.Value.TotalSeconds).ToList();
        return values.Count == 0 ? null : Math.Round(values.Average(), 1);
    }
}
