/*
 * Computes an interaction's sentiment from a Genesys transcript. Each sentiment entry is joined to
 * its phrase by phrase index, and the resulting side-and-score pairs are handed to
 * SentimentScores.Average.
 */
using System.Collections.Generic;
using System.Linq;
using TranscriptionDataProcessor.Interfaces;
using TranscriptionDataProcessor.Models.Platforms.Genesys;
using TranscriptionDataProcessor.Models.Transcript;
using TranscriptionDataProcessor.Utilities;

namespace TranscriptionDataProcessor.Parsers
{
    /// <summary>
    /// The sentiment analytics of the phrases inside the recording's time span, averaged per side.
    /// </summary>
    public class GenesysSentiments : ISentimentParser<GenesysTranscript>
    {
        public InteractionSentiment Parse(GenesysTranscript transcript, RecordingMetadata metadata)
        {
            // The in-span phrase indexes go into a set, so checking each entry is one hash lookup.
            // An entry whose PhraseIndex lies outside the span is dropped.
            var inSpan = new HashSet<int>(GenesysTranscripts.InSpan(transcript, metadata).Select(p => p.index));
            // A null transcript or null analytics gives an empty list, so every average comes back
            // null.
            return SentimentScores.Average((transcript?.Analytics?.Sentiment ?? new List<GenesysSentiment>())
                .Where(s => inSpan.Contains(s.PhraseIndex))
                .Select(s => ((Models.Enums.SpokenBy?)GenesysTranscripts.SideOf(s.Participant), s.Sentiment)));
        }
    }
}
