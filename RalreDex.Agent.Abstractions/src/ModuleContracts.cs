/*
 * Defines the contract between a host application and plug-in modules that receive appointment
 * records. A module exposes metadata and commands, gets an IModuleHost through Initialize, and is
 * then sent appointment batches, command ids and configuration requests as async calls. Every
 * module member except Metadata has a do-nothing default, so a module overrides only what it
 * needs. Integration modules must implement AcceptAppointmentsAsync, which has no default.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RalreDex.Agent.Extensibility;

public interface IRalreDexModule : IDisposable
{
    ModuleMetadata Metadata { get; }

    /// <summary>
    /// Defaults to an empty array, so a module that declares nothing exposes no commands.
    /// </summary>
    IReadOnlyCollection<ModuleCommand> Commands => Array.Empty<ModuleCommand>();

    /// <summary>
    /// The default body is empty, so a module that needs host services must override this and keep
    /// the host reference itself.
    /// </summary>
    void Initialize(IModuleHost host)
    {
    }

    Task OnAppointmentsReceivedAsync(IReadOnlyList<AppointmentInfo> appointments, CancellationToken cancellationToken)
        => Task.CompletedTask;

    Task ExecuteCommandAsync(string commandId, CancellationToken cancellationToken)
        => Task.CompletedTask;

    Task ConfigureAsync(nint ownerWindowHandle, CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// This explicit empty implementation gives every module a no-op Dispose, reached only through
    /// an IDisposable reference.
    /// </summary>
    void IDisposable.Dispose()
    {
    }
}

public interface IModuleHost
{
    Version ApplicationVersion { get; }

    /// <summary>Отображаемое имя продукта.</summary>
    string BrandDisplayName => "RalreDex";

    /// <summary>Заголовок системного поп-апа.</summary>
    string BrandNotificationTitle => "Новая запись к врачу";

    string GetDataDirectory(string moduleId);

    string? ReadSecret(string moduleId, string secretName);

    void WriteSecret(string moduleId, string secretName, string value);

    void DeleteSecret(string moduleId, string secretName);

    void ShowNotification(string title, string message, string? actionUrl = null);

    void OpenUrl(string url);

    void Log(ModuleLogLevel level, string source, string message, Exception? exception = null);
}

/// <summary>
/// Модуль, умеющий принимать записи и передавать их во внешнюю систему.
/// </summary>
public interface IAppointmentIntegrationModule : IRalreDexModule
{
    IntegrationSystemMetadata IntegrationSystem { get; }

    Task AcceptAppointmentsAsync(IReadOnlyList<AppointmentInfo> appointments, CancellationToken cancellationToken);

    /// <summary>
    /// By default this reports the Unknown state, zero pending items and a message saying the
    /// module provided no state.
    /// </summary>
    Task<IntegrationStatus> GetIntegrationStatusAsync(CancellationToken cancellationToken)
        => Task.FromResult(new IntegrationStatus(IntegrationState.Unknown, 0, "Состояние не предоставлено модулем."));
}

/// <summary>
/// When omitted, the description is empty, the module is not configurable and it is enabled by
/// default.
/// </summary>
public sealed record ModuleMetadata(
    string Id,
    string DisplayName,
    Version Version,
    string Description = "",
    bool CanConfigure = false,
    bool EnabledByDefault = true);

public sealed record ModuleCommand(
    string Id,
    string DisplayName);

public sealed record IntegrationSystemMetadata(
    string SystemId,
    string DisplayName,
    string Description = "");

public sealed record IntegrationStatus(
    IntegrationState State,
    int PendingItems,
    string Message = "",
    DateTimeOffset? LastSuccessfulSync = null);

/// <summary>
/// AppointmentAt is held as a string rather than a date type, and FeedSource defaults to empty.
/// </summary>
public sealed record AppointmentInfo(
    long Id,
    string PatientName,
    string? Phone,
    string? Email,
    string? Doctor,
    string AppointmentAt,
    string? Comment,
    string AdminUrl,
    string FeedSource = "");

public enum ModuleLogLevel
{
    Debug,
    Information,
    Warning,
    Error
}

public enum IntegrationState
{
    Unknown,
    NotConfigured,
    Connected,
    Degraded,
    Offline,
    Error
}
