using System.Collections.Generic;
using System.Linq;
using TranscriptionDataProcessor.Interfaces;
using TranscriptionDataProcessor.Models.Enums;
using TranscriptionDataProcessor.Models.Platforms.Genesys;
using TranscriptionDataProcessor.Models.Transcript;
using TranscriptionDataProcessor.Utilities;

namespace TranscriptionDataProcessor.Parsers
{
    /// <summary>
    /// Genesys phrases inside the recording's time span, timed from the first phrase; an "internal"
    /// participant is the agent, any other the consumer.
    /// </summary>
    public class GenesysTranscripts : ITranscriptParser<GenesysTranscript>
    {
        public List<Utterance> Parse(GenesysTranscript transcript, RecordingMetadata metadata)
        {
            return InSpan(transcript, metadata).Select(p => new Utterance
            {
                Start = p.start,
                End = p.start + (p.phrase.Duration?.Milliseconds ?? 0) / 1000.0,
                SpokenBy = SideOf(p.phrase.ParticipantPurpose),
                Speaker = metadata.Speakers?.FirstOrDefault(s => s.SpokenBy == SideOf(p.phrase.ParticipantPurpose))?.Name,
                Text = p.phrase.Text
            }).ToList();
        }

        /// <summary>
        /// The phrases in the span, with their index in the transcript and their start in seconds.
        /// </summary>
        internal static IEnumerable<(GenesysPhrase phrase, int index, double start)> InSpan(GenesysTranscript transcript, RecordingMetadata metadata)
        {
            var phrases = transcript?.Phrases ?? new List<GenesysPhrase>();
            long first = phrases.Any() ? phrases.Min(p => p.StartTimeMs) : 0;
            return phrases.Select((p, i) => (p, i, (p.StartTimeMs - first) / 1000.0))
                .Where(p => RecordingSpan.Contains(metadata.RecordingTimeSpan, p.Item3));
        }

        internal static SpokenBy SideOf(string participantPurpose)
        {
            return participantPurpose == "internal" || participantPurpose == "agent" ? SpokenBy.Agent : SpokenBy.Consumer;
        }
    }
}
