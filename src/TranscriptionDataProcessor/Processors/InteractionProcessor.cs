/*
 * Assembles the Interaction record for one recording. It parses the platform transcript into
 * utterances and copies the recording metadata. It then adds sentiment, the key phrases of the
 * joined text, and the rule sets whose phrases all occur. The method is generic over the
 * transcript type, so the Genesys and Voci parsers share one pipeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TranscriptionDataProcessor.Interfaces;
using TranscriptionDataProcessor.Models.Feedback;
using TranscriptionDataProcessor.Models.Transcript;
using TranscriptionDataProcessor.Utilities;

namespace TranscriptionDataProcessor.Processors
{
    /// <summary>
    /// Builds the interaction of one recording from its metadata and a platform's transcript.
    /// </summary>
    public class InteractionProcessor
    {
        public async Task<Interaction> Generate<T>(RecordingMetadata metadata, T transcript, ITranscriptParser<T> transcriptParser,
            ISentimentParser<T> sentimentParser, ITopicExtractionProcessor topicExtractor, IEnumerable<RuleSet> ruleSets)
        {
            // The transcript is parsed once, and the same list feeds both the key-phrase text and
            // the rule matching.
            var utterances = transcriptParser.Parse(transcript, metadata);
            // A null Text is joined as an empty string.
            string text = string.Join(" ", utterances.Select(u => u.Text));

            // InteractionId is new on every call, so generating twice for one recording gives two
            // distinct ids. The topic extractor is not called when the joined text is empty or
            // only whitespace, and KeyPhrases is then an empty list.
            return new Interaction
            {
                InteractionId = Guid.NewGuid(),
                RecordingId = metadata.RecordingId,
                ConversationId = metadata.ConversationId,
                CustomerId = metadata.CustomerId,
                StartTime = metadata.StartTime,
                RecordingTimeSpan = metadata.RecordingTimeSpan,
                Speakers = metadata.Speakers,
                Profiles = metadata.Profiles,
                ConversationMetadata = metadata.ConversationMetadata,
                Utterances = utterances,
                Sentiment = sentimentParser.Parse(transcript, metadata),
                KeyPhrases = text.Trim().Length > 0 ? await topicExtractor.GetKeyPrases(text).ConfigureAwait(false) : new List<string>(),
                RuleSets = (ruleSets ?? Enumerable.Empty<RuleSet>()).Select(r => Apply(r, utterances)).Where(f => f != null).ToList()
            };
        }

        /// <summary>
        /// The feedback of a rule set that the utterances meet (each of its rules' phrases said, by the
        /// rule's side when it names one), else null.
        /// </summary>
        private static RuleSetFeedback Apply(RuleSet ruleSet, List<Utterance> utterances)
        {
            // A rule set with no rules never matches, rather than matching trivially.
            if (ruleSet.Rules == null || !ruleSet.Rules.Any())
                return null;
            foreach (var rule in ruleSet.Rules)
            {
                // A phrase matches as a case-insensitive substring within a single utterance. For
                // example, "refund" matches "Refunded today". A rule with SpokenBy set needs the
                // match in an utterance from that side.
                if (!utterances.Any(u => (rule.SpokenBy == null || u.SpokenBy == rule.SpokenBy)
                        && u.Text != null && u.Text.IndexOf(rule.Phrase, StringComparison.OrdinalIgnoreCase) >= 0))
                    return null;
            }
            return new RuleSetFeedback
            {
                RuleSetId = ruleSet.RuleSetId,
                Name = ruleSet.Name,
                MatchedPhrases = ruleSet.Rules.Select(r => r.Phrase).ToList()
            };
        }
    }
}
