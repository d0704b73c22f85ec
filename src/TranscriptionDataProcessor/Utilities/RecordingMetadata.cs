using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TranscriptionDataProcessor.Models.Transcript;

namespace TranscriptionDataProcessor.Utilities
{
    /// <summary>
    /// A recording to analyse (or one selection of a mixed-audio recording) and the state of its processing.
    /// </summary>
    public class RecordingMetadata
    {
        /// <summary>
        /// Blob-metadata key of an uploaded media blob: the JSON of one RecordingMetadata.
        /// </summary>
        public const string RecordingMetadataKey = "recordingMetadata";

        /// <summary>
        /// Blob-metadata key of an uploaded mixed-audio blob: JSON {"selectedRecordings": [RecordingMetadata, ...]},
        /// each selection with its own RecordingTimeSpan.
        /// </summary>
        public const string MixedAudioKey = "mixedAudio";

        public string RecordingId { get; set; }
        public string ConversationId { get; set; }
        public string CustomerId { get; set; }
        public DateTime StartTime { get; set; }
        public List<Speaker> Speakers { get; set; } = new List<Speaker>();
        public ConversationTimeSpan RecordingTimeSpan { get; set; } = new ConversationTimeSpan();
        public InteractionMetadata ConversationMetadata { get; set; }
        public int AudioChannels { get; set; }
        public string DownloadURL { get; set; }
        public string CommandId { get; set; }
        public bool Completed { get; set; }
        public bool HasInteractions { get; set; }
        public List<Guid> Profiles { get; set; } = new List<Guid>();

        /// <summary>
        /// The queue message that has these recordings looked up for an agent command.
        /// </summary>
        public static string ProcessRecordings(List<RecordingMetadata> recordings, string commandId)
        {
            return new JObject
            {
                { "command", "processRecordings" },
                { "commandId", commandId },
                { "recordings", JsonConvert.SerializeObject(recordings) }
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// The queue message that has interactions generated from the stored transcript of these recordings.
        /// </summary>
        public static string ProcessTranscriptMessage(List<RecordingMetadata> recordings)
        {
            return new JObject
            {
                { "command", "processTranscript" },
                { "recordingMetadata", JsonConvert.SerializeObject(recordings) }
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// The recordings that an uploaded media blob's metadata describes; empty when it describes none.
        /// </summary>
        public static List<RecordingMetadata> GetRecordingMetadataList(IDictionary<string, string> blobMetadata)
        {
            var metadata = new Dictionary<string, string>(blobMetadata ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            if (metadata.TryGetValue(MixedAudioKey, out string mixedAudio))
                return JObject.Parse(mixedAudio)["selectedRecordings"]?.ToObject<List<RecordingMetadata>>() ?? new List<RecordingMetadata>();
            if (metadata.TryGetValue(RecordingMetadataKey, out string recording))
                return new List<RecordingMetadata> { JsonConvert.DeserializeObject<RecordingMetadata>(recording) };
            return new List<RecordingMetadata>();
        }
    }
}
