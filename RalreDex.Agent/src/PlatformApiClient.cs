/*
 * Sends every HTTP request the agent makes to its server and turns the JSON replies into typed
 * results. Two static entry points, enrolment and pairing activation, each open a short-lived
 * client with no device token. The instance built from AppConfig carries the device token as a
 * bearer header for all later device calls: heartbeats, notifications, leads, free slots,
 * operators, messaging conversations, configuration and update manifests. Every call builds its
 * address from one normalised base URI and passes the reply through EnsureSuccessAsync, which
 * turns any non-success status into a PlatformApiException before the body is read.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalreDex.Agent;

/// <summary>
/// Each instance owns one HttpClient and releases it in Dispose, so callers should dispose the
/// client once they are done with it.
/// </summary>
internal sealed class PlatformApiClient : IDisposable
{
    public const string CanonicalPairingServer = "https://api.agent-platform.example";

    /// <summary>
    /// Holds the default headers for every request: the user agent, the bearer token, and during
    /// enrolment the enrollment token. Setting these defaults on a shared client would affect all
    /// later calls made with it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Always holds scheme, host, port and a trailing "/" and no path, so relative paths such as
    /// "api/v1/enroll" resolve from the server root.
    /// </summary>
    private readonly Uri _baseUri;

    private PlatformApiClient(string serverUrl, string? deviceToken = null)
    {
        // A URL that TryNormalizeServerUrl rejects stops construction before any HttpClient
        // exists, so nothing is left to dispose.
        if (!TryNormalizeServerUrl(serverUrl, out _baseUri)) throw new ArgumentException("Некорректный адрес сервера RalreDex.");
        // Redirects are not followed, so a 3xx reply reaches EnsureSuccessAsync as a non-success
        // status and becomes the generic HTTP error. A redirect never moves the token headers to
        // another host.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RalreDex-Agent/2.0");
        // A blank or missing token adds no Authorization header, which is how the enrolment and
        // pairing clients talk to the server anonymously.
        if (!string.IsNullOrWhiteSpace(deviceToken)) _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken.Trim());
    }

    public static async Task<EnrollDeviceResponse> EnrollAsync(
        string serverUrl,
        string organizationCode,
        string enrollmentToken,
        string channel,
        string role = "workplace",
        string workplaceMode = "shared",
        string physicalWorkstationId = "",
        string profileLabel = "",
        int expectedEmployeeCount = 1,
        CancellationToken cancellationToken = default)
    {
        // The temporary client has no device token yet; this request authenticates only through
        // the enrollment-token header added on the next line.
        using var client = new PlatformApiClient(serverUrl);
        client._http.DefaultRequestHeaders.Add("X-RalreDex-Enrollment-Token", enrollmentToken.Trim());
        // expectedEmployeeCount is clamped to 1..50 before sending, so 0 goes out as 1 and 80 as
        // 50. The architecture is reported from the operating system's bitness.
        using var response = await client._http.PostAsJsonAsync(new Uri(client._baseUri, "api/v1/enroll"), new
        {
            organizationCode = organizationCode.Trim(),
            deviceName = Environment.MachineName,
            platform = "windows",
            architecture = Environment.Is64BitOperatingSystem ? "x64" : "x86",
            channel,
            role,
            workplaceMode = WorkplaceModes.Normalize(workplaceMode),
            physicalWorkstationId,
            profileLabel,
            expectedEmployeeCount = Math.Clamp(expectedEmployeeCount, 1, 50)
        }, cancellationToken);
        // Runs before the body is parsed, so error bodies are never read as an
        // EnrollDeviceResponse. A JSON null body throws instead of returning null.
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<EnrollDeviceResponse>(cancellationToken)
            ?? throw new InvalidOperationException("Сервер не вернул данные регистрации.");
    }

    public static async Task<PairingActivationResponse> ActivatePairingAsync(
        string serverUrl,
        string code,
        string previewToken,
        string deviceName,
        string channel,
        Guid activationAttemptId,
        string deviceTokenHash,
        CancellationToken cancellationToken = default)
    {
        // Another token-less temporary client. The device token hash sent below lets the server
        // bind the activation without the token itself being sent.
        using var client = new PlatformApiClient(serverUrl);
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        using var response = await client._http.PostAsJsonAsync(new Uri(client._baseUri, "api/v1/pairing/activate"), new
        {
            code,
            previewToken,
            deviceName = string.IsNullOrWhiteSpace(deviceName) ? Environment.MachineName : deviceName.Trim(),
            platform = "windows",
            architecture = Environment.Is64BitOperatingSystem ? "x64" : "x86",
            channel,
            agentVersion = version,
            activationAttemptId,
            deviceTokenHash
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var activation = await response.Content.ReadFromJsonAsync<PairingActivationResponse>(cancellationToken)
            ?? throw new InvalidOperationException("Сервер не вернул данные подключения.");
        // A reply that parses but fails IsValid is refused here, so callers only ever receive an
        // activation that passed that check.
        if (!activation.IsValid()) throw new InvalidOperationException("Сервер вернул неполные данные подключения.");
        return activation;
    }

    /// <summary>
    /// The normal long-lived client: the configured server URL and device token go through the same
    /// normalisation and bearer setup as above.
    /// </summary>
    public PlatformApiClient(AppConfig config) : this(config.UpdateServerUrl, config.DeviceToken)
    {
    }

    public async Task SendHeartbeatAsync(
        IReadOnlyList<IntegrationHeartbeatPayload> integrations,
        IReadOnlyList<string> installedModules,
        DeviceUpdateStatusPayload? update = null,
        bool interactiveSession = false,
        CancellationToken cancellationToken = default)
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        // healthStatus is always sent as "connected". A null update is still included in the JSON
        // as a null field.
        using var response = await _http.PostAsJsonAsync(new Uri(_baseUri, "api/v1/devices/heartbeat"), new
        {
            agentVersion = version,
            healthStatus = "connected",
            integrations,
            installedModules,
            update,
            interactiveSession
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<DesktopNotificationClaimResponse> ClaimDesktopNotificationsAsync(
        bool interactiveSession,
        IReadOnlyList<DesktopNotificationItem> items,
        CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync(new Uri(_baseUri, "api/v1/devices/desktop-notifications/claim"), new
        {
            interactiveSession,
            items
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // An empty JSON null body gives an empty response object instead of an exception. The same
        // holds for the acknowledgement call below.
        return await response.Content.ReadFromJsonAsync<DesktopNotificationClaimResponse>(cancellationToken)
            ?? new DesktopNotificationClaimResponse();
    }

    public async Task<DesktopNotificationAckResponse> AckDesktopNotificationsAsync(
        IReadOnlyList<DesktopNotificationAckItem> items,
        CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync(new Uri(_baseUri, "api/v1/devices/desktop-notifications/ack"), new { items }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DesktopNotificationAckResponse>(cancellationToken)
            ?? new DesktopNotificationAckResponse();
    }

    public async Task<AppointmentFeed> GetLeadsAsync(long afterId, CancellationToken cancellationToken = default)
    {
        // A negative cursor is sent as 0, so afterId=-5 asks for leads from the very start.
        var uri = new Uri(_baseUri, $"api/v1/devices/leads?afterId={Math.Max(0, afterId)}");
        using var response = await _http.GetAsync(uri, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AppointmentFeed>(cancellationToken) ?? new AppointmentFeed();
    }

    /// <summary>
    /// Returns up to limit of the newest leads, with limit clamped to 1..500. The server's
    /// newest=true query is tried first. If the server does not mark the reply IsRecent, the method
    /// falls back to paging the whole lead list from the start and keeping only the tail.
    /// </summary>
    public async Task<AppointmentFeed> GetRecentLeadsAsync(int limit = 500, CancellationToken cancellationToken = default)
    {
        var normalizedLimit = Math.Clamp(limit, 1, 500);
        using (var primaryResponse = await _http.GetAsync(
            new Uri(_baseUri, $"api/v1/devices/leads?afterId=0&newest=true&limit={normalizedLimit}"),
            cancellationToken))
        {
            await EnsureSuccessAsync(primaryResponse, cancellationToken);
            var primaryFeed = await primaryResponse.Content.ReadFromJsonAsync<AppointmentFeed>(cancellationToken) ?? new AppointmentFeed();
            // Only an explicit true is trusted. A missing or false IsRecent means the server may
            // have ignored newest/limit, so the fallback below runs.
            if (primaryFeed.IsRecent == true) return primaryFeed;
        }

        var items = new List<Appointment>();
        var cursor = 0L;
        while (true)
        {
            var feed = await GetLeadsAsync(cursor, cancellationToken);
            if (feed.Items.Count == 0) break;
            items.AddRange(feed.Items);
            // Keeps only the newest normalizedLimit items by dropping the oldest. With limit 3,
            // pages [1,2] then [3,4,5] give 5 items, 2 are removed, and [3,4,5] remains.
            if (items.Count > normalizedLimit) items.RemoveRange(0, items.Count - normalizedLimit);
            // The cursor never moves backwards, even if a page reports a smaller LastId than one
            // already seen.
            cursor = Math.Max(cursor, feed.LastId);
            // Paging ends on an empty page or when the server says there is no more.
            if (!feed.HasMore) break;
        }
        // The result is marked complete and recent; LastId is the highest kept Id, or 0 when no
        // leads came back.
        return new AppointmentFeed
        {
            Items = items,
            LastId = items.Select(item => item.Id).DefaultIfEmpty(0).Max(),
            HasMore = false,
            IsRecent = true
        };
    }

    public async Task<StomFreeSlotFeed> GetStomFreeSlotsAsync(bool includePast = false, CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync(
            new Uri(_baseUri, $"api/v1/devices/stom/free-slots?includePast={includePast.ToString().ToLowerInvariant()}"),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<StomFreeSlotFeed>(cancellationToken) ?? new StomFreeSlotFeed();
    }

    public async Task<StomFreeSlot> CreateStomFreeSlotAsync(
        CreateStomFreeSlotRequest request,
        AgentOperatorCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The caller's request object is changed in place: operator id and trimmed PIN are stamped
        // onto it before it is serialised.
        request.OperatorId = credentials.OperatorId;
        request.Pin = credentials.Pin.Trim();
        using var response = await _http.PostAsJsonAsync(
            new Uri(_baseUri, "api/v1/devices/stom/free-slots"),
            request,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<StomFreeSlot>(cancellationToken)
            ?? throw new InvalidOperationException("Сервер не вернул созданное свободное окно.");
    }

    public async Task<StomFreeSlot> UpdateStomFreeSlotAsync(
        Guid slotId,
        UpdateStomFreeSlotRequest request,
        AgentOperatorCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        // An empty id is refused before any request, since it would address the collection instead
        // of one slot.
        if (slotId == Guid.Empty) throw new ArgumentException("Не выбрано свободное окно.", nameof(slotId));
        ArgumentNullException.ThrowIfNull(request);
        request.OperatorId = credentials.OperatorId;
        request.Pin = credentials.Pin.Trim();
        // PATCH is sent through a hand-built message with JsonContent. The slot id uses the
        // hyphenated "D" format in the path.
        using var message = new HttpRequestMessage(HttpMethod.Patch, new Uri(_baseUri, $"api/v1/devices/stom/free-slots/{slotId:D}"))
        {
            Content = JsonContent.Create(request)
        };
        using var response = await _http.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<StomFreeSlot>(cancellationToken)
            ?? throw new InvalidOperationException("Сервер не вернул обновлённое свободное окно.");
    }

    public async Task CancelStomFreeSlotAsync(
        Guid slotId,
        AgentOperatorCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        if (slotId == Guid.Empty) throw new ArgumentException("Не выбрано свободное окно.", nameof(slotId));
        // The DELETE carries a JSON body with the operator id and PIN, so the server can check who
        // cancels the slot.
        using var request = new HttpRequestMessage(HttpMethod.Delete, new Uri(_baseUri, $"api/v1/devices/stom/free-slots/{slotId:D}"))
        {
            Content = JsonContent.Create(new StomFreeSlotActionRequest
            {
                OperatorId = credentials.OperatorId,
                Pin = credentials.Pin.Trim()
            })
        };
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<StomFreeSlot> RunStomFreeSlotActionAsync(
        Guid slotId,
        string action,
        AgentOperatorCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        if (slotId == Guid.Empty) throw new ArgumentException("Не выбрано свободное окно.", nameof(slotId));
        // The action is trimmed and lowercased and must be one of the five known verbs. " Confirm
        // " becomes "confirm" and is posted to .../{slotId}/confirm, while any other word throws
        // before a request is made.
        var normalizedAction = action.Trim().ToLowerInvariant();
        if (normalizedAction is not ("take" or "callback" or "confirm" or "refuse" or "reopen"))
            throw new ArgumentException("Неизвестное действие со свободным окном.", nameof(action));
        using var response = await _http.PostAsJsonAsync(
            new Uri(_baseUri, $"api/v1/devices/stom/free-slots/{slotId:D}/{normalizedAction}"),
            new StomFreeSlotActionRequest { OperatorId = credentials.OperatorId, Pin = credentials.Pin.Trim() },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<StomFreeSlot>(cancellationToken)
            ?? throw new InvalidOperationException("Сервер не вернул обновлённое свободное окно.");
    }

    public async Task<StomFreeSlotStatistics> GetStomFreeSlotStatisticsAsync(
        int days = 30,
        CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync(
            new Uri(_baseUri, $"api/v1/devices/director/stom/free-slots/statistics?days={Math.Clamp(days, 1, 366)}"),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<StomFreeSlotStatistics>(cancellationToken)
            ?? new StomFreeSlotStatistics();
    }

    public async Task<AgentOperatorFeed> GetOperatorsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync(new Uri(_baseUri, "api/v1/devices/operators"), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AgentOperatorFeed>(cancellationToken) ?? new AgentOperatorFeed();
    }

    public async Task StartOperatorSessionAsync(Guid operatorId, string pin, CancellationToken cancellationToken = default)
    {
        // A null PIN is sent as an empty string instead of failing. The lead and conversation
        // calls below do the same.
        using var response = await _http.PostAsJsonAsync(new Uri(_baseUri, "api/v1/devices/operator-session"), new { operatorId, pin = pin?.Trim() ?? "" }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task EndOperatorSessionAsync(Guid operatorId, CancellationToken cancellationToken = default)
    {
        // Ends the session by operator id in the path alone; no PIN is sent.
        using var response = await _http.DeleteAsync(new Uri(_baseUri, $"api/v1/devices/operator-session/{operatorId:D}"), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task ClaimLeadAsync(long leadId, Guid operatorId, string pin, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync(new Uri(_baseUri, $"api/v1/devices/leads/{leadId}/claim"), new { operatorId, pin = pin?.Trim() ?? "" }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task SetLeadStatusAsync(long leadId, string status, Guid operatorId, string pin, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Patch, new Uri(_baseUri, $"api/v1/devices/leads/{leadId}"))
        {
            Content = JsonContent.Create(new { status = status.Trim(), operatorId, pin = pin?.Trim() ?? "" })
        };
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<DirectorAnalytics> GetDirectorAnalyticsAsync(int days = 30, CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync(new Uri(_baseUri, $"api/v1/devices/director/analytics?days={Math.Clamp(days, 1, 366)}"), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DirectorAnalytics>(cancellationToken) ?? new DirectorAnalytics();
    }

    public async Task<LFluxConversationFeed> GetLFluxConversationsAsync(
        string? status = null,
        int limit = 100,
        int offset = 0,
        CancellationToken cancellationToken = default)
    {
        // offset is floored at 0 and limit clamped to 1..250.
        var normalizedOffset = Math.Max(0, offset);
        var normalizedLimit = Math.Clamp(limit, 1, 250);
        // The status filter is added only when it is not blank, and it is URL-escaped. "open now"
        // with the defaults gives "status=open%20now&offset=0&limit=100".
        var query = string.IsNullOrWhiteSpace(status)
            ? $"offset={normalizedOffset}&limit={normalizedLimit}"
            : $"status={Uri.EscapeDataString(status.Trim())}&offset={normalizedOffset}&limit={normalizedLimit}";
        using var response = await _http.GetAsync(
            new Uri(_baseUri, $"api/v1/devices/lflux/conversations?{query}"),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<LFluxConversationFeed>(cancellationToken)
            ?? new LFluxConversationFeed();
    }

    public async Task<LFluxConversationThread> GetLFluxConversationAsync(Guid conversationId, CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync(
            new Uri(_baseUri, $"api/v1/devices/lflux/conversations/{conversationId:D}/messages"),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<LFluxConversationThread>(cancellationToken)
            ?? new LFluxConversationThread();
    }

    public async Task MarkLFluxConversationReadAsync(Guid conversationId, long lastMessageId, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync(
            new Uri(_baseUri, $"api/v1/devices/lflux/conversations/{conversationId:D}/read"),
            new { lastMessageId = Math.Max(0L, lastMessageId) },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task ClaimLFluxConversationAsync(Guid conversationId, Guid operatorId, string pin, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync(
            new Uri(_baseUri, $"api/v1/devices/lflux/conversations/{conversationId:D}/claim"),
            new { operatorId, pin = pin?.Trim() ?? "" },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task SendLFluxMessageAsync(Guid conversationId, string message, Guid operatorId, string pin, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync(
            new Uri(_baseUri, $"api/v1/devices/lflux/conversations/{conversationId:D}/messages"),
            new { message = message.Trim(), operatorId, pin = pin?.Trim() ?? "" },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task SetLFluxConversationStatusAsync(Guid conversationId, string status, Guid operatorId, string pin, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Patch, new Uri(_baseUri, $"api/v1/devices/lflux/conversations/{conversationId:D}"))
        {
            Content = JsonContent.Create(new { status = status.Trim(), operatorId, pin = pin?.Trim() ?? "" })
        };
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<ClientConfiguration?> GetConfigurationAsync(CancellationToken cancellationToken = default)
    {
        // A JSON null body returns null. A body that is not valid JSON for ClientConfiguration
        // throws JsonException, which LicenseConfigurationMayNowExist recognises.
        using var response = await _http.GetAsync(new Uri(_baseUri, "api/v1/devices/config"), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ClientConfiguration>(cancellationToken);
    }

    /// <summary>
    /// Reads the product switches from the device configuration as the tray's poll does: a missing
    /// products block keeps RFlux on and LFlux off, and a refused answer (401/403) means no product
    /// at all. Any other failure is thrown.
    /// </summary>
    public async Task<PlatformLicense> GetLicenseAsync(CancellationToken cancellationToken = default)
    {
        // The configuration itself is returned as the fourth value, so callers receive both the
        // product switches and the full configuration from one request.
        ClientConfiguration? configuration;
        try
        {
            configuration = await GetConfigurationAsync(cancellationToken);
        }
        catch (HttpRequestException exception) when (exception is { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
        {
            // All three products are reported off, with no configuration attached.
            return new PlatformLicense(false, false, false, null);
        }
        return new PlatformLicense(
            configuration?.Products?.RFlux.Enabled ?? true,
            configuration?.Products?.LFlux.Enabled ?? false,
            configuration?.Products?.Director.Enabled ?? false,
            configuration);
    }

    /// <summary>
    /// True when the server answered the configuration call with a body that is not a readable
    /// configuration: a licence configuration may exist now that this version cannot read, so the
    /// caller keeps its products as they are instead of treating it as a plain failure.
    /// </summary>
    public static bool LicenseConfigurationMayNowExist(Exception exception) => exception is JsonException;

    public async Task<PlatformUpdateManifest> GetUpdateManifestAsync(string channel, CancellationToken cancellationToken = default)
    {
        // The current version goes in the query and the channel in the path, both URL-escaped. The
        // platform is always sent as windows-x64.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        var uri = new Uri(_baseUri, $"api/v1/updates/ralredex-agent/{Uri.EscapeDataString(channel)}/manifest?currentVersion={Uri.EscapeDataString(version)}&platform=windows-x64");
        using var response = await _http.GetAsync(uri, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PlatformUpdateManifest>(cancellationToken) ?? new PlatformUpdateManifest();
    }

    public static bool TryNormalizeServerUrl(string input, out Uri uri)
    {
        // A null input throws here instead of returning false.
        var value = input.Trim();
        if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
        if (Uri.TryCreate(value, UriKind.Absolute, out var parsed))
        {
            var loopback = parsed.IsLoopback;
            var local = parsed.Host == "10.8.0.1";
            if (parsed.Scheme == Uri.UriSchemeHttps || (parsed.Scheme == Uri.UriSchemeHttp && (loopback || local)))
            {
                // Path, query and fragment are dropped and a single "/" is added, which keeps the
                // relative request paths resolving from the root.
                uri = new Uri(parsed.GetLeftPart(UriPartial.Authority) + "/");
                return true;
            }
        }
        uri = null!;
        return false;
    }

    /// <summary>
    /// Matches only https with the fixed host compared case-insensitively and the default port. An
    /// explicit ":443" still counts as default, while any other port does not match.
    /// </summary>
    public static bool IsCanonicalPairingServer(Uri uri)
    {
        return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, "api.agent-platform.example", StringComparison.OrdinalIgnoreCase)
            && uri.IsDefaultPort;
    }

    /// <summary>
    /// Reads the error body only on failure and picks the message by status. 401 and 404 always get
    /// fixed texts. 400, 403, 409, 422 and 428 show the server's own message when it has one.
    /// Everything else, including those codes with an empty message, gets the generic text with the
    /// number, for example "HTTP 503".
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var details = SafeServerMessage(await response.Content.ReadAsStringAsync(cancellationToken));
        var message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Сервер RalreDex отклонил токен.",
            HttpStatusCode.NotFound => "Организация или сервер RalreDex не найдены.",
            HttpStatusCode.BadRequest when details != "" => details,
            HttpStatusCode.Conflict when details != "" => details,
            HttpStatusCode.Forbidden when details != "" => details,
            HttpStatusCode.UnprocessableEntity when details != "" => details,
            HttpStatusCode.PreconditionRequired when details != "" => details,
            _ => $"Сервер RalreDex вернул ошибку HTTP {(int)response.StatusCode}. Повторите попытку позже."
        };
        // The numeric status goes with the exception so callers can branch on it without parsing
        // the text.
        throw new PlatformApiException(message, (int)response.StatusCode);
    }

    /// <summary>
    /// Returns the top-level "message" string, trimmed and cut to 240 characters, or "" otherwise.
    /// An empty or non-JSON body, a non-object root and a non-string message all throw inside the
    /// try and end up as "".
    /// </summary>
    private static string SafeServerMessage(string payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            if (!document.RootElement.TryGetProperty("message", out var value)) return "";
            var message = value.GetString()?.Trim() ?? "";
            return message.Length <= 240
                ? message
                : message[..240];
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Only the HttpClient is owned; disposing it also releases the handler created in the
    /// constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
