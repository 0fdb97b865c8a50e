/*
 * Discovers and initializes modules, then passes appointment batches, commands, configuration
 * requests and status queries to them. Each module's exceptions are caught so that a failure ends
 * only in a log entry or a notification. Every module is initialized with the NotificationProbe
 * wrapper rather than the host itself, so the manager can count the balloons shown during a batch
 * and report that to the tray. The module list is empty until LoadModules runs, and Dispose
 * disposes every module and empties it again.
 */
using System.Globalization;
using RalreDex.Agent.Extensibility;

namespace RalreDex.Agent.Modules;

/// <summary>
/// Loads the built-in module and the plug-ins from "&lt;agent folder&gt;/Modules/&lt;Name&gt;/*.dll",
/// and hands appointments, commands and status requests to them. A failing module is logged and
/// skipped; it never stops the others.
/// </summary>
internal sealed class ModuleManager : IDisposable
{
    private const string LogSource = "module-manager";
    private readonly IModuleHost _host;
    /// <summary>
    /// The single wrapper all modules share; NotifyAppointmentsAsync compares its counter before
    /// and after a batch.
    /// </summary>
    private readonly NotificationProbe _probe;
    private readonly string _modulesRoot;
    private readonly List<IRalreDexModule> _modules = [];

    public ModuleManager(IModuleHost host) : this(host, Path.Combine(AppContext.BaseDirectory, "Modules"))
    {
    }

    internal ModuleManager(IModuleHost host, string modulesRoot)
    {
        _host = host;
        _probe = new NotificationProbe(host);
        _modulesRoot = modulesRoot;
    }

    public IReadOnlyList<IRalreDexModule> LoadedModules => _modules;

    public void LoadModules()
    {
        // The built-in module is added first, so it is loaded and first in order even when the
        // Modules folder does not exist.
        Add(new DesktopNotificationsModule());
        if (!Directory.Exists(_modulesRoot)) return;
        // Only dll files exactly one folder below the root are considered; files placed directly
        // in the root are ignored. Sorting full paths case-insensitively gives a fixed load order,
        // for example "Modules/A/x.dll" before "Modules/b/y.dll".
        foreach (var path in Directory.GetDirectories(_modulesRoot)
                     .SelectMany(folder => Directory.GetFiles(folder, "*.dll"))
                     .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            Type[] types;
            try
            {
                // Each assembly gets its own PluginLoadContext; if loading it or listing its
                // exported types throws, that file is logged and skipped.
                types = new PluginLoadContext(path).LoadFromAssemblyPath(path).GetExportedTypes();
            }
            catch (Exception exception)
            {
                _host.Log(ModuleLogLevel.Warning, LogSource, $"Не удалось загрузить сборку {Path.GetFileName(path)}.", exception);
                continue;
            }

            // One assembly may yield several modules: every public, concrete class that implements
            // IRalreDexModule and has a parameterless constructor is created.
            foreach (var type in types.Where(type => type.IsClass && !type.IsAbstract &&
                         typeof(IRalreDexModule).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) is not null))
            {
                IRalreDexModule module;
                try
                {
                    // A throwing constructor skips only this type; the other types of the same
                    // assembly are still tried.
                    module = (IRalreDexModule)Activator.CreateInstance(type)!;
                }
                catch (Exception exception)
                {
                    _host.Log(ModuleLogLevel.Warning, LogSource, $"Не удалось создать модуль {type.FullName}.", exception);
                    continue;
                }
                Add(module);
            }
        }
    }

    public async Task ExecuteCommandAsync(IRalreDexModule module, string commandId)
    {
        try
        {
            await module.ExecuteCommandAsync(commandId, CancellationToken.None);
        }
        catch (Exception exception)
        {
            // The error is logged and also shown to the user under the module's display name.
            Fail(module, "Команда модуля не выполнена.", exception);
        }
    }

    public async Task ConfigureAsync(IRalreDexModule module, nint ownerHandle)
    {
        try
        {
            await module.ConfigureAsync(ownerHandle, CancellationToken.None);
        }
        catch (Exception exception)
        {
            Fail(module, "Настройки модуля не открылись.", exception);
        }
    }

    public async Task ShowIntegrationStatusAsync(IAppointmentIntegrationModule module)
    {
        // StatusAsync never throws; a failing module is reported as Error with zero pending items.
        var status = await StatusAsync(module);
        var message = $"Состояние: {StateText(status.State)}\nОжидают передачи: {status.PendingItems}";
        if (!string.IsNullOrWhiteSpace(status.Message)) message += "\n" + status.Message.Trim();
        // The time is converted to local time and formatted with the invariant culture, for
        // example "05.03.2025 14:07"; a module that never synced shows "не было".
        message += "\nПоследняя передача: " + (status.LastSuccessfulSync is { } last
            ? last.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
            : "не было");
        _host.ShowNotification(module.IntegrationSystem.DisplayName, message);
    }

    /// <summary>
    /// Gives the batch to every module and to the integration modules' AcceptAppointmentsAsync.
    /// True when a notification about it was shown (the tray then treats it as delivered).
    /// </summary>
    public async Task<bool> NotifyAppointmentsAsync(IReadOnlyList<AppointmentInfo> appointments)
    {
        // The counter is read before the loop, so only balloons shown while this batch is handed
        // out make the result true.
        var shownBefore = _probe.Shown;
        foreach (var module in _modules)
        {
            try
            {
                // For an integration module, an exception here skips its AcceptAppointmentsAsync
                // too, but the remaining modules still get the batch.
                await module.OnAppointmentsReceivedAsync(appointments, CancellationToken.None);
                if (module is IAppointmentIntegrationModule integration)
                {
                    await integration.AcceptAppointmentsAsync(appointments, CancellationToken.None);
                }
            }
            catch (Exception exception)
            {
                _host.Log(ModuleLogLevel.Error, LogSource, $"Модуль {module.Metadata.Id} не принял записи.", exception);
            }
        }
        // For example, a count of 3 before the loop and 4 after it returns true.
        return _probe.Shown != shownBefore;
    }

    public async Task<IReadOnlyList<IntegrationHeartbeatPayload>> GetIntegrationHeartbeatsAsync()
    {
        var payloads = new List<IntegrationHeartbeatPayload>();
        // Modules are queried one after another; the state enum is lowercased for the payload, so
        // Connected becomes "connected".
        foreach (var module in _modules.OfType<IAppointmentIntegrationModule>())
        {
            var status = await StatusAsync(module);
            payloads.Add(new IntegrationHeartbeatPayload(
                module.Metadata.Id,
                module.IntegrationSystem.SystemId,
                module.IntegrationSystem.DisplayName,
                status.State.ToString().ToLowerInvariant(),
                status.PendingItems,
                status.Message,
                status.LastSuccessfulSync));
        }
        return payloads;
    }

    public void Dispose()
    {
        foreach (var module in _modules)
        {
            try
            {
                module.Dispose();
            }
            catch (Exception exception)
            {
                _host.Log(ModuleLogLevel.Warning, LogSource, $"Модуль {module.Metadata.Id} не освободил ресурсы.", exception);
            }
        }
        // Emptying the list means a second Dispose call disposes nothing twice.
        _modules.Clear();
    }

    private void Add(IRalreDexModule module)
    {
        try
        {
            // A module joins the list only when Initialize succeeds; otherwise it is disposed, and
            // any exception from that Dispose is ignored.
            module.Initialize(_probe);
            _modules.Add(module);
        }
        catch (Exception exception)
        {
            _host.Log(ModuleLogLevel.Error, LogSource, $"Модуль {module.GetType().FullName} пропущен: ошибка инициализации.", exception);
            try { module.Dispose(); } catch { }
        }
    }

    private async Task<IntegrationStatus> StatusAsync(IAppointmentIntegrationModule module)
    {
        try
        {
            return await module.GetIntegrationStatusAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            _host.Log(ModuleLogLevel.Error, LogSource, $"Модуль {module.Metadata.Id} не сообщил состояние.", exception);
            return new IntegrationStatus(IntegrationState.Error, 0, "Модуль не сообщил состояние.");
        }
    }

    private void Fail(IRalreDexModule module, string text, Exception exception)
    {
        _host.Log(ModuleLogLevel.Error, LogSource, $"{text} Модуль {module.Metadata.Id}.", exception);
        _host.ShowNotification(module.Metadata.DisplayName, text);
    }

    private static string StateText(IntegrationState state) => state switch
    {
        IntegrationState.NotConfigured => "не настроено",
        IntegrationState.Connected => "подключено",
        IntegrationState.Degraded => "работает с перебоями",
        IntegrationState.Offline => "нет связи",
        IntegrationState.Error => "ошибка",
        _ => "неизвестно"
    };

    /// <summary>
    /// The host as the modules see it: forwards everything and counts the notifications that were
    /// really shown (ModuleHost reports the tray's answer; another host counts every request).
    /// </summary>
    private sealed class NotificationProbe(IModuleHost host) : IModuleHost
    {
        /// <summary>
        /// Changed with Interlocked and read with Volatile, because modules may show notifications
        /// from threads other than the one reading Shown.
        /// </summary>
        private int _shown;

        public int Shown => Volatile.Read(ref _shown);

        public Version ApplicationVersion => host.ApplicationVersion;

        public string BrandDisplayName => host.BrandDisplayName;

        public string BrandNotificationTitle => host.BrandNotificationTitle;

        public string GetDataDirectory(string moduleId) => host.GetDataDirectory(moduleId);

        public string? ReadSecret(string moduleId, string secretName) => host.ReadSecret(moduleId, secretName);

        public void WriteSecret(string moduleId, string secretName, string value) => host.WriteSecret(moduleId, secretName, value);

        public void DeleteSecret(string moduleId, string secretName) => host.DeleteSecret(moduleId, secretName);

        public void ShowNotification(string title, string message, string? actionUrl = null)
        {
            var shown = true;
            // With ModuleHost the tray's answer decides whether the notification counts; with any
            // other host every request is counted as shown.
            if (host is ModuleHost moduleHost) shown = moduleHost.TryShowNotification(title, message, actionUrl);
            else host.ShowNotification(title, message, actionUrl);
            if (shown) Interlocked.Increment(ref _shown);
        }

        public void OpenUrl(string url) => host.OpenUrl(url);

        public void Log(ModuleLogLevel level, string source, string message, Exception? exception = null)
            => host.Log(level, source, message, exception);
    }
}
