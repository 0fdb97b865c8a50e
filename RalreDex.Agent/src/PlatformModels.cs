using System.Text.Json.Serialization;

namespace RalreDex.Agent;

/// <summary>
/// Device data returned by enrollment and nested in a pairing activation. An empty
/// PhysicalWorkstationId means the server left the workstation to the device id.
/// </summary>
internal sealed class EnrollDeviceResponse
{
    [JsonPropertyName("deviceId")] public Guid DeviceId { get; set; }
    [JsonPropertyName("deviceToken")] public string DeviceToken { get; set; } = string.Empty;
    [JsonPropertyName("channel")] public string Channel { get; set; } = "stable";
    [JsonPropertyName("publicKeyPem")] public string PublicKeyPem { get; set; } = string.Empty;
    [JsonPropertyName("workplaceMode")] public string WorkplaceMode { get; set; } = "shared";
    [JsonPropertyName("physicalWorkstationId")] public Guid PhysicalWorkstationId { get; set; }
    [JsonPropertyName("profileLabel")] public string ProfileLabel { get; set; } = string.Empty;
    [JsonPropertyName("expectedEmployeeCount")] public int ExpectedEmployeeCount { get; set; } = 1;
}

/// <summary>
/// Answer to a pairing activation: the enrollment plus the authority the code stands for.
/// </summary>
internal sealed class PairingActivationResponse
{
    [JsonPropertyName("enrollment")] public EnrollDeviceResponse Enrollment { get; set; } = new();
    [JsonPropertyName("role")] public string Role { get; set; } = string.Empty;
    [JsonPropertyName("siteUrl")] public string SiteUrl { get; set; } = string.Empty;
    [JsonPropertyName("controlUrl")] public string ControlUrl { get; set; } = string.Empty;
    [JsonPropertyName("organization")] public string Organization { get; set; } = string.Empty;
    [JsonPropertyName("siteName")] public string SiteName { get; set; } = string.Empty;
    [JsonPropertyName("label")] public string Label { get; set; } = string.Empty;
    [JsonPropertyName("products")] public List<string> Products { get; set; } = [];

    /// <summary>
    /// The same rules the setup applies to the agent's result line (AgentConfigurationResult with
    /// products required): a device id, a known role and mode, organization and site names, an
    /// HTTPS site, at least one product, and for a director an HTTPS control panel. As in the
    /// preview the user confirmed, a director must be in personal mode.
    /// </summary>
    public bool IsValid()
    {
        // An explicit JSON null for the enrollment fails the check instead of throwing.
        return Enrollment is { } enrollment &&
            enrollment.DeviceId != Guid.Empty &&
            Role is "workplace" or "director" &&
            !string.IsNullOrWhiteSpace(Organization) &&
            !string.IsNullOrWhiteSpace(SiteName) &&
            enrollment.WorkplaceMode is "personal" or "shared" or "os-profiles" &&
            !(Role == "director" && enrollment.WorkplaceMode != "personal") &&
            Uri.TryCreate(SiteUrl, UriKind.Absolute, out var siteUri) &&
            siteUri.Scheme == Uri.UriSchemeHttps &&
            Products is { Count: > 0 } &&
            (Role != "director" || (Uri.TryCreate(ControlUrl, UriKind.Absolute, out var controlUri) && controlUri.Scheme == Uri.UriSchemeHttps));
    }
}

internal sealed class PlatformUpdateManifest
{
    [JsonPropertyName("updateAvailable")] public bool UpdateAvailable { get; set; }
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
    [JsonPropertyName("summary")] public string Summary { get; set; } = string.Empty;
    [JsonPropertyName("newFeatures")] public List<string> NewFeatures { get; set; } = [];
    [JsonPropertyName("fixes")] public List<string> Fixes { get; set; } = [];
    [JsonPropertyName("importantChanges")] public List<string> ImportantChanges { get; set; } = [];
    [JsonPropertyName("compatibility")] public string Compatibility { get; set; } = string.Empty;
    [JsonPropertyName("releaseNotes")] public string ReleaseNotes { get; set; } = string.Empty;
}

/// <summary>
/// The updater's last state as read from update-status.json and reported in the heartbeat.
/// </summary>
internal sealed record DeviceUpdateStatusPayload(
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("changedAt")] DateTimeOffset? ChangedAt);

/// <summary>
/// State of one integration module (for example 1C) as sent in the heartbeat. State is the
/// lower-case IntegrationState name.
/// </summary>
internal sealed record IntegrationHeartbeatPayload(
    [property: JsonPropertyName("moduleId")] string ModuleId,
    [property: JsonPropertyName("systemId")] string SystemId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("pendingItems")] int PendingItems,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("lastSuccessfulSync")] DateTimeOffset? LastSuccessfulSync);

/// <summary>
/// An item the device asks to show: kind "rflux" or "lflux" and the item id as text.
/// </summary>
internal sealed class DesktopNotificationItem
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = string.Empty;
    [JsonPropertyName("itemId")] public string ItemId { get; set; } = string.Empty;
}

/// <summary>
/// A claimed item with its lease; the same shape is sent back to acknowledge the display.
/// </summary>
internal sealed class DesktopNotificationAckItem
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = string.Empty;
    [JsonPropertyName("itemId")] public string ItemId { get; set; } = string.Empty;
    [JsonPropertyName("leaseId")] public Guid LeaseId { get; set; }
}

/// <summary>
/// Items this device may show. DeliveryMode "legacy" or "off" and Reason
/// "user_preference_hidden" explain an item that was not handed out.
/// </summary>
internal sealed class DesktopNotificationClaimResponse
{
    [JsonPropertyName("items")] public List<DesktopNotificationAckItem> Items { get; set; } = [];
    [JsonPropertyName("deliveryMode")] public string? DeliveryMode { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}

/// <summary>
/// Status "current" or "delivered" ends the delivery; a missing or "unknown" status means the
/// server has no acknowledgement support.
/// </summary>
internal sealed class DesktopNotificationAckResponse
{
    [JsonPropertyName("status")] public string? Status { get; set; }
}

internal sealed class ClientBranding
{
    [JsonPropertyName("companyName")] public string? CompanyName { get; set; }
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "RalreDex";
    [JsonPropertyName("notificationTitle")] public string NotificationTitle { get; set; } = "Новая запись к врачу";
    [JsonPropertyName("logoUrl")] public string? LogoUrl { get; set; }
}

/// <summary>
/// The device block of the platform configuration; the agent reads none of its fields yet.
/// </summary>
internal sealed class ClientDevice
{
}

/// <summary>
/// One operator's row in the director analytics.
/// </summary>
internal sealed class DirectorOperatorAnalytics
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("accepted")] public int Accepted { get; set; }
    [JsonPropertyName("completed")] public int Completed { get; set; }
    [JsonPropertyName("conversations")] public int Conversations { get; set; }
    [JsonPropertyName("averageAcceptanceSeconds")] public double? AverageAcceptanceSeconds { get; set; }
}

/// <summary>
/// Body for changing a slot; the client fills the operator and PIN just before sending.
/// </summary>
internal sealed class UpdateStomFreeSlotRequest
{
    [JsonPropertyName("operatorId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? OperatorId { get; set; }

    [JsonPropertyName("pin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Pin { get; set; }
}
