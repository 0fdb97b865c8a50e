// Заменитель: REST API плагина RalreDex на сайте клиники (WordPress), под путём адреса сайта,
// например http://127.0.0.1:port/clinic/wp-json/ralredex/v1/… . Те же пути и заголовок задаёт
// клиент агента (005 RalreDexSiteClient.cs).
namespace RalreDex.StubServer;

/// <summary>
/// Middleware that answers GET requests whose path contains /wp-json/ralredex/v1/. The part of the
/// path before that marker picks an existing site, and the X-RalreDex-Key header must equal that
/// site's non-empty key. The status, appointments and client-config routes then get JSON built
/// under the Gate lock. Every other request goes to the next handler.
/// </summary>
internal static class SitePluginRoutes
{
    public const string ApiRoot = "wp-json/ralredex/v1/";
    public const string ApiKeyHeader = "X-RalreDex-Key";

    public static void Use(WebApplication app, StubState s) => app.Use(async (http, next) =>
    {
        var path = http.Request.Path.Value ?? "";
        var at = path.IndexOf("/" + ApiRoot, StringComparison.Ordinal);
        if (at < 0 || !HttpMethods.IsGet(http.Request.Method))
        {
            await next(http);
            return;
        }
        var sitePath = StubState.NormalizeSitePath(path[..at]);
        var route = path[(at + ApiRoot.Length + 1)..].TrimEnd('/');
        var siteBase = $"{http.Request.Scheme}://{http.Request.Host}/{(sitePath.Length == 0 ? "" : sitePath + "/")}";
        IResult result;
        lock (s.Gate) result = Handle(s, http.Request, sitePath, route, siteBase);
        await result.ExecuteAsync(http);
    });

    static IResult Handle(StubState s, HttpRequest request, string sitePath, string route, string siteBase)
    {
        if (!s.Sites.TryGetValue(sitePath, out var site))
            return Results.Json(new { code = "rest_no_route", message = "Маршрут не найден." }, statusCode: 404);
        var key = request.Headers[ApiKeyHeader].ToString();
        if (site.ApiKey.Length == 0 || key != site.ApiKey)
            return Results.Json(new { code = "ralredex_invalid_key", message = "Неверный ключ API." }, statusCode: 401);
        var query = request.Query;
        switch (route)
        {
            case "status":
                return Results.Json(new { status = "ok", siteName = site.Name, pluginVersion = "stub", time = DateTimeOffset.UtcNow });
            case "appointments":
                long.TryParse(query["after_id"], out var afterId);
                var limit = int.TryParse(query["limit"], out var parsed) ? parsed : 500;
                return Results.Json(PlatformRoutes.Feed(site.Appointments, afterId, query["newest"] == "1", limit,
                    a => PlatformRoutes.LeadView(a, $"{siteBase}wp-admin/post.php?post={a.Id}&action=edit")));
            case "client-config":
                return Results.Json(new
                {
                    schema_version = 3,
                    products = new { rflux = new { enabled = false }, lflux = new { enabled = false }, director = new { enabled = false } },
                    branding = new { companyName = site.CompanyName, displayName = site.Name, notificationTitle = "Новая запись к врачу", logoUrl = "" }
                });
            default:
                return Results.Json(new { code = "rest_no_route", message = "Маршрут не найден." }, statusCode: 404);
        }
    }
}
