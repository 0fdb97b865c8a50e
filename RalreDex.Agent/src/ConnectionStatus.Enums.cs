/*
 * Declares the kinds of update check and the states a connection component can report.
 */
namespace RalreDex.Agent;

internal enum UpdateCheckKind
{
    Startup,
    Periodic,
    Manual
}

internal enum ConnectionComponentState
{
    Unknown,
    NotConfigured,
    Disabled,
    Connected,
    Degraded,
    AccessDenied,
    Unavailable,
    Faulted,
    RateLimited
}
