/*
 * Data shapes for the free-slot JSON exchange: an action request that carries an operator id and
 * PIN, and a statistics summary with a per-operator breakdown. Each property is pinned to a
 * camelCase key by JsonPropertyName, so System.Text.Json reads and writes exactly these keys
 * whatever naming policy the serializer options set.
 */
using System.Text.Json.Serialization;

namespace RalreDex.Agent;

/// <summary>
/// Init-only setters mean the values are fixed once the object is constructed. Pin defaults to an
/// empty string rather than null.
/// </summary>
internal sealed class StomFreeSlotActionRequest
{
    [JsonPropertyName("operatorId")]
    public Guid OperatorId { get; init; }
    [JsonPropertyName("pin")]
    public string Pin { get; init; } = string.Empty;
}
/// <summary>
/// Settable properties let JsonSerializer fill this from a payload. Operators starts as an empty
/// list, so a payload without an "operators" key leaves an empty list, not null.
/// </summary>
internal sealed class StomFreeSlotStatistics
{
    [JsonPropertyName("periodDays")]
    public int PeriodDays { get; set; }
    [JsonPropertyName("generatedAt")]
    public DateTimeOffset GeneratedAt { get; set; }
    [JsonPropertyName("published")]
    public int Published { get; set; }
    [JsonPropertyName("reservations")]
    public int Reservations { get; set; }
    [JsonPropertyName("awaitingCallback")]
    public int AwaitingCallback { get; set; }
    [JsonPropertyName("callbackInProgress")]
    public int CallbackInProgress { get; set; }
    [JsonPropertyName("confirmed")]
    public int Confirmed { get; set; }
    [JsonPropertyName("refused")]
    public int Refused { get; set; }
    [JsonPropertyName("reopened")]
    public int Reopened { get; set; }
    [JsonPropertyName("cancelled")]
    public int Cancelled { get; set; }
    [JsonPropertyName("conversionPercent")]
    public double ConversionPercent { get; set; }
    /// <summary>
    /// The averages are nullable, so a payload that omits them leaves null instead of zero.
    /// </summary>
    [JsonPropertyName("averageResponseSeconds")]
    public double? AverageResponseSeconds { get; set; }
    [JsonPropertyName("averageConfirmationSeconds")]
    public double? AverageConfirmationSeconds { get; set; }
    [JsonPropertyName("operators")]
    public List<StomFreeSlotOperatorStatistics> Operators { get; set; } = new();
}
/// <summary>
/// One row in StomFreeSlotStatistics.Operators, identified by OperatorId.
/// </summary>
internal sealed class StomFreeSlotOperatorStatistics
{
    [JsonPropertyName("operatorId")]
    public Guid OperatorId { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
    [JsonPropertyName("reservations")]
    public int Reservations { get; set; }
    [JsonPropertyName("claimed")]
    public int Claimed { get; set; }
    [JsonPropertyName("callbacks")]
    public int Callbacks { get; set; }
    [JsonPropertyName("confirmed")]
    public int Confirmed { get; set; }
    [JsonPropertyName("refused")]
    public int Refused { get; set; }
    [JsonPropertyName("averageResponseSeconds")]
    public double? AverageResponseSeconds { get; set; }
    [JsonPropertyName("averageConfirmationSeconds")]
    public double? AverageConfirmationSeconds { get; set; }
}
