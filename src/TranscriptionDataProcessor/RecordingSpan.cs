using System;
using TranscriptionDataProcessor.Models.Transcript;

namespace TranscriptionDataProcessor
{
    public static class RecordingSpan
    {
        /// <summary>
        /// Whether a moment, in seconds from the start of the recording, lies in the span; every moment does
        /// when no span is set.
        /// </summary>
        public static bool Contains(ConversationTimeSpan span, double seconds)
        {
            if (span == null || (span.Start == TimeSpan.Zero && span.End == TimeSpan.Zero))
                return true;
            return seconds >= span.Start.TotalSeconds && seconds < span.End.TotalSeconds;
        }
    }
}
