using System.Net;
using System.Net.Http.Json;

namespace RalreDex.Agent;

/// <summary>
/// Client of the RalreDex plug-in's REST API on the clinic's WordPress site. The site address may
/// carry a sub-folder (WordPress installed under /clinic/); the API lives below it, and the
/// plug-in's API key is sent in a header on every request. Failures are PlatformApiException with
/// the HTTP status, like PlatformApiClient's.
/// </summary>
internal sealed class RalreDexSiteClient : IDisposable
{
    public const string ApiRoot = "wp-json/ralredex/v1/";
    public const string ApiKeyHeader = "X-RalreDex-Key";

    private readonly HttpClient _http;
    private readonly Uri _apiUri;

    /// <summary>
    /// Throws ArgumentException when SiteUrl fails normalization.
    /// </summary>
    public RalreDexSiteClient(AppConfig config)
    {
        if (!TryNormalizeSiteUrl(config.SiteUrl, out var siteUri)) throw new ArgumentException("Некорректный адрес сайта.");
        _apiUri = new Uri(siteUri, ApiRoot);
        // Redirects are not followed, so the API key only ever goes to the configured site.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RalreDex-Agent/2.0");
        _http.DefaultRequestHeaders.Add(ApiKeyHeader, config.ApiKey.Trim());
    }

    /// <summary>
    /// Adds https:// when no scheme is given; accepts https, and plain http only on loopback. The
    /// path is kept (a WordPress sub-folder) and always ends with "/", so relative links such as
    /// "wp-admin/…" resolve below it; query and fragment are dropped.
    /// </summary>
    public static bool TryNormalizeSiteUrl(string input, out Uri uri)
    {
        var value = (input ?? string.Empty).Trim();
        if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
        if (Uri.TryCreate(value, UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttps || (parsed.Scheme == Uri.UriSchemeHttp && parsed.IsLoopback)))
        {
            uri = new Uri(parsed.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
            return true;
        }
        uri = null!;
        return false;
    }

    public async Task TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync(new Uri(_apiUri, "status"), cancellationToken);
        EnsureSuccess(response);
    }

    /// <summary>
    /// Appointments with an id above afterId, ascending, one page at a time (HasMore, LastId).
    /// </summary>
    public async Task<AppointmentFeed> GetAppointmentsAsync(long afterId, CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync(new Uri(_apiUri, $"appointments?after_id={Math.Max(0, afterId)}"), cancellationToken);
        EnsureSuccess(response);
        return await response.Content.ReadFromJsonAsync<AppointmentFeed>(cancellationToken) ?? new AppointmentFeed();
    }

    /// <summary>
    /// The newest maxItems appointments (1..500), ascending.
    /// </summary>
    public async Task<AppointmentFeed> GetRecentAppointmentsAsync(int maxItems = 500, CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync(new Uri(_apiUri, $"appointments?newest=1&limit={Math.Clamp(maxItems, 1, 500)}"), cancellationToken);
        EnsureSuccess(response);
        return await response.Content.ReadFromJsonAsync<AppointmentFeed>(cancellationToken) ?? new AppointmentFeed();
    }

    public async Task<ClientConfiguration?> GetClientConfigurationAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync(new Uri(_apiUri, "client-config"), cancellationToken);
        EnsureSuccess(response);
        return await response.Content.ReadFromJsonAsync<ClientConfiguration>(cancellationToken);
    }

    private static void EnsureSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        var status = (int)response.StatusCode;
        // The site's body is never shown: a WordPress error page may say anything.
        var message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "Сайт отклонил ключ API. Проверьте ключ в настройках плагина RalreDex.",
            HttpStatusCode.NotFound => "На сайте не найден API плагина RalreDex. Проверьте адрес сайта и что плагин включён.",
            _ when status is >= 300 and < 400 => "Сайт перенаправил запрос. Укажите адрес сайта так, как он открывается в браузере.",
            _ => $"Сайт вернул ошибку HTTP {status}. Повторите попытку позже."
        };
        throw new PlatformApiException(message, status);
    }

    public void Dispose() => _http.Dispose();
}
