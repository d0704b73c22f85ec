using System.Collections.Generic;
using TranscriptionDataProcessor.Models.Transcript;
using TranscriptionDataProcessor.Utilities;

namespace TranscriptionDataProcessor.Interfaces
{
    /// <summary>
    /// Turns a platform's transcript into the utterances inside the recording's time span.
    /// </summary>
    public interface ITranscriptParser<T>
    {
        List<Utterance> Parse(T transcript, RecordingMetadata metadata);
    }

    /// <summary>
    /// Turns a platform's own sentiment data, inside the recording's time span, into the interaction's sentiment.
    /// </summary>
    public interface ISentimentParser<T>
    {
        InteractionSentiment Parse(T transcript, RecordingMetadata metadata);
    }
}
