/*
 * Converts Voci utterances into the common Utterance model. Only utterances that start within the
 * recording's span are kept, and each speaker is named from the recording metadata by channel.
 * InSpan and SpeakerOf are shared with VociSentiments.
 */
using System.Collections.Generic;
using System.Linq;
using TranscriptionDataProcessor.Interfaces;
using TranscriptionDataProcessor.Models.Platforms.Voci;
using TranscriptionDataProcessor.Models.Transcript;
using TranscriptionDataProcessor.Utilities;

namespace TranscriptionDataProcessor.Parsers
{
    /// <summary>
    /// Voci utterances inside the recording's time span; channel n is spoken by the recording's n-th speaker.
    /// </summary>
    public class VociTranscripts : ITranscriptParser<VociTranscriptResult>
    {
        public List<Utterance> Parse(VociTranscriptResult transcript, RecordingMetadata metadata)
        {
            return InSpan(transcript, metadata).Select(u => new Utterance
            {
                Start = u.Start,
                End = u.End,
                Speaker = SpeakerOf(u, metadata)?.Name,
                SpokenBy = SpeakerOf(u, metadata)?.SpokenBy,
                Text = u.Text
            }).ToList();
        }

        internal static IEnumerable<VociUtterance> InSpan(VociTranscriptResult transcript, RecordingMetadata metadata)
        {
            // Only the start time is tested, so an utterance that starts inside the span but runs
            // past its end is kept.
            return (transcript?.Utterances ?? new List<VociUtterance>()).Where(u => RecordingSpan.Contains(metadata.RecordingTimeSpan, u.Start));
        }

        internal static Speaker SpeakerOf(VociUtterance utterance, RecordingMetadata metadata)
        {
            // An utterance without channel metadata counts as channel 0, the first speaker.
            int channel = utterance.Metadata?.Channel ?? 0;
            // No speakers, or a channel at or beyond the speaker count, gives null, which leaves
            // Speaker and SpokenBy null. For example, channel 2 with two speakers gives null.
            return metadata.Speakers != null && channel < metadata.Speakers.Count ? metadata.Speakers[channel] : null;
        }
    }
}
