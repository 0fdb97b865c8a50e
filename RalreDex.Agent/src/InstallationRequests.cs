using System.Text.Json.Serialization;

namespace RalreDex.Agent;

/// <summary>
/// The one-line JSON the setup writes to --configure-install-json-stdin(-ack). The setup sends
/// PascalCase names (InstallationAuthority) and the agent reads them case-insensitively. Strings
/// start empty because the agent trims them without null checks.
/// </summary>
internal sealed class SecureInstallConfigurationRequest
{
    [JsonPropertyName("apiUrl")] public string ApiUrl { get; set; } = string.Empty;
    [JsonPropertyName("pairingCode")] public string PairingCode { get; set; } = string.Empty;
    [JsonPropertyName("previewToken")] public string PreviewToken { get; set; } = string.Empty;
    [JsonPropertyName("confirmedPairingAuthority")] public PendingPairingAuthority? ConfirmedPairingAuthority { get; set; }
    [JsonPropertyName("organizationCode")] public string OrganizationCode { get; set; } = string.Empty;
    [JsonPropertyName("enrollmentToken")] public string EnrollmentToken { get; set; } = string.Empty;
    [JsonPropertyName("role")] public string Role { get; set; } = string.Empty;
    [JsonPropertyName("siteUrl")] public string SiteUrl { get; set; } = string.Empty;
    [JsonPropertyName("controlUrl")] public string ControlUrl { get; set; } = string.Empty;
    [JsonPropertyName("workplaceMode")] public string WorkplaceMode { get; set; } = string.Empty;
    [JsonPropertyName("physicalWorkstationId")] public string PhysicalWorkstationId { get; set; } = string.Empty;
    [JsonPropertyName("profileLabel")] public string ProfileLabel { get; set; } = string.Empty;
    [JsonPropertyName("expectedEmployeeCount")] public int ExpectedEmployeeCount { get; set; }
    [JsonPropertyName("channel")] public string Channel { get; set; } = string.Empty;
    [JsonPropertyName("deviceName")] public string DeviceName { get; set; } = string.Empty;
    [JsonPropertyName("localStorageEnabled")] public bool LocalStorageEnabled { get; set; }
    [JsonPropertyName("localStoragePassword")] public string LocalStoragePassword { get; set; } = string.Empty;
    [JsonPropertyName("localStorageRetentionDays")] public int LocalStorageRetentionDays { get; set; } = 30;
    [JsonPropertyName("localStorageDailyArchive")] public bool LocalStorageDailyArchive { get; set; }
}

/// <summary>
/// The line read by --pending-pairing-preview-json-stdin.
/// </summary>
internal sealed class PendingPairingLookupRequest
{
    [JsonPropertyName("apiUrl")] public string ApiUrl { get; set; } = string.Empty;
    [JsonPropertyName("pairingCode")] public string PairingCode { get; set; } = string.Empty;
}

/// <summary>
/// What a pairing code stands for, as the setup confirmed it from the preview. The JSON names are
/// those of the setup's PairingPreview, so the setup reads the recovered authority directly. No
/// token is part of it.
/// </summary>
internal sealed class PendingPairingAuthority
{
    [JsonPropertyName("organization")] public string Organization { get; set; } = string.Empty;
    [JsonPropertyName("companyName")] public string CompanyName { get; set; } = string.Empty;
    [JsonPropertyName("siteName")] public string SiteName { get; set; } = string.Empty;
    [JsonPropertyName("siteUrl")] public string SiteUrl { get; set; } = string.Empty;
    [JsonPropertyName("role")] public string Role { get; set; } = string.Empty;
    [JsonPropertyName("label")] public string Label { get; set; } = string.Empty;
    [JsonPropertyName("workplaceMode")] public string WorkplaceMode { get; set; } = string.Empty;
    [JsonPropertyName("profileLabel")] public string ProfileLabel { get; set; } = string.Empty;
    [JsonPropertyName("expectedEmployeeCount")] public int ExpectedEmployeeCount { get; set; }
    [JsonPropertyName("products")] public List<string> Products { get; set; } = [];
    [JsonPropertyName("expiresAt")] public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// The setup's preview rules (PairingPreview.IsAuthorityValid) plus an expiry still in the
    /// future: names within 200 characters, an HTTPS site, a known role and mode, a director only
    /// in personal mode, 1 to 50 employees and 1 to 16 products of at most 100 characters.
    /// </summary>
    public bool IsValid()
    {
        var basicFieldsValid = Bounded(Organization, 1, 200) && Bounded(CompanyName, 0, 200) && Bounded(SiteName, 1, 200) &&
            Uri.TryCreate(SiteUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
            Role is "workplace" or "director" && WorkplaceMode is "personal" or "shared" or "os-profiles";
        return basicFieldsValid && !(Role == "director" && WorkplaceMode != "personal") && Bounded(Label, 0, 200) &&
            Bounded(ProfileLabel, 0, 200) && ExpectedEmployeeCount is >= 1 and <= 50 && Products is not null &&
            Products.Count is >= 1 and <= 16 && Products.All(product => !string.IsNullOrWhiteSpace(product) && product.Trim().Length <= 100) &&
            ExpiresAt > DateTimeOffset.UtcNow;
    }

    private static bool Bounded(string? value, int minimum, int maximum)
    {
        // Lengths are measured after trimming; null counts as zero.
        var length = value?.Trim().Length ?? 0;
        return length >= minimum && length <= maximum;
    }
}
