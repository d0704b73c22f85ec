/*
 * Checks, without the host, the rules that turn Voci and Genesys transcripts into utterances,
 * sentiments and interactions. Each transcript is filtered by the recording's time span, and
 * speakers are taken from the recording's agent and consumer. InteractionProcessor.Generate joins
 * a parser, a sentiment parser, a key phrase extractor and rule sets into one interaction. The
 * last test reads mixed-audio selections from blob metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TranscriptionDataProcessor.Interfaces;
using TranscriptionDataProcessor.Models.Enums;
using TranscriptionDataProcessor.Models.Platforms.Genesys;
using TranscriptionDataProcessor.Models.Platforms.Voci;
using TranscriptionDataProcessor.Models.Transcript;
using TranscriptionDataProcessor.Parsers;
using TranscriptionDataProcessor.Processors;
using TranscriptionDataProcessor.Utilities;
using Xunit;

namespace WebJob.Tests
{
    /// <summary>
    /// The rules that turn a transcript into an interaction.
    /// </summary>
    public class TranscriptRulesTests
    {
        /// <summary>
        /// A fixed recording id and customer, with Ann as agent and Bob as consumer; the span is
        /// given in seconds.
        /// </summary>
        private static RecordingMetadata Recording(int fromSeconds, int toSeconds) => new RecordingMetadata
        {
            RecordingId = "r1",
            CustomerId = "32769",
            Speakers = new List<Speaker>
            {
                new Speaker { Name = "Ann", SpokenBy = SpokenBy.Agent },
                new Speaker { Name = "Bob", SpokenBy = SpokenBy.Consumer }
            },
            RecordingTimeSpan = new ConversationTimeSpan { Start = TimeSpan.FromSeconds(fromSeconds), End = TimeSpan.FromSeconds(toSeconds) }
        };

        /// <summary>
        /// Each utterance lasts one second from its start, and its words are split on spaces.
        /// </summary>
        private static VociUtterance Said(double start, int channel, string sentiment, string text) => new VociUtterance
        {
            Start = start,
            End = start + 1,
            Metadata = new VociUtteranceMetadata { Channel = channel },
            Sentiment = sentiment,
            Events = text.Split(' ').Select(w => new VociEvent { Word = w }).ToList()
        };

        /// <summary>
        /// Utterances start at 1, 3 and 12 seconds, so a 0–10 span drops the positive consumer
        /// utterance at 12.
        /// </summary>
        private static readonly VociTranscriptResult Voci = new VociTranscriptResult
        {
            Requestid = "q1",
            Utterances = new List<VociUtterance>
            {
                Said(1, 0, "Positive", "thank you for calling"),
                Said(3, 1, "Negative", "my bill is wrong"),
                Said(12, 1, "Positive", "great thanks")
            }
        };

        /// <summary>
        /// Stands in for key phrase extraction. It records the text it receives and always returns
        /// "bill".
        /// </summary>
        private class Phrases : ITopicExtractionProcessor
        {
            public string Text;
            public Task<List<string>> GetKeyPrases(string text)
            {
                Text = text;
                return Task.FromResult(new List<string> { "bill" });
            }
        }

        [Fact]
        public void Voci_KeepsTheUtterancesInTheSpanAndTakesTheSpeakerFromTheChannel()
        {
            // Channel 0 maps to the agent Ann and channel 1 to the consumer Bob. The 12-second
            // utterance falls outside 0–10.
            var utterances = new VociTranscripts().Parse(Voci, Recording(0, 10));
            Assert.Equal(new[] { "Ann", "Bob" }, utterances.Select(u => u.Speaker));
            Assert.Equal("my bill is wrong", utterances[1].Text);
            // A 0–0 span filters nothing and keeps all three utterances.
            Assert.Equal(3, new VociTranscripts().Parse(Voci, Recording(0, 0)).Count);

            var sentiment = new VociSentiments().Parse(Voci, Recording(0, 10));
            // With the utterance at 12 excluded, the agent's only sentiment is Positive (1) and
            // the consumer's is Negative (-1), and Overall comes out 0.
            Assert.Equal(1, sentiment.Agent);
            Assert.Equal(-1, sentiment.Consumer);
            Assert.Equal(0, sentiment.Overall);
        }

        [Fact]
        public void Genesys_TimesPhrasesFromTheFirstAndTakesTheSideFromTheParticipantPurpose()
        {
            var transcript = new GenesysTranscript
            {
                Phrases = new List<GenesysPhrase>
                {
                    new GenesysPhrase { Text = "hello", StartTimeMs = 5000, ParticipantPurpose = "internal", Duration = new GenesysDuration { Milliseconds = 500 } },
                    new GenesysPhrase { Text = "hi there", StartTimeMs = 7000, ParticipantPurpose = "external" },
                    new GenesysPhrase { Text = "bye", StartTimeMs = 20000, ParticipantPurpose = "external" }
                },
                Analytics = new GenesysAnalytics
                {
                    Sentiment = new List<GenesysSentiment>
                    {
                        new GenesysSentiment { Participant = "external", PhraseIndex = 1, Sentiment = 0.5 },
                        new GenesysSentiment { Participant = "external", PhraseIndex = 2, Sentiment = -1 }
                    }
                }
            };

            var utterances = new GenesysTranscripts().Parse(transcript, Recording(0, 10));
            Assert.Equal(new[] { "Ann", "Bob" }, utterances.Select(u => u.Speaker));
            // Times are measured from the first phrase: 5000 ms gives 0 and 7000 ms gives 2
            // seconds. The phrase at 20000 ms gives 15 seconds, which is outside the span, so it
            // is dropped.
            Assert.Equal(new[] { 0.0, 2.0 }, utterances.Select(u => u.Start));
            // The end is the start plus the phrase duration: 0 + 500 ms = 0.5.
            Assert.Equal(0.5, utterances[0].End);
            var sentiment = new GenesysSentiments().Parse(transcript, Recording(0, 10));
            // Only the sentiment for phrase index 1 counts, because index 2 belongs to the dropped
            // phrase. No internal sentiment exists, so Agent is null.
            Assert.Equal(0.5, sentiment.Consumer);
            Assert.Null(sentiment.Agent);
        }

        [Fact]
        public async Task Generate_AppliesOnlyTheRuleSetsWhoseRulesAreAllMet()
        {
            // "BILL" matches the consumer's "my bill is wrong" despite its case. "thank you" has
            // no side set and matches the agent's line.
            var met = new RuleSet { RuleSetId = Guid.NewGuid(), Rules = new List<Rule> { new Rule { Phrase = "BILL", SpokenBy = SpokenBy.Consumer }, new Rule { Phrase = "thank you" } } };
            // Only the agent says "thank you for calling", so a rule asking for "bill" from the
            // agent fails.
            var wrongSide = new RuleSet { RuleSetId = Guid.NewGuid(), Rules = new List<Rule> { new Rule { Phrase = "bill", SpokenBy = SpokenBy.Agent } } };
            var phrases = new Phrases();
            var recording = Recording(0, 10);
            recording.Profiles.Add(Guid.NewGuid());

            var interaction = await new InteractionProcessor().Generate(recording, Voci, new VociTranscripts(), new VociSentiments(), phrases,
                new[] { met, wrongSide, new RuleSet { RuleSetId = Guid.NewGuid() } });

            Assert.Equal(met.RuleSetId, Assert.Single(interaction.RuleSets).RuleSetId);
            // Key phrase extraction receives the kept utterances joined with spaces, so the
            // 12-second "great thanks" is absent.
            Assert.Equal("thank you for calling my bill is wrong", phrases.Text);
            Assert.Equal(new[] { "bill" }, interaction.KeyPhrases);
            Assert.Equal(recording.Profiles, interaction.Profiles);
            Assert.Equal("r1", interaction.RecordingId);
        }

        [Fact]
        public void RecordingMetadataList_ReadsEachSelectionOfMixedAudioAndNothingWithoutMetadata()
        {
            var selections = new[] { Recording(0, 10), Recording(10, 20) };
            // The metadata value has the same {"selectedRecordings": [...]} shape that the upload
            // test writes to a blob.
            var metadata = new Dictionary<string, string>
            {
                { "MixedAudio", "{\"selectedRecordings\":" + Newtonsoft.Json.JsonConvert.SerializeObject(selections) + "}" }
            };

            var list = RecordingMetadata.GetRecordingMetadataList(metadata);

            Assert.Equal(new[] { 10.0, 20.0 }, list.Select(r => r.RecordingTimeSpan.End.TotalSeconds));
            // Metadata without the mixed audio key yields an empty list, not null.
            Assert.Empty(RecordingMetadata.GetRecordingMetadataList(new Dictionary<string, string> { { "recordingId", "x" } }));
        }
    }
}
