/*
 * Checks the agent's fixed rules with no process and no server. Error texts shown to the user stay
 * Russian or fall back to the caller's text. Workplace modes and employee counts are normalized
 * from local and server settings. A feed cursor is reset only when its own identity changes. A
 * pairing authority from setup or an activation answer is accepted only for valid role, mode, site
 * URL, products and expiry.
 */
using System.Net;
using System.Text.Json;
using RalreDex.Agent;
using Xunit;

namespace RalreDex.Tests;

public sealed class AgentRulesTests
{
    /// <summary>
    /// Caller-supplied fallback that FromExternal and PreserveOrFault give in place of text they
    /// will not show, such as English framework messages.
    /// </summary>
    private const string Fallback = "Не удалось выполнить операцию. Повторите попытку позже.";

    [Fact]
    public void ErrorTextsReachTheUserInRussian()
    {
        Assert.True(UserErrorText.ValidateRussianExamples());

        // A bare TaskCanceledException counts as a timeout: the component becomes Unavailable with
        // a "did not answer in time" message.
        var timeout = ConnectionComponentStatus.FromException(new TaskCanceledException());
        Assert.Equal(ConnectionComponentState.Unavailable, timeout.State);
        Assert.Contains("не ответил вовремя", timeout.Message);
        // The refused connection is only in the inner WebException, yet the message still starts
        // with the no-connection text, so the cause is found below the outer HttpRequestException.
        var refused = ConnectionComponentStatus.FromException(new HttpRequestException(
            "An error occurred while sending the request.", new WebException("Error: ConnectFailure (Connection refused)")));
        Assert.StartsWith("Нет связи с сервером RalreDex", refused.Message);

        // The 429 status is found through an AggregateException wrapper and gives RateLimited. The
        // platform line of the overview carries the same phrase in lowercase.
        var limited = ConnectionComponentStatus.FromException(
            new AggregateException(new PlatformApiException("Too Many Requests", 429)));
        Assert.Equal(ConnectionComponentState.RateLimited, limited.State);
        Assert.Contains("Слишком много запросов", limited.Message);
        Assert.Contains("слишком много запросов", new ConnectionOverview { Platform = limited }.PlatformText());

        // The project's own Russian text passes; an English framework text gives the caller's fallback.
        var own = TrayApplicationContext.PreserveOrFault(ConnectionComponentStatus.Unknown(),
            new InvalidOperationException("Сервер не вернул данные регистрации.", new IOException("disk")));
        // The outer Russian message is kept as is; the inner IOException "disk" neither replaces
        // it nor is appended.
        Assert.Equal((ConnectionComponentState.Faulted, "Сервер не вернул данные регистрации."), (own.State, own.Message));
        Assert.Equal(Fallback, TrayApplicationContext.PreserveOrFault(ConnectionComponentStatus.Unknown(),
            new InvalidOperationException("Sequence contains no elements")).Message);

        // Outer spaces are trimmed, and the CR, LF and tab between the sentences collapse to a
        // single space.
        Assert.Equal("Врач не найден. Проверьте филиал.", UserErrorText.FromExternal(" Врач не найден.\r\n\tПроверьте филиал. ", Fallback));
        Assert.Equal(Fallback, UserErrorText.FromExternal("Bad Request", Fallback));
        // A 500-character Russian text is cut to 240 characters instead of being replaced by the
        // fallback.
        Assert.Equal(240, UserErrorText.FromExternal(new string('я', 500), Fallback).Length);
    }

    [Fact]
    public void WorkplaceModesNormalizeLocalAndServerPolicies()
    {
        // The coordinator reads the config through the delegate on every access, so the later
        // change to "team" is seen without rebuilding it.
        var config = new AppConfig { WorkplaceMode = " Personal " };
        var coordinator = new OperatorActionCoordinator(() => config);
        // " Personal " is trimmed and lowercased; the unknown "team" then gives "shared".
        Assert.Equal("personal", coordinator.Mode);
        config.WorkplaceMode = "team";
        Assert.Equal("shared", coordinator.Mode);
        // A server operator policy overrides the local mode once applied, and "OS-Profiles" is
        // normalized the same way to "os-profiles".
        coordinator.ApplyConfiguration(new ClientConfiguration
        {
            SchemaVersion = 3,
            OperatorPolicy = new ClientOperatorPolicy { Mode = "OS-Profiles" }
        });
        Assert.Equal("os-profiles", coordinator.Mode);

        // Personal mode always means one employee, shared mode raises 0 to 1, and os-profiles caps
        // 80 at 50.
        Assert.Equal(1, WorkplaceModes.NormalizeEmployeeCount("personal", 7));
        Assert.Equal(1, WorkplaceModes.NormalizeEmployeeCount("shared", 0));
        Assert.Equal(50, WorkplaceModes.NormalizeEmployeeCount("os-profiles", 80));
    }

    [Fact]
    public void FeedStateResetsOnlyTheFeedWhoseIdentityChanged()
    {
        // Baseline config in which both feeds have a cursor (site 125, platform 240) and an
        // established baseline.
        static AppConfig Established() => new()
        {
            SiteUrl = "https://clinic.example.test/branch/",
            UpdateServerUrl = "https://api.example.test",
            OrganizationCode = "clinic",
            DeviceId = "device-1",
            ApiKey = "key",
            DeviceToken = "token",
            LastSeenAppointmentId = 125,
            LastSeenPlatformLeadId = 240,
            SiteAppointmentBaselineEstablished = true,
            PlatformLeadBaselineEstablished = true
        };
        static (long, bool, long, bool) Feeds(AppConfig config) => (config.LastSeenAppointmentId,
            config.SiteAppointmentBaselineEstablished, config.LastSeenPlatformLeadId, config.PlatformLeadBaselineEstablished);

        // A new API key and device token and a dropped trailing slash on the site URL do not count
        // as a new identity, so both feeds keep 125 and 240.
        var rotated = Established().Clone(includeSecrets: true);
        rotated.ApiKey = "rotated";
        rotated.DeviceToken = "rotated";
        rotated.SiteUrl = "https://clinic.example.test/branch";
        FeedState.ResetIfIdentityChanged(Established(), rotated);
        Assert.Equal((125L, true, 240L, true), Feeds(rotated));

        // A different site path resets only the site feed, to (0, false); the platform feed keeps
        // 240.
        var otherSite = Established();
        otherSite.SiteUrl = "https://clinic.example.test/other/";
        FeedState.ResetIfIdentityChanged(Established(), otherSite);
        Assert.Equal((0L, false, 240L, true), Feeds(otherSite));

        // A different device id resets only the platform lead feed; the site feed keeps 125.
        var otherDevice = Established();
        otherDevice.DeviceId = "device-2";
        FeedState.ResetIfIdentityChanged(Established(), otherDevice);
        Assert.Equal((125L, true, 0L, false), Feeds(otherDevice));
    }

    [Fact]
    public void PairingAuthorityFromSetupIsCheckedLikeThePreview()
    {
        // The setup writes PascalCase names; the agent reads them as Program does.
        var line = $$"""
            {"ApiUrl":"https://api.agent-platform.example","PairingCode":"FM-2345-6789-ABCD","PreviewToken":"{{new string('t', 24)}}",
             "ConfirmedPairingAuthority":{"Organization":"Клиника","CompanyName":"","SiteName":"Сайт","SiteUrl":"https://clinic.example.ru",
             "Role":"workplace","Label":"","WorkplaceMode":"shared","ProfileLabel":"","ExpectedEmployeeCount":2,
             "Products":["ralredex-quick-request"],"ExpiresAt":"{{DateTimeOffset.UtcNow.AddHours(1):O}}"},"LocalStorageEnabled":false}
            """;
        // Case-insensitive reading lets the PascalCase names from setup bind to the request
        // properties.
        var request = JsonSerializer.Deserialize<SecureInstallConfigurationRequest>(
            line, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var authority = request.ConfirmedPairingAuthority!;
        Assert.True(authority.IsValid());
        // Fields missing from the line take their defaults: an empty enrollment token and 30 days
        // of local storage retention.
        Assert.Equal(("", 30), (request.EnrollmentToken, request.LocalStorageRetentionDays));
        // Serializing the authority writes camelCase names, as in the preview, while reading
        // accepts PascalCase.
        Assert.Contains("\"expectedEmployeeCount\":2", JsonSerializer.Serialize(authority));

        // An expired authority is refused; the expiry is checked against the current time.
        authority.ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1);
        Assert.False(authority.IsValid());
        authority.ExpiresAt = DateTimeOffset.UtcNow.AddHours(1);
        // A director with the shared mode is refused, while director with personal mode passes. A
        // plain http site URL is refused.
        authority.Role = "director";
        Assert.False(authority.IsValid());
        authority.WorkplaceMode = "personal";
        Assert.True(authority.IsValid());
        authority.SiteUrl = "http://clinic.example.ru";
        Assert.False(authority.IsValid());
    }

    [Fact]
    public void PairingActivationIsCheckedLikeTheSetupResult()
    {
        // Builds an activation answer from JSON; only the role, mode, site URL, control URL and
        // products vary between cases.
        static PairingActivationResponse Answer(string role, string mode, string siteUrl, string controlUrl, string products) =>
            JsonSerializer.Deserialize<PairingActivationResponse>($$"""
                {"enrollment":{"deviceId":"{{Guid.NewGuid()}}","deviceToken":"t","channel":"stable","publicKeyPem":"k","workplaceMode":"{{mode}}",
                 "physicalWorkstationId":"{{Guid.Empty}}","profileLabel":"","expectedEmployeeCount":1},
                 "role":"{{role}}","siteUrl":"{{siteUrl}}","controlUrl":"{{controlUrl}}","organization":"Клиника","siteName":"Сайт",
                 "label":"","products":[{{products}}]}
                """)!;

        // A workplace in shared mode needs no control URL.
        Assert.True(Answer("workplace", "shared", "https://clinic.example.ru", "", "\"lflux\"").IsValid());
        // A director must use personal mode and must have a control URL.
        Assert.True(Answer("director", "personal", "https://clinic.example.ru", "https://admin.example.ru/", "\"lflux\"").IsValid());
        Assert.False(Answer("director", "shared", "https://clinic.example.ru", "https://admin.example.ru/", "\"lflux\"").IsValid());
        Assert.False(Answer("director", "personal", "https://clinic.example.ru", "", "\"lflux\"").IsValid());
        // An http site URL and an empty product list each make the answer invalid.
        Assert.False(Answer("workplace", "shared", "http://clinic.example.ru", "", "\"lflux\"").IsValid());
        Assert.False(Answer("workplace", "shared", "https://clinic.example.ru", "", "").IsValid());
        // A null enrollment is refused rather than throwing.
        Assert.False(JsonSerializer.Deserialize<PairingActivationResponse>("""{"enrollment":null}""")!.IsValid());
    }
}
