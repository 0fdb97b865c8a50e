/*
 * Turns pairing previews and provisioning profiles into the authority records the installer works
 * from, and checks the configuration the agent reports back. A PendingPairingAuthorityPayload
 * snapshots a PairingPreview. An InstallationAuthority is built either from a pairing code with
 * its preview or from a ProvisioningProfile, and the director role overrides some values.
 * AgentConfigurationResult holds the agent's reported state and judges it with IsValid.
 * AgentConfigurationException carries an exit code and whether activation had already been
 * committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RalreDex.Setup
{
    internal sealed record PendingPreviewLookupResult(PendingPreviewLookupStatus Status, PairingPreview Preview);

    internal sealed record PendingPairingAuthorityPayload(
        string Organization,
        string CompanyName,
        string SiteName,
        string SiteUrl,
        string Role,
        string Label,
        string WorkplaceMode,
        string ProfileLabel,
        int ExpectedEmployeeCount,
        IReadOnlyList<string> Products,
        DateTimeOffset ExpiresAt)
    {
        /// <summary>
        /// ToArray copies Products into a new array, so later changes to the preview's list do not
        /// reach the payload.
        /// </summary>
        public static PendingPairingAuthorityPayload FromPreview(PairingPreview preview)
        {
            return new PendingPairingAuthorityPayload(
                preview.Organization,
                preview.CompanyName,
                preview.SiteName,
                preview.SiteUrl,
                preview.Role,
                preview.Label,
                preview.WorkplaceMode,
                preview.ProfileLabel,
                preview.ExpectedEmployeeCount,
                preview.Products.ToArray(),
                preview.ExpiresAt);
        }
    }

    internal sealed record InstallationAuthority(
        string ApiUrl,
        string PairingCode,
        string PreviewToken,
        string OrganizationCode,
        string EnrollmentToken,
        string Role,
        string SiteUrl,
        string ControlUrl,
        string WorkplaceMode,
        string PhysicalWorkstationId,
        string ProfileLabel,
        int ExpectedEmployeeCount,
        string Channel)
    {
        /// <summary>
        /// The pairing path sets the API URL from PairingApiClient.AgentApiUrl and leaves the
        /// organization code, enrollment token and physical workstation id empty. Only a "director"
        /// role gets a fixed admin control URL; every other role gets an empty one. The channel is
        /// always "stable".
        /// </summary>
        public static InstallationAuthority FromPairing(string canonicalCode, PairingPreview preview)
        {
            return new InstallationAuthority(
                PairingApiClient.AgentApiUrl,
                canonicalCode,
                preview.PreviewToken,
                string.Empty,
                string.Empty,
                preview.Role,
                preview.SiteUrl,
                preview.Role == "director" ? "https://admin.ralredex.ru/" : string.Empty,
                preview.WorkplaceMode,
                string.Empty,
                preview.ProfileLabel,
                preview.ExpectedEmployeeCount,
                "stable");
        }

        /// <summary>
        /// TrimEnd removes every trailing '/', so a server URL ending in "//" loses both slashes.
        /// The profile's activation code becomes the enrollment token, and the pairing code and
        /// preview token stay empty. For a director, the profile's workplace mode and employee
        /// count are ignored: mode becomes "personal" and the count becomes 1.
        /// </summary>
        public static InstallationAuthority FromProvisioning(ProvisioningProfile profile)
        {
            return new InstallationAuthority(
                profile.UpdateServerUrl.TrimEnd('/'),
                string.Empty,
                string.Empty,
                profile.OrganizationCode,
                profile.ActivationCode,
                profile.Role,
                profile.SiteUrl,
                profile.ControlUrl,
                profile.Role == "director" ? "personal" : profile.WorkplaceMode,
                profile.PhysicalWorkstationId,
                profile.ProfileLabel,
                profile.Role == "director" ? 1 : profile.ExpectedEmployeeCount,
                profile.UpdateChannel);
        }
    }

    internal sealed class AgentConfigurationResult
    {
        public bool Connected { get; set; }
        public string Organization { get; set; } = string.Empty;
        public Guid DeviceId { get; set; }
        public string SiteName { get; set; } = string.Empty;
        public string SiteUrl { get; set; } = string.Empty;
        public string ControlUrl { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string WorkplaceMode { get; set; } = string.Empty;
        public List<string> Products { get; set; } = new List<string>();

        /// <summary>
        /// Every condition must hold. For example, a director whose ControlUrl uses http fails,
        /// while a workplace result with an empty ControlUrl can pass. An empty Products list fails
        /// only when requireProducts is true. The SiteUrl must parse as an absolute https URI.
        /// </summary>
        public bool IsValid(bool requireProducts)
        {
            return Connected &&
                DeviceId != Guid.Empty &&
                Role is "workplace" or "director" &&
                !string.IsNullOrWhiteSpace(Organization) &&
                !string.IsNullOrWhiteSpace(SiteName) &&
                WorkplaceMode is "personal" or "shared" or "os-profiles" &&
                Uri.TryCreate(SiteUrl, UriKind.Absolute, out var siteUri) &&
                siteUri.Scheme == Uri.UriSchemeHttps &&
                (!requireProducts || Products.Count > 0) &&
                (Role != "director" || (Uri.TryCreate(ControlUrl, UriKind.Absolute, out var controlUri) && controlUri.Scheme == Uri.UriSchemeHttps));
        }
    }

    /// <summary>
    /// ExitCode is the process exit code to report. ActivationCommitted tells the catcher whether
    /// activation had already taken effect before the failure.
    /// </summary>
    internal sealed class AgentConfigurationException : InvalidOperationException
    {
        public AgentConfigurationException(int exitCode, string message, bool activationCommitted)
            : base(message)
        {
            ExitCode = exitCode;
            ActivationCommitted = activationCommitted;
        }

        public int ExitCode { get; }

        public bool ActivationCommitted { get; }
    }
}
