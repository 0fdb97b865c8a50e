/*
 * Declares the JSON shape of a client configuration payload and of director analytics, with
 * attributes fixing each wire key. Top-level sections nest product availability flags, an operator
 * policy, and device and branding data, while analytics nest per-flux counters and a per-operator
 * list. Properties start from their initializer values, so keys absent from a payload keep those
 * defaults.
 */
using System.Text.Json.Serialization;
namespace RalreDex.Agent;
internal sealed class ClientConfiguration
{
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; }
    /// <summary>
    /// Products and OperatorPolicy stay null when their keys are absent, whereas Device and
    /// Branding start as new instances, so only the first two need null checks.
    /// </summary>
    [JsonPropertyName("products")] public ClientProducts? Products { get; set; }
    [JsonPropertyName("operatorPolicy")] public ClientOperatorPolicy? OperatorPolicy { get; set; }
    [JsonPropertyName("device")] public ClientDevice Device { get; set; } = new();
    [JsonPropertyName("branding")] public ClientBranding Branding { get; set; } = new();
}
internal sealed class ClientOperatorPolicy
{
    [JsonPropertyName("mode")] public string Mode { get; set; } = "shared";
    [JsonPropertyName("actionsEnabled")] public bool ActionsEnabled { get; set; }
    /// <summary>
    /// Unlike the string BoundOperatorId in AppConfig, this is a nullable Guid, so a malformed id
    /// in the payload fails deserialization rather than passing through as text.
    /// </summary>
    [JsonPropertyName("boundOperatorId")] public Guid? BoundOperatorId { get; set; }
    [JsonPropertyName("allowedOperatorIds")] public List<Guid> AllowedOperatorIds { get; set; } = [];
    /// <summary>
    /// Both requirement flags default to false, so a policy lacking them leaves explicit selection
    /// and the PIN off.
    /// </summary>
    [JsonPropertyName("requireExplicitSelection")] public bool RequireExplicitSelection { get; set; }
    [JsonPropertyName("requirePin")] public bool RequirePin { get; set; }
}
internal sealed class DirectorAnalytics
{
    [JsonPropertyName("periodDays")] public int PeriodDays { get; set; }
    [JsonPropertyName("generatedAt")] public DateTimeOffset GeneratedAt { get; set; }
    [JsonPropertyName("rflux")] public DirectorRFluxAnalytics RFlux { get; set; } = new();
    [JsonPropertyName("lflux")] public DirectorLFluxAnalytics LFlux { get; set; } = new();
    [JsonPropertyName("operators")] public List<DirectorOperatorAnalytics> Operators { get; set; } = [];
}
internal sealed class DirectorRFluxAnalytics
{
    [JsonPropertyName("total")] public int Total { get; set; }
    [JsonPropertyName("newCount")] public int NewCount { get; set; }
    [JsonPropertyName("accepted")] public int Accepted { get; set; }
    [JsonPropertyName("contacted")] public int Contacted { get; set; }
    [JsonPropertyName("booked")] public int Booked { get; set; }
    [JsonPropertyName("completed")] public int Completed { get; set; }
    [JsonPropertyName("lost")] public int Lost { get; set; }
    /// <summary>
    /// The average is nullable, so a period can report null instead of a zero that would look like
    /// a measurement.
    /// </summary>
    [JsonPropertyName("averageAcceptanceSeconds")] public double? AverageAcceptanceSeconds { get; set; }
}
internal sealed class DirectorLFluxAnalytics
{
    [JsonPropertyName("total")] public int Total { get; set; }
    [JsonPropertyName("open")] public int Open { get; set; }
    [JsonPropertyName("closed")] public int Closed { get; set; }
    [JsonPropertyName("averageFirstResponseSeconds")] public double? AverageFirstResponseSeconds { get; set; }
}
internal sealed class ClientProducts
{
    [JsonPropertyName("rflux")] public ClientProductAvailability RFlux { get; set; } = new();
    [JsonPropertyName("lflux")] public ClientProductAvailability LFlux { get; set; } = new();
    [JsonPropertyName("director")] public ClientProductAvailability Director { get; set; } = new();
}
internal sealed class ClientProductAvailability
{
    /// <summary>
    /// A missing enabled key reads as false, so a product stays off unless the payload enables it.
    /// </summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
}
