/*
 * Checks a pairing code against the setup server and returns what that code would connect this
 * machine to. TryNormalizeCode turns loose input into the FM-XXXX-XXXX-XXXX form. PreviewAsync
 * accepts only that form and posts it with machine details. It either returns a PairingPreview
 * that passes IsValid or throws a PairingPreviewException worded from the server's error code or
 * HTTP status. SelfTestAsync runs these rules offline against an in-process stub handler.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalreDex.Setup;

internal sealed class PairingApiClient : IDisposable
{
    public const string CanonicalApiUrl = "https://api.setup-service.example";
    /// <summary>
    /// Codes may use only these 31 characters, which leave out 0, 1, I, L and O, so a code
    /// containing any of them fails normalization.
    /// </summary>
    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    private readonly HttpClient _http;

    /// <summary>
    /// The loopback override wins when it is set, and otherwise the canonical URL is used. The
    /// forced trailing slash makes the relative preview path append to the base instead of
    /// replacing its last segment. Requests time out after 20 seconds.
    /// </summary>
    public PairingApiClient() : this(new HttpClient(CreatePrimaryHandler()) { BaseAddress = new Uri((LoopbackApiUrl ?? CanonicalApiUrl).TrimEnd('/') + "/", UriKind.Absolute), Timeout = TimeSpan.FromSeconds(20) })
    {
    }

    private PairingApiClient(HttpClient http)
    {
        _http = http;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RalreDex-Setup/" + ApplicationVersion);
    }

    /// <summary>
    /// RALREDEX_PAIRING_API_URL points the preview and the agent's activation at a server on this
    /// machine; it is honoured only for a loopback http(s) URL, anything else is ignored.
    /// </summary>
    public static string? LoopbackApiUrl =>
        Uri.TryCreate(Environment.GetEnvironmentVariable("RALREDEX_PAIRING_API_URL")?.Trim(), UriKind.Absolute, out var uri) &&
        uri.IsLoopback && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri.GetLeftPart(UriPartial.Authority) : null;

    /// <summary>
    /// The agent activates pairing codes only at its canonical host (PlatformApiClient in RalreDex.Agent), or at
    /// the loopback server above in its test-data mode.
    /// </summary>
    public static string AgentApiUrl => LoopbackApiUrl ?? "https://api.agent-platform.example";

    public static string ApplicationVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    public static string Platform => "windows";
    /// <summary>
    /// This reports the bitness of the operating system, not of the process, so a 32-bit process on
    /// 64-bit Windows still reports x64.
    /// </summary>
    public static string Architecture => Environment.Is64BitOperatingSystem ? "x64" : "x86";

    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches PreviewAsync as a non-success status and
    /// becomes an exception. The request is not repeated at the redirect target.
    /// </summary>
    private static HttpClientHandler CreatePrimaryHandler() => new() { AllowAutoRedirect = false };

    public static bool TryNormalizeCode(string? value, out string canonicalCode)
    {
        var payload = new string((value ?? string.Empty).Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // An optional "FM" prefix is dropped before counting, so both "FM-2345-6789-ABCD" and
        // "234567 89ABCD" normalize to the same code. Only a 14-character payload carries the prefix,
        // so a 12-character code that begins with FM stays whole.
        if (payload.Length == 14 && payload.StartsWith("FM", StringComparison.Ordinal)) payload = payload[2..];
        // For example, FM-1111-1111-1111 loses its prefix and then fails because 1 is not in
        // Alphabet.
        if (payload.Length != 12 || payload.Any(static character => !Alphabet.Contains(character)))
        {
            canonicalCode = string.Empty;
            return false;
        }
        // The 12 characters are regrouped 4-4-4 after FM-, so 23456789ABCD becomes
        // FM-2345-6789-ABCD.
        canonicalCode = $"FM-{payload[..4]}-{payload.Substring(4, 4)}-{payload.Substring(8, 4)}";
        return true;
    }

    public async Task<PairingPreview> PreviewAsync(string canonicalCode, CancellationToken cancellationToken = default)
    {
        // Callers must pass the output of TryNormalizeCode. Lowercase or undashed text normalizes
        // to a different string from the input, so it is rejected here.
        if (!TryNormalizeCode(canonicalCode, out var normalized) || !string.Equals(normalized, canonicalCode, StringComparison.Ordinal))
            throw new ArgumentException("Код подключения должен быть передан в каноническом формате.", nameof(canonicalCode));

        // The request path is relative to the base address set in the constructor, and the JSON
        // body carries the code plus platform, architecture, machine name and setup version.
        using var response = await _http.PostAsJsonAsync("api/v1/pairing/preview", new
        {
            code = normalized,
            platform = Platform,
            architecture = Architecture,
            machineName = Environment.MachineName,
            setupVersion = ApplicationVersion
        }, cancellationToken);
        if (!response.IsSuccessStatusCode) throw await PairingPreviewException.FromResponseAsync(response, cancellationToken);
        var preview = await response.Content.ReadFromJsonAsync<PairingPreview>(cancellationToken);
        // A null body is rejected, and so is a body that fails IsValid, such as one with a short
        // token or a past expiry.
        if (preview is null || !preview.IsValid()) throw new PairingPreviewException("Сервер RalreDex вернул неполные данные подключения.");
        return preview;
    }

    internal static async Task<bool> SelfTestAsync()
    {
        // Each check returns false at the first failure. Loose input must normalize to the
        // canonical code, and codes with excluded characters or only 11 characters must be
        // rejected.
        if (!TryNormalizeCode(" fm 2345-6789-abcd ", out var normalized) || normalized != "FM-2345-6789-ABCD") return false;
        if (TryNormalizeCode("FM-1111-1111-1111", out _) || TryNormalizeCode("FM-2345-6789-ABC", out _)) return false;
        using (var primaryHandler = CreatePrimaryHandler()) if (primaryHandler.AllowAutoRedirect) return false;
        // The private constructor lets the stub handler take the network's place, so the whole
        // PreviewAsync path runs offline.
        var handler = new PairingContractHandler();
        using var http = new HttpClient(handler) { BaseAddress = new Uri("https://api.setup-service.example/", UriKind.Absolute) };
        using var client = new PairingApiClient(http);
        var preview = await client.PreviewAsync(normalized);
        // Exactly one request must reach the preview path under the base address and carry the
        // canonical code. The stub's reply must also pass IsValid.
        if (handler.RequestCount != 1 || handler.ObservedCode != normalized || handler.ObservedUri != new Uri("https://api.setup-service.example/api/v1/pairing/preview") ||
            preview.Role != "workplace" || preview.Products.Count != 2) return false;
        // A tokenless copy with Recovered set must pass IsValidRecovered and fail IsValid. It must
        // then fail once Products is emptied, and fail again once the site URL uses http.
        var recovered = new PairingPreview
        {
            Recovered = true,
            Organization = preview.Organization,
            CompanyName = preview.CompanyName,
            SiteName = preview.SiteName,
            SiteUrl = preview.SiteUrl,
            Role = preview.Role,
            Label = preview.Label,
            WorkplaceMode = preview.WorkplaceMode,
            ProfileLabel = preview.ProfileLabel,
            Products = new List<string>(preview.Products),
            ExpectedEmployeeCount = preview.ExpectedEmployeeCount,
            ExpiresAt = preview.ExpiresAt
        };
        if (!recovered.IsValidRecovered() || recovered.IsValid()) return false;
        recovered.Products = new List<string>();
        if (recovered.IsValidRecovered()) return false;
        recovered.Products = new List<string>(preview.Products);
        recovered.SiteUrl = "http://clinic.example.test";
        if (recovered.IsValidRecovered()) return false;
        // With the stub switched to 429, PreviewAsync must throw. The test passes only if the
        // message is the status-based one and does not echo the code.
        handler.StatusCode = HttpStatusCode.TooManyRequests;
        try
        {
            await client.PreviewAsync(normalized);
            return false;
        }
        catch (PairingPreviewException exception)
        {
            return exception.Message.Contains("слишком много", StringComparison.OrdinalIgnoreCase) && !exception.Message.Contains(normalized, StringComparison.Ordinal);
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Records each request's URI and the code field from its JSON body. It replies with a
    /// complete, unexpired preview, or with the configured non-OK status and an error body.
    /// </summary>
    private sealed class PairingContractHandler : HttpMessageHandler
    {
        public int RequestCount { get; private set; }
        public Uri? ObservedUri { get; private set; }
        public string ObservedCode { get; private set; } = string.Empty;
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            RequestCount++;
            ObservedUri = request.RequestUri;
            using var requestDocument = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            ObservedCode = requestDocument.RootElement.GetProperty("code").GetString() ?? string.Empty;
            if (StatusCode != HttpStatusCode.OK)
                return new HttpResponseMessage(StatusCode) { Content = JsonContent.Create(new { code = "rate_limited", secret = "internal secret must not be shown" }) };
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new
                {
                    previewToken = "preview-token-abcdefghijklmnopqrstuvwxyz",
                    previewExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5),
                    organization = "Тестовая организация",
                    companyName = "Тестовая клиника",
                    siteName = "Основной сайт",
                    siteUrl = "https://clinic.example.ru",
                    role = "workplace",
                    label = "Администратор",
                    workplaceMode = "shared",
                    profileLabel = "Стойка 1",
                    expectedEmployeeCount = 2,
                    products = new[] { "ralredex-quick-request", "lflux" },
                    expiresAt = DateTimeOffset.UtcNow.AddHours(1)
                })
            };
        }
    }
}

/// <summary>
/// Carries a message for the user plus the raw server error code, which is empty when the server
/// sent none.
/// </summary>
internal sealed class PairingPreviewException : Exception
{
    public PairingPreviewException(string message, string errorCode = "") : base(message) => ErrorCode = errorCode;
    public string ErrorCode { get; }

    /// <summary>
    /// The server's code field takes precedence over the status, so a 404 whose body holds
    /// pairing_expired gets the expiry message. A body that cannot be parsed leaves the code empty,
    /// so the status decides. An unmatched status falls back to a message that quotes its number.
    /// </summary>
    public static async Task<PairingPreviewException> FromResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var serverCode = string.Empty;
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (document.RootElement.TryGetProperty("code", out var code)) serverCode = code.GetString()?.Trim() ?? string.Empty;
        }
        catch { }
        var message = serverCode switch
        {
            "pairing_already_used" => "Этот код подключения уже использован. Создайте новый код в кабинете RalreDex.",
            "pairing_expired" => "Срок действия кода подключения истёк. Создайте новый код в кабинете RalreDex.",
            "product_disabled" => "Для выбранного сайта пока не включён ни один продукт RalreDex.",
            "pairing_not_found" => "Код подключения не найден или был отозван. Проверьте код в кабинете RalreDex.",
            _ when response.StatusCode == HttpStatusCode.NotFound => "Код подключения не найден или был отозван. Проверьте код в кабинете RalreDex.",
            _ when response.StatusCode == HttpStatusCode.Gone => "Срок действия кода подключения истёк. Создайте новый код в кабинете RalreDex.",
            _ when response.StatusCode == HttpStatusCode.TooManyRequests => "Слишком много попыток проверки. Подождите несколько минут и повторите.",
            _ when response.StatusCode == HttpStatusCode.Conflict => "Код подключения сейчас нельзя использовать. Обновите код в кабинете RalreDex.",
            _ => $"Сервер RalreDex временно недоступен (HTTP {(int)response.StatusCode}). Повторите попытку позже."
        };
        return new PairingPreviewException(message, serverCode);
    }
}

/// <summary>
/// IsValid applies to fresh server replies, which need a token of 20 to 4096 characters and both
/// expiry times in the future. IsValidRecovered applies to a preview flagged Recovered with an
/// empty token. Both share the authority checks.
/// </summary>
internal sealed class PairingPreview
{
    [JsonPropertyName("previewToken")] public string PreviewToken { get; set; } = string.Empty;
    [JsonPropertyName("previewExpiresAt")] public DateTimeOffset PreviewExpiresAt { get; set; }
    /// <summary>
    /// JSON ignores this flag, so a deserialized preview has it false until code sets it.
    /// </summary>
    [JsonIgnore] public bool Recovered { get; set; }
    [JsonPropertyName("organization")] public string Organization { get; set; } = string.Empty;
    [JsonPropertyName("companyName")] public string CompanyName { get; set; } = string.Empty;
    [JsonPropertyName("siteName")] public string SiteName { get; set; } = string.Empty;
    [JsonPropertyName("siteUrl")] public string SiteUrl { get; set; } = string.Empty;
    [JsonPropertyName("role")] public string Role { get; set; } = string.Empty;
    [JsonPropertyName("label")] public string Label { get; set; } = string.Empty;
    [JsonPropertyName("workplaceMode")] public string WorkplaceMode { get; set; } = string.Empty;
    [JsonPropertyName("profileLabel")] public string ProfileLabel { get; set; } = string.Empty;
    [JsonPropertyName("expectedEmployeeCount")] public int ExpectedEmployeeCount { get; set; }
    [JsonPropertyName("products")] public List<string> Products { get; set; } = [];
    [JsonPropertyName("expiresAt")] public DateTimeOffset ExpiresAt { get; set; }
    public bool IsValid() => PreviewToken.Length >= 20 && PreviewToken.Length <= 4096 && PreviewExpiresAt > DateTimeOffset.UtcNow && ExpiresAt > DateTimeOffset.UtcNow && IsAuthorityValid();
    public bool IsValidRecovered() => Recovered && PreviewToken.Length == 0 && IsAuthorityValid();

    private bool IsAuthorityValid()
    {
        // Lengths are measured after trimming. The site URL must be an absolute https URL, the
        // role must be workplace or director, and the mode must be personal, shared or
        // os-profiles.
        var basicFieldsValid = Bounded(Organization, 1, 200) && Bounded(CompanyName, 0, 200) && Bounded(SiteName, 1, 200) &&
            Uri.TryCreate(SiteUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
            Role is "workplace" or "director" && WorkplaceMode is "personal" or "shared" or "os-profiles";
        // A director is allowed only personal mode. Employees must number 1 to 50 and products 1
        // to 16, and each product must be non-blank and at most 100 characters after trimming.
        return basicFieldsValid && !(Role == "director" && WorkplaceMode != "personal") && Bounded(Label, 0, 200) &&
            Bounded(ProfileLabel, 0, 200) && ExpectedEmployeeCount is >= 1 and <= 50 && Products is not null &&
            Products.Count is >= 1 and <= 16 && Products.All(product => !string.IsNullOrWhiteSpace(product) && product.Trim().Length <= 100);
    }

    private static bool Bounded(string value, int minimum, int maximum)
    {
        // A null string counts as length 0, so it passes only where the minimum is 0, as for
        // CompanyName, Label and ProfileLabel.
        var length = value?.Trim().Length ?? 0;
        return length >= minimum && length <= maximum;
    }
}
