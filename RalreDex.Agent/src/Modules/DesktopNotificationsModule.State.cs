using RalreDex.Agent.Extensibility;

namespace RalreDex.Agent.Modules;

internal sealed partial class DesktopNotificationsModule
{
    /// <summary>
    /// Scheme of the balloon's action URL; TrayApplicationContext.TryGetAppointmentTarget parses
    /// "ralredex://appointments/{source}/{id}" back into the appointment to open.
    /// </summary>
    internal const string AppointmentActionPrefix = "ralredex://appointments/";

    private IModuleHost? _host;

    public ModuleMetadata Metadata { get; }
}
