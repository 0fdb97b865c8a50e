/*
 * Contract tests run against a StubServer shared through xUnit's class fixture. They cover the
 * site client reading appointments with a site key, single-use enrollment tokens, and idempotent
 * pairing activation. Because the fixture is shared by all three tests, each uses its own site or
 * organization name so their data does not mix.
 */
using System.Security.Cryptography;
using System.Text;
using RalreDex.Agent;
using Xunit;

namespace RalreDex.Tests;

/// <summary>The site client and the platform's enrollment/pairing against the running stand-in server.</summary>
public sealed class StubServerContractTests(StubServer server) : IClassFixture<StubServer>
{
    [Fact]
    public async Task SiteClientReadsAppointmentsBelowTheSiteSubFolderWithItsKey()
    {
        await server.SetSiteApiKeyAsync("clinic", "site-key-1", "Клиника на Ленина");
        var first = await server.AddSiteAppointmentAsync("clinic", "Анна", "+7 900 000-00-01");
        await server.AddSiteAppointmentAsync("clinic", "Борис", "+7 900 000-00-02");
        await server.AddSiteAppointmentAsync("clinic", "Вера", "+7 900 000-00-03");
        Assert.True(RalreDexSiteClient.TryNormalizeSiteUrl(server.SiteUrl("clinic").ToString().TrimEnd('/'), out var site));
        Assert.False(RalreDexSiteClient.TryNormalizeSiteUrl("http://clinic.example.ru/", out _));
        var config = new AppConfig { SiteUrl = site.ToString(), ApiKey = "site-key-1" };

        using (var client = new RalreDexSiteClient(config))
        {
            await client.TestConnectionAsync();
            // Asking for items after the first id returns only the two later appointments, and
            // LastId is first + 2.
            var after = await client.GetAppointmentsAsync(first);
            Assert.Equal(["Борис", "Вера"], after.Items.Select(item => item.PatientName));
            Assert.Equal(first + 2, after.LastId);
            Assert.StartsWith(site + "wp-admin/", after.Items[0].AdminUrl);
            // Asks for the single newest appointment; the result is marked IsRecent.
            var newest = await client.GetRecentAppointmentsAsync(1);
            Assert.Equal(["Вера"], newest.Items.Select(item => item.PatientName));
            Assert.True(newest.IsRecent);
            Assert.Equal("Клиника на Ленина", (await client.GetClientConfigurationAsync())!.Branding.DisplayName);
        }

        config.ApiKey = "wrong-key";
        using var refused = new RalreDexSiteClient(config);
        var failure = await Assert.ThrowsAsync<PlatformApiException>(() => refused.GetAppointmentsAsync(0));
        // A rejected key surfaces as PlatformApiException, which ConnectionComponentStatus maps to
        // AccessDenied.
        Assert.Equal(ConnectionComponentState.AccessDenied, ConnectionComponentStatus.FromException(failure).State);
    }

    [Fact]
    public async Task EnrollmentTokenEnrollsOnceAndDeviceRoutesCheckTheToken()
    {
        var url = server.BaseUrl.ToString();
        var token = await server.IssueEnrollmentTokenAsync("clinic-enroll");
        var enrollment = await PlatformApiClient.EnrollAsync(url, "clinic-enroll", token, "stable");
        Assert.StartsWith("-----BEGIN PUBLIC KEY-----", enrollment.PublicKeyPem);
        // An enrollment token works once; reusing it is answered with 409.
        var reused = await Assert.ThrowsAsync<PlatformApiException>(() => PlatformApiClient.EnrollAsync(url, "clinic-enroll", token, "stable"));
        Assert.Equal(409, reused.StatusCode);

        using (var device = new PlatformApiClient(new AppConfig { UpdateServerUrl = url, DeviceToken = enrollment.DeviceToken }))
        {
            // A freshly enrolled device can send an empty heartbeat and has no product licensed.
            await device.SendHeartbeatAsync([], []);
            var license = await device.GetLicenseAsync();
            Assert.False(license.RFluxEnabled || license.LFluxEnabled || license.DirectorDashboardEnabled);
        }
        using var stranger = new PlatformApiClient(new AppConfig { UpdateServerUrl = url, DeviceToken = "not-a-device-token" });
        // An unknown device token is answered with 401.
        var refused = await Assert.ThrowsAsync<PlatformApiException>(() => stranger.GetOperatorsAsync());
        Assert.Equal(401, refused.StatusCode);
    }

    [Fact]
    public async Task PairingActivationRepeatsForTheSameAttemptAndRefusesAUsedOrExpiredCode()
    {
        var url = server.BaseUrl.ToString();
        var code = await server.IssuePairingCodeAsync("clinic-pair");
        var preview = await server.PreviewPairingAsync(code);
        var deviceToken = Guid.NewGuid().ToString("N");
        // Lowercase hex SHA-256, the same form ConfigStore keeps as DeviceTokenHash.
        static string Hash(string token) => string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(token)).Select(b => b.ToString("x2")));
        var hash = Hash(deviceToken);
        var attempt = Guid.NewGuid();

        var first = await PlatformApiClient.ActivatePairingAsync(url, code, preview, "PC-1", "stable", attempt, hash);
        // A retry with the same attempt id and hash, even with an empty preview token, returns the
        // same device id.
        var retry = await PlatformApiClient.ActivatePairingAsync(url, code, "", "PC-1", "stable", attempt, hash);
        Assert.Equal(first.Enrollment.DeviceId, retry.Enrollment.DeviceId);
        using (var device = new PlatformApiClient(new AppConfig { UpdateServerUrl = url, DeviceToken = deviceToken }))
            Assert.Empty((await device.GetOperatorsAsync()).Items);

        var used = await Assert.ThrowsAsync<PlatformApiException>(() =>
            PlatformApiClient.ActivatePairingAsync(url, code, preview, "PC-2", "stable", Guid.NewGuid(), Hash("another-device")));
        Assert.Equal(409, used.StatusCode);
        var expired = await server.IssuePairingCodeAsync(expiresInMinutes: -1);
        var gone = await Assert.ThrowsAsync<PlatformApiException>(() =>
            PlatformApiClient.ActivatePairingAsync(url, expired, preview, "PC-3", "stable", Guid.NewGuid(), Hash("third-device")));
        Assert.Equal(410, gone.StatusCode);
    }
}
