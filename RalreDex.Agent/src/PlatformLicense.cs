namespace RalreDex.Agent;

/// <summary>
/// The product switches of one licence answer, with the configuration they were read from (null
/// when the server refused the device), so the window can apply its operator policy too.
/// </summary>
internal sealed record PlatformLicense(
    bool RFluxEnabled,
    bool LFluxEnabled,
    bool DirectorDashboardEnabled,
    ClientConfiguration? Configuration);
