/*
 * Tests that the 1C integration module writes one exchange file per distinct appointment, counts
 * unconsumed files as pending, and keeps remembering across a restart which appointments it has
 * already written.
 */
using RalreDex.Agent.Extensibility;
using RalreDex.OneC;
using Xunit;

namespace RalreDex.Tests;

public sealed class OneCIntegrationModuleTests
{
    /// <summary>
    /// Only the id and the source vary between appointments; every other field is fixed.
    /// </summary>
    private static AppointmentInfo Appointment(long id, string source) => new(id, "Иван Петров", "+7 900 000-00-00", null, "Терапевт", "2026-12-14 10:00", null, "", source);

    [Fact]
    public async Task WritesOneFilePerNewAppointmentAndReportsPendingFiles()
    {
        using var folder = new TempFolder();
        var host = new TestModuleHost(folder.Path);
        var exchange = Path.Combine(host.GetDataDirectory("ralredex.onec"), "exchange");
        using (var module = new OneCIntegrationModule())
        {
            module.Initialize(host);
            // All three share id 1; the test expects " Site" to be treated as "site", so this
            // batch yields two files, for site and platform.
            await module.AcceptAppointmentsAsync([Appointment(1, "site"), Appointment(1, " Site"), Appointment(1, "platform")], CancellationToken.None);
            // A repeat of an already written appointment must not add a file, leaving the pending
            // count at 2.
            await module.AcceptAppointmentsAsync([Appointment(1, "site")], CancellationToken.None);

            var status = await module.GetIntegrationStatusAsync(CancellationToken.None);
            Assert.Equal((IntegrationState.Connected, 2), (status.State, status.PendingItems));
            Assert.NotNull(status.LastSuccessfulSync);
            Assert.Contains("\"patientName\": \"Иван Петров\"", File.ReadAllText(Path.Combine(exchange, "appointment-site-1.json")));
        }

        // 1C took one file; a restarted module neither writes it again nor counts it as pending.
        File.Delete(Path.Combine(exchange, "appointment-site-1.json"));
        using var reopened = new OneCIntegrationModule();
        reopened.Initialize(host);
        await reopened.AcceptAppointmentsAsync([Appointment(1, "site"), Appointment(2, "site")], CancellationToken.None);
        // Ordinal ordering makes the comparison independent of the file system's listing order;
        // site-1 stays absent because the module remembers it, and only site-2 is new.
        Assert.Equal(["appointment-platform-1.json", "appointment-site-2.json"], Directory.GetFiles(exchange).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        Assert.Equal(2, (await reopened.GetIntegrationStatusAsync(CancellationToken.None)).PendingItems);
    }
}
