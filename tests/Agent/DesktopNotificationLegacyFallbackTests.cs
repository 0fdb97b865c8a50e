/*
 * Checks that when the platform answers the desktop notification claim with 404, the delivery
 * coordinator returns the legacy fallback outcome without calling the display callback. A one-shot
 * HttpListener on a free loopback port serves the single request and records its method, path and
 * Authorization header.
 */
using System.Net;
using System.Net.Sockets;
using RalreDex.Agent;
using Xunit;

namespace RalreDex.Tests;

public sealed class DesktopNotificationLegacyFallbackTests
{
    [Fact]
    public async Task ClaimAnswered404TakesTheLegacyPathWithoutDisplay()
    {
        // Binding to port 0 lets the system choose a free port. The port is read and then released
        // so that HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var request = (context.Request.HttpMethod, context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"]);
            context.Response.StatusCode = 404;
            context.Response.Close();
            return request;
        });
        // The delivery record file gets a fresh GUID name under the temp folder, so runs do not
        // share state.
        var coordinator = new DesktopNotificationDeliveryCoordinator(
            () => new AppConfig { UpdateServerUrl = $"http://127.0.0.1:{port}", DeviceToken = "device-token" },
            Path.Combine(Path.GetTempPath(), $"ralredex-deliveries-{Guid.NewGuid():N}.bin"));
        var displayed = false;

        var outcome = await coordinator.DeliverAsync(
            new DesktopNotificationItem { Kind = "rflux", ItemId = "42" },
            interactiveSession: true,
            () => { displayed = true; return Task.FromResult(true); });

        Assert.Equal(DesktopNotificationDeliveryOutcome.LegacyFallback(), outcome);
        Assert.False(displayed);
        // The claim is a POST that carries the device token as a bearer token.
        Assert.Equal(("POST", "/api/v1/devices/desktop-notifications/claim", "Bearer device-token"), await served);
    }
}
