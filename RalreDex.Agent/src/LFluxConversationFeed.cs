/*
 * Holds one page of a conversation list as read from JSON: an unread count, optional paging
 * fields, the operator and the conversations.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalreDex.Agent.Abstractions;

namespace RalreDex.Agent
{
    internal sealed class LFluxConversationFeed
    {
        [JsonPropertyName("unreadCount")]
        public int UnreadCount { get; set; }

        /// <summary>
        /// These three paging fields are nullable, so when a field is absent from the JSON it stays
        /// null instead of reading as zero or false.
        /// </summary>
        [JsonPropertyName("totalCount")]
        public int? TotalCount { get; set; }

        [JsonPropertyName("hasMore")]
        public bool? HasMore { get; set; }

        [JsonPropertyName("nextOffset")]
        public int? NextOffset { get; set; }

        /// <summary>
        /// Starts as a new empty object, so it is non-null when the JSON leaves the field out.
        /// </summary>
        [JsonPropertyName("operator")]
        public LFluxOperator Operator { get; set; } = new LFluxOperator();

        [JsonPropertyName("items")]
        public System.Collections.Generic.List<LFluxConversation> Items { get; set; }
            = new System.Collections.Generic.List<LFluxConversation>();
    }
}
