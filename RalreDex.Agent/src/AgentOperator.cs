/*
 * Maps an operator feed's camelCase JSON keys onto properties and pairs an operator id with a PIN
 * in a record.
 */
using System.Text.Json.Serialization;
namespace RalreDex.Agent;
internal sealed class AgentOperatorFeed
{
    [JsonPropertyName("activeOperator")] public AgentOperator? ActiveOperator { get; set; }
    /// <summary>
    /// Both lists default to empty when their key is absent.
    /// </summary>
    [JsonPropertyName("activeOperators")] public List<AgentOperator> ActiveOperators { get; set; } = new();
    [JsonPropertyName("sessionStartedAt")] public DateTimeOffset? SessionStartedAt { get; set; }
    [JsonPropertyName("items")] public List<AgentOperator> Items { get; set; } = new();
}
internal sealed record AgentOperatorCredentials(Guid OperatorId, string Pin);
