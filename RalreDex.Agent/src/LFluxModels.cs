using System.Text.Json.Serialization;

namespace RalreDex.Agent;

/// <summary>
/// One LFlux chat as listed by the platform. Times left at default mean the server did not send
/// them; local storage then keeps the stored values.
/// </summary>
internal sealed class LFluxConversation
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("connectorId")] public Guid ConnectorId { get; set; }
    [JsonPropertyName("siteName")] public string? SiteName { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("contact")] public string? Contact { get; set; }
    [JsonPropertyName("sourceUrl")] public string? SourceUrl { get; set; }
    [JsonPropertyName("sourceTitle")] public string? SourceTitle { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
    [JsonPropertyName("assignedOperator")] public AgentOperator? AssignedOperator { get; set; }
    [JsonPropertyName("assignedToCurrentDevice")] public bool AssignedToCurrentDevice { get; set; }
    [JsonPropertyName("canReply")] public bool CanReply { get; set; }
    [JsonPropertyName("createdAt")] public DateTimeOffset CreatedAt { get; set; }
    [JsonPropertyName("updatedAt")] public DateTimeOffset UpdatedAt { get; set; }
    [JsonPropertyName("lastMessageAt")] public DateTimeOffset LastMessageAt { get; set; }
    [JsonPropertyName("lastMessage")] public string? LastMessage { get; set; }
    [JsonPropertyName("lastSender")] public string? LastSender { get; set; }
    [JsonPropertyName("messageCount")] public int MessageCount { get; set; }
    [JsonPropertyName("unreadCount")] public int UnreadCount { get; set; }
}

internal sealed class LFluxMessage
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("sender")] public string Sender { get; set; } = string.Empty;
    [JsonPropertyName("text")] public string Text { get; set; } = string.Empty;
    [JsonPropertyName("createdAt")] public DateTimeOffset CreatedAt { get; set; }
    [JsonPropertyName("operatorName")] public string? OperatorName { get; set; }
}

/// <summary>
/// The operator this device answers chats as, with a status such as "online" or "offline".
/// </summary>
internal sealed class LFluxOperator
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
}
