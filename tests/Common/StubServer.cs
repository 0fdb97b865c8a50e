/*
 * Starts the prebuilt stub server as a child dotnet process on a free loopback port, waits until
 * it answers, and wraps its admin and platform endpoints in small async helpers for tests. The
 * constructor picks the port, launches the process with stdout and stderr gathered into one
 * buffer, and polls GET stub/public-key until it succeeds; Dispose kills the process and releases
 * the shared HttpClient. Each helper resolves its path against BaseUrl, sends JSON built by Json
 * and passes the reply through ReadAsync, which turns a non-success status into an exception.
 * Field then pulls single values out of the reply text.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace RalreDex.Tests;

/// <summary>
/// Запускает собранный заменитель-сервер (stubs/Server: платформа RalreDex и сайт WordPress с плагином)
/// на свободном порту 127.0.0.1 и останавливает его в Dispose. Сам ничего не собирает: build.sh собирает
/// сервер до тестов. Вспомогательные вызовы — админка заменителя (/stub/…).
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Holds the child's stdout and stderr lines in arrival order; it is locked on every write and
    /// read because the output events fire on other threads.
    /// </summary>
    private readonly StringBuilder _output = new();
    /// <summary>
    /// One client serves every helper and the startup poll, and is disposed together with the
    /// process; a single request may take up to 20 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public StubServer()
    {
        // The path is fixed relative to the repository root, so the server must have been built in
        // Release before any test creates this class.
        var dll = Path.Combine(RepositoryRoot(), "stubs", "Server", "bin", "Release", "net10.0", "RalreDex.StubServer.dll");
        if (!File.Exists(dll)) throw new InvalidOperationException("Заменитель-сервер не собран: " + dll + " (его собирает ./build.sh).");
        // Binding to port 0 makes the OS choose a free port, which is read back and released so
        // the child process can bind the same number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = new Uri($"http://127.0.0.1:{port}/");
        _process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        // Both handlers append into the same buffer, so the startup error message shows stdout and
        // stderr interleaved; the final event of each stream carries null Data and adds an empty
        // line.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.Start();
        // Async reading must begin after Start, and it keeps the redirected pipes drained so the
        // child never blocks on a full buffer.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Polls every 100 ms for up to 30 seconds; connection refusals while the server is still
        // starting surface as HttpRequestException and simply lead to another try.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var response = _http.GetAsync(new Uri(BaseUrl, "stub/public-key")).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode) break;
            }
            catch (HttpRequestException) { }
            // A child that has already exited will never answer, so the wait ends early instead of
            // running to the deadline.
            if (_process.HasExited || DateTime.UtcNow > deadline)
            {
                // The constructor is about to throw, so the caller's using never gets an instance
                // to dispose; the process and client are released here.
                Dispose();
                lock (_output) throw new InvalidOperationException("Заменитель-сервер не ответил: " + _output);
            }
            Thread.Sleep(100);
        }
    }

    /// <summary>Адрес платформы (пути api/v1/… от корня) и админки (/stub/…).</summary>
    public Uri BaseUrl { get; }

    /// <summary>Адрес сайта WordPress в подпапке, например http://127.0.0.1:port/clinic/.</summary>
    public Uri SiteUrl(string site) => new(BaseUrl, site.Trim('/') + "/");

    /// <summary>
    /// Returns the token field of the reply, for example the value passed later as an enrollment
    /// token header or a kit's activationCode.
    /// </summary>
    public async Task<string> IssueEnrollmentTokenAsync(string organizationCode = "clinic-1")
        => Field(await PostAsync("stub/enrollment-tokens", Json(("organizationCode", organizationCode))).ConfigureAwait(false), "token")!;

    /// <summary>Код FM-XXXX-XXXX-XXXX; срок в минутах может быть отрицательным (просроченный код).</summary>
    public async Task<string> IssuePairingCodeAsync(string organizationCode = "clinic-1", string role = "workplace",
        string siteUrl = "https://clinic.example.test", int expiresInMinutes = 60, string products = "[\"rflux\",\"lflux\"]")
        => Field(await PostAsync("stub/pairing-codes", Json(("organizationCode", organizationCode), ("role", role), ("siteUrl", siteUrl),
            ("expiresInMinutes", expiresInMinutes), ("products", new RawJson(products)), ("expectedEmployeeCount", 2))).ConfigureAwait(false), "code")!;

    /// <summary>Проверка кода, как её делает установщик; возвращает previewToken.</summary>
    public async Task<string> PreviewPairingAsync(string code)
        => Field(await PostAsync("api/v1/pairing/preview", Json(("code", code), ("platform", "windows"), ("architecture", "x64"),
            ("machineName", "test"), ("setupVersion", "2.0.0"))).ConfigureAwait(false), "previewToken")!;

    /// <summary>
    /// The reply's id comes back as text from Field and is parsed with the invariant culture, so a
    /// reply like {"id":42} yields 42.
    /// </summary>
    public async Task<long> AddSiteAppointmentAsync(string site, string patientName, string phone, string doctor = "", string appointmentAt = "")
        => long.Parse(Field(await PostAsync("stub/sites/appointments", Json(("site", site), ("patientName", patientName), ("phone", phone),
            ("doctor", doctor), ("appointmentAt", appointmentAt))).ConfigureAwait(false), "id")!, CultureInfo.InvariantCulture);

    /// <summary>
    /// PUT rather than POST, so it goes through SendAsync directly; the caller gets no body, only a
    /// failed task when the status is not a success.
    /// </summary>
    public Task SetSiteApiKeyAsync(string site, string apiKey, string siteName = "Сайт клиники")
        => SendAsync(HttpMethod.Put, "stub/sites/api-key", Json(("site", site), ("apiKey", apiKey), ("siteName", siteName)));

    /// <summary>Публикует пакет; ответ — JSON с version, channel, packageSha256, packageSignature.</summary>
    public async Task<string> PublishUpdateAsync(string version, byte[] zipBytes, string channel = "stable", bool mandatory = false)
    {
        using var content = new ByteArrayContent(zipBytes);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
        // Version and channel are URL-escaped into the query string, and mandatory is written as
        // the lowercase literal true or false.
        using var response = await _http.PostAsync(new Uri(BaseUrl,
            $"stub/updates?version={Uri.EscapeDataString(version)}&channel={Uri.EscapeDataString(channel)}&mandatory={(mandatory ? "true" : "false")}"), content).ConfigureAwait(false);
        return await ReadAsync(response).ConfigureAwait(false);
    }

    /// <summary>Открытый ключ подписи обновлений (PEM), тот же, что сервер отдаёт при регистрации.</summary>
    public async Task<string> GetPublicKeyPemAsync() => await _http.GetStringAsync(new Uri(BaseUrl, "stub/public-key")).ConfigureAwait(false);

    /// <summary>
    /// Unlike the typed helpers, this returns the raw reply body, for posting to any path with JSON
    /// the caller has built.
    /// </summary>
    public Task<string> PostAsync(string path, string json) => SendAsync(HttpMethod.Post, path, json);

    public async Task<string> GetAsync(string path) => await ReadAsync(await _http.GetAsync(new Uri(BaseUrl, path)).ConfigureAwait(false)).ConfigureAwait(false);

    private async Task<string> SendAsync(HttpMethod method, string path, string json)
    {
        // The body is sent as UTF-8 with the application/json media type; request and response are
        // both disposed once the body is read.
        using var request = new HttpRequestMessage(method, new Uri(BaseUrl, path)) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        using var response = await _http.SendAsync(request).ConfigureAwait(false);
        return await ReadAsync(response).ConfigureAwait(false);
    }

    private static async Task<string> ReadAsync(HttpResponseMessage response)
    {
        // The body is read before the status check so that a failure message can include the
        // server's own error text.
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Заменитель-сервер: HTTP {(int)response.StatusCode} {body}");
        return body;
    }

    /// <summary>Плоский объект JSON из пар имя/значение (строка, число, bool, Guid, null, RawJson).</summary>
    public static string Json(params (string Name, object? Value)[] fields)
        => "{" + string.Join(",", fields.Select(f => Quote(f.Name) + ":" + f.Value switch
        {
            null => "null",
            bool b => b ? "true" : "false",
            RawJson raw => raw.Text,
            string s => Quote(s),
            Guid g => Quote(g.ToString("D")),
            IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
            var other => Quote(other.ToString()!)
        })) + "}";

    /// <summary>Первое поле верхнего уровня с этим именем (строка или число); null, если его нет.</summary>
    public static string? Field(string json, string name)
    {
        // Matches the first occurrence of the quoted name anywhere in the text, at any nesting
        // depth, followed by either a quoted string that may contain backslash escapes or a bare
        // number, true or false. A value such as null, an object or an array does not match there,
        // and the search moves on to later occurrences.
        var match = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*(?:\"((?:[^\"\\\\]|\\\\.)*)\"|(-?[0-9.]+|true|false))");
        // Group 1 is a string value and is unescaped, so {"token":"a\"b"} yields a"b; group 2 is a
        // number or boolean returned as written, so {"id":7} yields 7.
        return !match.Success ? null : match.Groups[1].Success ? Regex.Unescape(match.Groups[1].Value) : match.Groups[2].Value;
    }

    private static string Quote(string value)
    {
        var text = new StringBuilder("\"");
        foreach (var c in value) text.Append(c is '"' or '\\' ? "\\" + c : c < ' ' ? $"\\u{(int)c:x4}" : c.ToString());
        return text.Append('"').ToString();
    }

    internal static string RepositoryRoot()
    {
        // Walks up from the test binaries' folder to the first ancestor that contains build.sh,
        // and fails if the drive root is reached without finding one.
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "build.sh"))) return dir.FullName;
        throw new InvalidOperationException("Не найден корень репозитория (папка с build.sh).");
    }

    public void Dispose()
    {
        try
        {
            // Kill only runs while the process is alive; the 5 second wait lets it release the
            // port before the next test starts another server.
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit(5000);
        }
        catch (InvalidOperationException) { }
        _process.Dispose();
        _http.Dispose();
    }

    /// <summary>Готовый кусок JSON (массив, объект) для <see cref="Json"/>.</summary>
    public sealed record RawJson(string Text);
}
