/*
 * Turns a Voci transcript's per-utterance sentiment labels into numbers and averages them per side
 * through SentimentScores. It uses the same time-span and speaker rules as VociTranscripts.
 */
using System.Linq;
using TranscriptionDataProcessor.Interfaces;
using TranscriptionDataProcessor.Models.Platforms.Voci;
using TranscriptionDataProcessor.Models.Transcript;
using TranscriptionDataProcessor.Utilities;

namespace TranscriptionDataProcessor.Parsers
{
    /// <summary>
    /// The sentiment Voci gives each utterance (Positive 1, Neutral 0, Negative -1), averaged per side.
    /// </summary>
    public class VociSentiments : ISentimentParser<VociTranscriptResult>
    {
        public InteractionSentiment Parse(VociTranscriptResult transcript, RecordingMetadata metadata)
        {
            return SentimentScores.Average(VociTranscripts.InSpan(transcript, metadata)
                .Where(u => Score(u.Sentiment).HasValue)
                .Select(u => (VociTranscripts.SpeakerOf(u, metadata)?.SpokenBy, Score(u.Sentiment).Value)));
        }

        private static double? Score(string sentiment)
        {
            // Labels match case-insensitively, so "Positive" and "POSITIVE" both score 1. A null
            // label gives null.
            switch (sentiment?.ToLowerInvariant())
            {
                case "positive": return 1;
                case "neutral": return 0;
                case "negative": return -1;
                default: return null;
            }
        }
    }
}
