/*
 * Tests ModuleManager: loading built-in modules and plug-ins from Modules/<Name> folders, sending
 * appointment notifications to them, and running commands and integration status.
 * ThrowingTestModule lives in this test assembly, which ModulesFolder copies in as a plug-in; its
 * failing Initialize shows that the manager skips it. TestModuleHost records the notifications
 * raised. The last test uses a real ModuleHost whose callback reports whether the tray showed the
 * balloon.
 */
using RalreDex.Agent.Extensibility;
using RalreDex.Agent.Modules;
using Xunit;

namespace RalreDex.Tests;

/// <summary>A plug-in whose Initialize fails; the manager must skip it.</summary>
public sealed class ThrowingTestModule : IRalreDexModule
{
    /// <summary>
    /// The id tests.throwing must not appear among the loaded modules.
    /// </summary>
    public ModuleMetadata Metadata { get; } = new("tests.throwing", "Сбойный модуль", new Version(1, 0, 0));

    public void Initialize(IModuleHost host) => throw new InvalidOperationException("сбой");
}

public sealed class ModuleManagerTests
{
    /// <summary>
    /// Id 7 with source "site" is what the last test expects in the action URL.
    /// </summary>
    private static readonly AppointmentInfo Appointment = new(7, "Пациент", "+7 900 000-00-00", null, "Терапевт", "2026-12-14 10:00", "Болит зуб", "", "site");

    /// <summary>Modules/&lt;Name&gt;/*.dll as build.sh lays them out, plus this test assembly as a plug-in with a failing module.</summary>
    private static string ModulesFolder(TempFolder folder, bool withThrowing)
    {
        // Each DLL is copied from the test output folder into its own subfolder named after the
        // plug-in.
        var plugIns = new List<(string Name, string File)> { ("Statistics", "RalreDex.Statistics.dll"), ("OneC", "RalreDex.OneC.Module.dll") };
        if (withThrowing) plugIns.Add(("Throwing", "RalreDex.Tests.dll"));
        var root = Path.Combine(folder.Path, "Modules");
        foreach (var (name, file) in plugIns)
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Directory.CreateDirectory(Path.Combine(root, name)).FullName, file));
        }
        return root;
    }

    [Fact]
    public void LoadsBuiltInAndPlugInsThroughTheSharedContractAndSkipsAFailingModule()
    {
        using var folder = new TempFolder();
        using var manager = new ModuleManager(new TestModuleHost(Path.Combine(folder.Path, "data")), ModulesFolder(folder, withThrowing: true));
        manager.LoadModules();

        // Ids are compared in ordinal order. The desktop notification module is present without a
        // plug-in folder of its own, and the throwing module is absent.
        Assert.Equal(["ralredex.desktop-notifications", "ralredex.onec", "ralredex.statistics"], manager.LoadedModules.Select(module => module.Metadata.Id).OrderBy(id => id, StringComparer.Ordinal));
        var oneC = Assert.IsAssignableFrom<IAppointmentIntegrationModule>(manager.LoadedModules.Single(module => module.Metadata.Id == "ralredex.onec"));
        Assert.Equal("1С:Предприятие", oneC.IntegrationSystem.DisplayName);
    }

    [Fact]
    public async Task NotifyReachesAllModulesAndCountsAnAppointmentOnce()
    {
        using var folder = new TempFolder();
        var host = new TestModuleHost(Path.Combine(folder.Path, "data"));
        using var manager = new ModuleManager(host, ModulesFolder(folder, withThrowing: false));
        manager.LoadModules();

        // The same appointment is sent twice and both calls succeed. The statistics total checked
        // below is still 1, so a repeated id is counted once.
        Assert.True(await manager.NotifyAppointmentsAsync([Appointment]));
        Assert.True(await manager.NotifyAppointmentsAsync([Appointment]));
        // Every recorded notification has the same title and a body built from the service, phone
        // and message lines.
        Assert.All(host.Notifications, notification => Assert.Equal(("Новая запись к врачу", "Услуга: Терапевт\nТелефон: +7 900 000-00-00\nСообщение: Болит зуб"), notification));
        host.Notifications.Clear();

        await manager.ExecuteCommandAsync(manager.LoadedModules.Single(module => module.Metadata.Id == "ralredex.statistics"), "show-total");
        var oneC = manager.LoadedModules.OfType<IAppointmentIntegrationModule>().Single();
        await manager.ShowIntegrationStatusAsync(oneC);
        // Notifications are recorded in call order: index 0 comes from the statistics command and
        // index 1 from the integration status.
        Assert.Equal("Получено записей на этом компьютере: 1.", host.Notifications[0].Message);
        Assert.Equal("1С:Предприятие", host.Notifications[1].Title);
        Assert.StartsWith("Состояние: подключено\nОжидают передачи: 1\n", host.Notifications[1].Message);
        var heartbeat = Assert.Single(await manager.GetIntegrationHeartbeatsAsync());
        // Exactly one integration reports a heartbeat, with its state and one pending item.
        Assert.Equal(("ralredex.onec", "connected", 1), (heartbeat.ModuleId, heartbeat.State, heartbeat.PendingItems));
    }

    [Fact]
    public async Task AnswersWhetherTheTrayShowedTheBalloon()
    {
        using var folder = new TempFolder();
        var shown = false;
        string? actionUrl = null;
        // The tray callback records the action URL and returns the current value of shown. The
        // Modules folder here is never created, so only modules that need no plug-in folder load.
        var host = new ModuleHost(new SynchronizationContext(), (_, _, url) => { actionUrl = url; return shown; }, _ => { }, () => "RalreDex", () => "Запись");
        using var manager = new ModuleManager(host, Path.Combine(folder.Path, "Modules"));
        manager.LoadModules();

        // The result follows the tray callback: false while the balloon is not shown, true once it
        // is.
        Assert.False(await manager.NotifyAppointmentsAsync([Appointment]));
        shown = true;
        Assert.True(await manager.NotifyAppointmentsAsync([Appointment]));
        Assert.Equal("ralredex://appointments/site/7", actionUrl);
    }
}
