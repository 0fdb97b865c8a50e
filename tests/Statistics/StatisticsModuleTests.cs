/*
 * Tests that the statistics module counts each source and id pair once, across batches and across
 * instances sharing one data folder, that reset clears both the total and the seen list, and that
 * appointments arriving before Initialize are dropped.
 */
using RalreDex.Agent.Extensibility;
using RalreDex.Statistics;
using Xunit;

namespace RalreDex.Tests;

public sealed class StatisticsModuleTests
{
    private static AppointmentInfo Appointment(long id, string source) => new(id, "Пациент", null, null, null, "", null, "", source);

    /// <summary>
    /// Reads the persisted total straight from the module's data folder, so the assertion checks
    /// the file rather than any in-memory state.
    /// </summary>
    private static string Total(TestModuleHost host) => File.ReadAllText(Path.Combine(host.GetDataDirectory("ralredex.statistics"), "total.txt"));

    [Fact]
    public async Task CountsEachSourceAndIdOnceAcrossBatchesAndInstances()
    {
        using var folder = new TempFolder();
        var host = new TestModuleHost(folder.Path);
        using (var module = new StatisticsModule())
        {
            module.Initialize(host);
            // Four items but three distinct keys: " Site" is expected to match "site", leaving
            // site-1, platform-1 and site-2.
            await module.OnAppointmentsReceivedAsync([Appointment(1, "site"), Appointment(1, " Site"), Appointment(1, "platform"), Appointment(2, "site")], CancellationToken.None);
            // site-2 was already counted, so the total stays at 3.
            await module.OnAppointmentsReceivedAsync([Appointment(2, "site")], CancellationToken.None);
            Assert.Equal("3", Total(host));
        }

        using var reopened = new StatisticsModule();
        reopened.Initialize(host);
        // site-1 is remembered from the first instance and skipped, while id 3 with an empty
        // source is new, so the total becomes 3 + 1 = 4.
        await reopened.OnAppointmentsReceivedAsync([Appointment(1, "site"), Appointment(3, "")], CancellationToken.None);
        await reopened.ExecuteCommandAsync("show-total", CancellationToken.None);
        Assert.Equal("Получено записей на этом компьютере: 4.", host.Notifications.Single().Message);
    }

    [Fact]
    public async Task ResetClearsTotalAndSeenAndTellsTheHost()
    {
        using var folder = new TempFolder();
        var host = new TestModuleHost(folder.Path);
        using var module = new StatisticsModule();
        module.Initialize(host);
        await module.OnAppointmentsReceivedAsync([Appointment(1, "site")], CancellationToken.None);

        await module.ExecuteCommandAsync("reset-total", CancellationToken.None);

        Assert.Equal("Локальный счётчик сброшен.", host.Notifications.Single().Message);
        Assert.Equal("0", Total(host));
        // The seen list is emptied as well, which is why site-1 counts again below and the total
        // returns to 1.
        Assert.Equal("", File.ReadAllText(Path.Combine(host.GetDataDirectory("ralredex.statistics"), "seen-appointments.txt")));
        await module.OnAppointmentsReceivedAsync([Appointment(1, "site")], CancellationToken.None);
        Assert.Equal("1", Total(host));
    }

    [Fact]
    public async Task IgnoresAppointmentsBeforeInitialize()
    {
        using var folder = new TempFolder();
        var host = new TestModuleHost(folder.Path);
        using var module = new StatisticsModule();
        // Sent before Initialize, when the module has no host; the later count of 0 shows the item
        // was neither stored nor counted.
        await module.OnAppointmentsReceivedAsync([Appointment(1, "site")], CancellationToken.None);
        module.Initialize(host);
        await module.ExecuteCommandAsync("show-total", CancellationToken.None);
        Assert.Equal("Получено записей на этом компьютере: 0.", host.Notifications.Single().Message);
    }
}
