using System;
using Newtonsoft.Json;

namespace TranscriptionDataProcessor.Utilities
{
    public static class VoiceAnalyticsUtilities
    {
        /// <summary>
        /// Seconds an agent command waits for its transcripts before it is answered with a timeout error.
        /// </summary>
        public const int WebJobCommandTimeout = 600;

        /// <summary>
        /// The start of the time window that recordings are asked from: the given time, else one day back.
        /// </summary>
        public static DateTime GetLookBackStart(DateTime? since)
        {
            return since ?? DateTime.UtcNow.AddDays(-1);
        }

        public static string Serialize(object data)
        {
            return JsonConvert.SerializeObject(data);
        }
    }
}
