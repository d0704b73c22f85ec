using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using TranscriptionDataProcessor.Models.Enums;
using TranscriptionDataProcessor.Models.Feedback;

namespace TranscriptionDataProcessor.Models.Transcript
{
    /// <summary>
    /// One analysed recording (or one selection of a mixed-audio recording), as stored in Cosmos DB.
    /// </summary>
    public class Interaction
    {
        [JsonProperty("id")]
        public Guid InteractionId { get; set; }
        public string RecordingId { get; set; }
        public string ConversationId { get; set; }
        public string CustomerId { get; set; }
        public DateTime StartTime { get; set; }
        public ConversationTimeSpan RecordingTimeSpan { get; set; } = new ConversationTimeSpan();
        public List<Speaker> Speakers { get; set; } = new List<Speaker>();
        public List<Guid> Profiles { get; set; } = new List<Guid>();
        public InteractionMetadata ConversationMetadata { get; set; }
        public List<Utterance> Utterances { get; set; } = new List<Utterance>();
        public InteractionSentiment Sentiment { get; set; }
        public List<string> KeyPhrases { get; set; } = new List<string>();
        public List<RuleSetFeedback> RuleSets { get; set; } = new List<RuleSetFeedback>();
    }

    /// <summary>
    /// What one speaker said, in seconds from the start of the recording.
    /// </summary>
    public class Utterance
    {
        public double Start { get; set; }
        public double End { get; set; }
        public string Speaker { get; set; }
        public SpokenBy? SpokenBy { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Sentiment scores from -1 (negative) to 1 (positive); null where that side said nothing scored.
    /// </summary>
    public class InteractionSentiment
    {
        public double? Overall { get; set; }
        public double? Agent { get; set; }
        public double? Consumer { get; set; }
    }

    public class Speaker
    {
        public string Name { get; set; }
        public SpokenBy SpokenBy { get; set; }
    }

    /// <summary>
    /// The part of a recording that a conversation takes, from the start of the recording.
    /// Start and End both zero means the whole recording.
    /// </summary>
    public class ConversationTimeSpan
    {
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
    }

    /// <summary>
    /// Free-form metadata of the conversation, carried from the recording to its interaction.
    /// </summary>
    public class InteractionMetadata : Dictionary<string, string>
    {
    }
}
