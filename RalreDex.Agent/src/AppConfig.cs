/*
 * Holds the agent's settings as one mutable object whose property initializers supply defaults for
 * a new instance and for any key a loaded JSON copy lacks. Four secret properties are marked
 * JsonIgnore, so System.Text.Json neither writes nor reads them and they stay empty after loading
 * until set by other means. Clone builds an independent copy property by property and can
 * optionally blank the local storage password.
 */
using System.Text.Json.Serialization;

namespace RalreDex.Agent;

internal sealed class AppConfig
{
    public string SiteUrl { get; set; } = string.Empty;
    public string UserRole { get; set; } = "workplace";
    public string ControlPanelUrl { get; set; } = string.Empty;
    /// <summary>
    /// Defaults such as this 30-second interval and the two true startup flags apply to a fresh
    /// instance and to any key missing from loaded JSON.
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 30;
    public bool StartWithWindows { get; set; } = true;
    public bool StartMinimized { get; set; } = true;
    public string NotificationSoundMode { get; set; } = "system";
    public string NotificationSoundPath { get; set; } = string.Empty;
    public long LastSeenAppointmentId { get; set; }
    public long LastSeenPlatformLeadId { get; set; }
    public bool SiteAppointmentBaselineEstablished { get; set; }
    public bool PlatformLeadBaselineEstablished { get; set; }
    public int BaselineStateVersion { get; set; }
    public bool LocalStorageEnabled { get; set; }
    public bool LFluxEnabled { get; set; }
    /// <summary>
    /// Copies all thirty properties one by one, so a property added to the class stays at its
    /// default in copies until it is listed here. Passing includeSecrets as false blanks only
    /// LocalStoragePassword; ApiKey, DeviceToken and UpdatePublicKeyPem are still copied. Every
    /// member is a string or value type, so the copy shares no mutable state with the source.
    /// </summary>
    public AppConfig Clone(bool includeSecrets = true) => new()
    {
        SiteUrl = SiteUrl, UserRole = UserRole, ControlPanelUrl = ControlPanelUrl, PollIntervalSeconds = PollIntervalSeconds,
        StartWithWindows = StartWithWindows, StartMinimized = StartMinimized, NotificationSoundMode = NotificationSoundMode,
        NotificationSoundPath = NotificationSoundPath, LastSeenAppointmentId = LastSeenAppointmentId,
        LastSeenPlatformLeadId = LastSeenPlatformLeadId, SiteAppointmentBaselineEstablished = SiteAppointmentBaselineEstablished,
        PlatformLeadBaselineEstablished = PlatformLeadBaselineEstablished, BaselineStateVersion = BaselineStateVersion,
        UpdateServerUrl = UpdateServerUrl, OrganizationCode = OrganizationCode, UpdateChannel = UpdateChannel,
        DeviceId = DeviceId, WorkplaceMode = WorkplaceMode, PhysicalWorkstationId = PhysicalWorkstationId,
        WorkplaceProfileLabel = WorkplaceProfileLabel, ExpectedEmployeeCount = ExpectedEmployeeCount,
        BoundOperatorId = BoundOperatorId, LocalStorageEnabled = LocalStorageEnabled, LFluxEnabled = LFluxEnabled,
        LocalStorageRetentionDays = LocalStorageRetentionDays, LocalStorageDailyArchive = LocalStorageDailyArchive,
        ApiKey = ApiKey, DeviceToken = DeviceToken, UpdatePublicKeyPem = UpdatePublicKeyPem,
        LocalStoragePassword = includeSecrets ? LocalStoragePassword : string.Empty
    };
    public string UpdateServerUrl { get; set; } = "https://api.ralredex.example";
    public string OrganizationCode { get; set; } = string.Empty;
    public string UpdateChannel { get; set; } = "stable";
    public string DeviceId { get; set; } = string.Empty;
    public string WorkplaceMode { get; set; } = "shared";
    public string PhysicalWorkstationId { get; set; } = string.Empty;
    public string WorkplaceProfileLabel { get; set; } = string.Empty;
    public int ExpectedEmployeeCount { get; set; } = 1;
    public string BoundOperatorId { get; set; } = string.Empty;
    public int LocalStorageRetentionDays { get; set; } = 30;
    public bool LocalStorageDailyArchive { get; set; } = true;
    /// <summary>
    /// JsonIgnore keeps this value out of serialized output and leaves it empty after
    /// deserializing.
    /// </summary>
    [JsonIgnore]
    public string ApiKey { get; set; } = string.Empty;

    [JsonIgnore]
    public string DeviceToken { get; set; } = string.Empty;

    [JsonIgnore]
    public string UpdatePublicKeyPem { get; set; } = string.Empty;

    [JsonIgnore]
    public string LocalStoragePassword { get; set; } = string.Empty;
}
