/*
 * Declares the JSON shapes exchanged with a free-slot service through System.Text.Json: a feed
 * wrapper holding a list of slots, the slot as read back, and the body for creating one. Every
 * property pins its wire name with JsonPropertyName, so renaming a C# property does not change the
 * JSON. Strings default to empty rather than null, and timestamps that may be unset are nullable.
 */
using System.Text.Json.Serialization;

namespace RalreDex.Agent;

/// <summary>
/// Items starts as an empty list, so a response without an "items" key deserializes to no slots
/// rather than null.
/// </summary>
internal sealed class StomFreeSlotFeed
{
    [JsonPropertyName("items")]
    public List<StomFreeSlot> Items { get; set; } = new();
}

/// <summary>
/// Optional parts of a slot's lifecycle are nullable, so null means that step has no value:
/// connector, reservation lead, publication, reservation, request, callback and confirmation.
/// StartAt, EndAt, CreatedAt and UpdatedAt are not nullable and stay at default(DateTimeOffset) if
/// the key is absent.
/// </summary>
internal sealed class StomFreeSlot
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("connectorId")]
    public Guid? ConnectorId { get; set; }

    [JsonPropertyName("startAt")]
    public DateTimeOffset StartAt { get; set; }

    [JsonPropertyName("endAt")]
    public DateTimeOffset EndAt { get; set; }

    [JsonPropertyName("reservationLeadId")]
    public long? ReservationLeadId { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; set; }

    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; set; }

    [JsonPropertyName("publishedAt")]
    public DateTimeOffset? PublishedAt { get; set; }

    [JsonPropertyName("siteName")]
    public string SiteName { get; set; } = string.Empty;

    [JsonPropertyName("doctorName")]
    public string DoctorName { get; set; } = string.Empty;

    [JsonPropertyName("specialty")]
    public string Specialty { get; set; } = string.Empty;

    [JsonPropertyName("serviceName")]
    public string ServiceName { get; set; } = string.Empty;

    [JsonPropertyName("branchName")]
    public string BranchName { get; set; } = string.Empty;

    [JsonPropertyName("note")]
    public string Note { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("reservedAt")]
    public DateTimeOffset? ReservedAt { get; set; }

    [JsonPropertyName("clientName")]
    public string ClientName { get; set; } = string.Empty;

    [JsonPropertyName("clientPhone")]
    public string ClientPhone { get; set; } = string.Empty;

    [JsonPropertyName("clientMessage")]
    public string ClientMessage { get; set; } = string.Empty;

    [JsonPropertyName("requestedAt")]
    public DateTimeOffset? RequestedAt { get; set; }

    [JsonPropertyName("callbackOperator")]
    public AgentOperator? CallbackOperator { get; set; }

    [JsonPropertyName("callbackClaimedAt")]
    public DateTimeOffset? CallbackClaimedAt { get; set; }

    [JsonPropertyName("callbackCompletedAt")]
    public DateTimeOffset? CallbackCompletedAt { get; set; }

    [JsonPropertyName("confirmedBy")]
    public AgentOperator? ConfirmedBy { get; set; }

    [JsonPropertyName("confirmedAt")]
    public DateTimeOffset? ConfirmedAt { get; set; }
}

/// <summary>
/// OperatorId, Pin and ConnectorId are left out of the JSON entirely when null, instead of being
/// sent as null. OperatorId and Pin have setters, unlike the init-only slot fields, so they can be
/// filled in after the request object is built.
/// </summary>
internal sealed class CreateStomFreeSlotRequest
{
    [JsonPropertyName("operatorId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? OperatorId { get; set; }

    [JsonPropertyName("pin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Pin { get; set; }

    [JsonPropertyName("connectorId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ConnectorId { get; init; }

    [JsonPropertyName("startAt")]
    public DateTimeOffset StartAt { get; init; }

    [JsonPropertyName("endAt")]
    public DateTimeOffset EndAt { get; init; }

    [JsonPropertyName("doctorName")]
    public string DoctorName { get; init; } = string.Empty;

    [JsonPropertyName("specialty")]
    public string Specialty { get; init; } = string.Empty;

    [JsonPropertyName("serviceName")]
    public string ServiceName { get; init; } = string.Empty;

    [JsonPropertyName("branchName")]
    public string BranchName { get; init; } = string.Empty;

    [JsonPropertyName("note")]
    public string Note { get; init; } = string.Empty;

    /// <summary>
    /// Publish is always written, and it is true unless the initializer sets it to false.
    /// </summary>
    [JsonPropertyName("publish")]
    public bool Publish { get; init; } = true;
}
