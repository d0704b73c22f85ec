using System.Collections.Generic;

namespace TranscriptionDataProcessor.Models.Platforms.Genesys
{
    /// <summary>
    /// A conversation's transcripts as Genesys speech and text analytics hands them out.
    /// </summary>
    public class GenesysTranscriptResult
    {
        public string ConversationId { get; set; }
        public string CommunicationId { get; set; }
        public List<GenesysTranscript> Transcripts { get; set; }
    }

    public class GenesysTranscript
    {
        public string TranscriptId { get; set; }
        public List<GenesysPhrase> Phrases { get; set; } = new List<GenesysPhrase>();
        public GenesysAnalytics Analytics { get; set; }
    }

    public class GenesysPhrase
    {
        public string Text { get; set; }
        public long StartTimeMs { get; set; }
        public GenesysDuration Duration { get; set; }
        /// <summary>"internal" (agent) or "external" (customer).</summary>
        public string ParticipantPurpose { get; set; }
    }

    public class GenesysDuration
    {
        public long Milliseconds { get; set; }
    }

    public class GenesysAnalytics
    {
        public List<GenesysSentiment> Sentiment { get; set; } = new List<GenesysSentiment>();
    }

    /// <summary>
    /// The sentiment, from -1 to 1, of the phrase at PhraseIndex.
    /// </summary>
    public class GenesysSentiment
    {
        public string Participant { get; set; }
        public int PhraseIndex { get; set; }
        public double Sentiment { get; set; }
    }
}
