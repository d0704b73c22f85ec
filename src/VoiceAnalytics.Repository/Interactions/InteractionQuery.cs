namespace VoiceAnalytics.Repository.Interactions
{
    /// <summary>
    /// Interactions of a conversation, or of a profile; a null field does not filter.
    /// </summary>
    public class InteractionQuery
    {
        public string ConversationId { get; set; }
        public string ProfileId { get; set; }
    }
}
