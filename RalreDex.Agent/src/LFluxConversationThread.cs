/*
 * Holds one conversation as read from JSON, with its messages and the id of the last message read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalreDex.Agent.Abstractions;

namespace RalreDex.Agent
{
    internal sealed class LFluxConversationThread
    {
        [JsonPropertyName("conversation")]
        public LFluxConversation Conversation { get; set; } = new LFluxConversation();

        [JsonPropertyName("messages")]
        public System.Collections.Generic.List<LFluxMessage> Messages { get; set; }
            = new System.Collections.Generic.List<LFluxMessage>();

        /// <summary>
        /// Not nullable, so this reads as 0 when the JSON lacks the field.
        /// </summary>
        [JsonPropertyName("lastReadMessageId")]
        public long LastReadMessageId { get; set; }
    }
}
