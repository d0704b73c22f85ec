/*
 * Stores each voice analytics job as a JSON blob at webjob-commands/{jobId} in the voice-analytics
 * container. The blob holds the agent command id and the recordings as a nested JSON string. Save
 * stamps every recording with the job id before it writes. Get reads a job back along with its
 * ETag, and Update passes that ETag on, so a write that conflicts with another is reloaded and
 * retried. Find and FindAll read every job blob to locate jobs by command id or by recording id.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CydeTroWeb.Common;
using log4net;
using Microsoft.WindowsAzure.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TranscriptionDataProcessor.Utilities;

namespace WebJob
{
    public class VoiceAnalyticsJob
    {
        private static ILog logger = LogManager.GetLogger(typeof(VoiceAnalyticsJob));

        /// <summary>
        /// This is the agent command id stored inside the blob; the jobId that names the blob is
        /// separate.
        /// </summary>
        public string CommandId { get; set; }
        public IEnumerable<RecordingMetadata> Recordings { get; set; }

        /// <summary>
        /// Rewinds the stream before reading it. Disposing the reader also disposes the stream, so
        /// the caller cannot use it afterwards.
        /// </summary>
        private static string GetStringFromMemoryStream(MemoryStream ms)
        {
            ms.Position = 0;
            using (StreamReader sr = new StreamReader(ms))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// This changes the caller's recordings in place, since each CommandId is overwritten with
        /// jobId. Update passes the ETag it got from Get, and it treats an HTTP 412 from this call
        /// as a conflicting write.
        /// </summary>
        public static void Save(IBlobStorage blobStorage, string jobId, VoiceAnalyticsJob job, string eTag = null)
        {
            foreach (RecordingMetadata recording in job.Recordings)
            {
                //jobId is the GUID not commandId
                recording.CommandId = jobId;
            }
            JObject jsonResult = new JObject();
            jsonResult.Add(new JProperty("commandId", job.CommandId));
            // The recordings are serialized to a string and then embedded, so readers must cast
            // the field to string and deserialize it a second time.
            jsonResult.Add(new JProperty("recordings", JsonConvert.SerializeObject(job.Recordings)));
            byte[] buffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jsonResult));

            using (MemoryStream m = new MemoryStream(buffer))
            {
                //storage key of "webjob-commands/jobId"
                blobStorage.SaveBlob("voice-analytics", "webjob-commands/" + jobId, (int) m.Length, m, "application/json", ref eTag, default(BlobStorageETag));
            }
        }

        /// <summary>
        /// Marks each listed recording as Completed and HasInteractions, then writes the job back.
        /// It returns null when the job blob does not exist. Ids that are not in the job are logged
        /// and skipped.
        /// </summary>
        public static VoiceAnalyticsJob Update(IBlobStorage blobStorage, string jobId, IEnumerable<string> recordingIds) 
        {
            if (blobStorage.GetBlobExists("voice-analytics", "webjob-commands/" + jobId))
            {
                string eTag;
                VoiceAnalyticsJob job = Get(blobStorage, jobId, out eTag);
                foreach (string recordingId in recordingIds)
                {
                    RecordingMetadata metadata = job.Recordings.FirstOrDefault(c => c.RecordingId == recordingId);
                    if(metadata != null)
                    {
                        metadata.Completed = true;
                        metadata.HasInteractions = true;
                    }
                    else
                        logger.Debug("Cannot find recording: " + recordingId + " in Job " + jobId);
                }
                try
                {
                    Save(blobStorage, jobId, job, eTag);
                }
                catch (StorageException se)
                {
                    // A 412 means the blob changed after Get. The recursive call reloads the blob
                    // and applies the same ids again, while any other storage error is rethrown.
                    if (se.RequestInformation.HttpStatusCode == 412)
                    {
                        //Someone else modified the blob and it has a new etag so retry
                        return Update(blobStorage, jobId, recordingIds);
                    }
                    else throw;
                }

                return job;
            }
            logger.Error("Cannot find Voice Analytics job info for id: " + jobId);
            return null;
        }

        /// <summary>
        /// Reads every job blob to match on commandId, which may name the job itself or its agent
        /// command. The cost grows with the number of stored jobs.
        /// </summary>
        public static List<string> Find(IBlobStorage blobStorage, string commandId)
        {
            List<string> matches = new List<string>();
            IEnumerable<string> blobs = blobStorage.ListBlobs("voice-analytics", "webjob-commands/");
            foreach (string b in blobs)
            {
                using (MemoryStream m = new MemoryStream())
                {
                    blobStorage.GetBlob("voice-analytics", b, m);
                    m.Position = 0;
                    string blobContents = GetStringFromMemoryStream(m);
                    JObject job = JObject.Parse(blobContents);
                    // Matches either the stored commandId or the blob name. Example: for commandId
                    // "abc", both a job whose commandId field is "abc" and the blob
                    // webjob-commands/abc are returned. The results are blob paths, not job ids.
                    if ((string) job["commandId"] == commandId || b == "webjob-commands/" + commandId)
                    {
                        matches.Add(b);
                    }
                }
            }
            return matches;
        }
        /// <summary>
        /// Returns every job that contains the given recording. The returned jobs carry only
        /// CommandId and Recordings, with no job id.
        /// </summary>
        public static IEnumerable<VoiceAnalyticsJob> FindAll(IBlobStorage blobStorage, string recordingId)
        {
            List<VoiceAnalyticsJob> matches = new List<VoiceAnalyticsJob>();
            IEnumerable<string> blobs = blobStorage.ListBlobs("voice-analytics", "webjob-commands/");
            // An empty or null id returns an empty list without reading any blob.
            if (string.IsNullOrEmpty(recordingId))
                return matches;
            foreach (string b in blobs)
            {
                using (MemoryStream m = new MemoryStream())
                {
                    blobStorage.GetBlob("voice-analytics", b, m);
                    m.Position = 0;
                    string blobContents = GetStringFromMemoryStream(m);
                    JObject job = JObject.Parse(blobContents);
                    // Blobs with no recordings field are skipped instead of failing the
                    // deserialization.
                    if(job["recordings"]  == null)
                    {
                        continue;
                    }
                    ICollection<RecordingMetadata> recordings = JsonConvert.DeserializeObject<ICollection<RecordingMetadata>>((string)job["recordings"]);
                    RecordingMetadata metadata = recordings.FirstOrDefault(c => c.RecordingId == recordingId);
                    if (metadata != null)
                    {
                        matches.Add(new VoiceAnalyticsJob()
                        {
                            CommandId = (string)job["commandId"],
                            Recordings = recordings
                        });
                    }
                }
            }
            return matches;
        }

        /// <summary>
        /// Returns null and a null etag when the blob is missing. Otherwise the etag comes from the
        /// same read that produced the contents.
        /// </summary>
        public static VoiceAnalyticsJob Get(IBlobStorage blobStorage, string jobId, out string etag)
        {
            if (blobStorage.GetBlobExists("voice-analytics", "webjob-commands/" + jobId))
            {
                using (MemoryStream m = new MemoryStream())
                {
                    VoiceAnalyticsJob job = new VoiceAnalyticsJob();
                    //returns etag
                    etag = blobStorage.GetBlob("voice-analytics", "webjob-commands/" + jobId, m);
                    m.Position = 0;
                    string blobContents = GetStringFromMemoryStream(m);
                    JObject jobInfo = JObject.Parse(blobContents);
                    job.CommandId = (string)jobInfo["commandId"];
                    job.Recordings = JsonConvert.DeserializeObject<ICollection<RecordingMetadata>>((string)jobInfo["recordings"]);
                    return job;
                }
            }
            etag = null;
            return null;
        }

        public static void Delete(IBlobStorage blobStorage, string jobId)
        {
            blobStorage.DeleteBlob("voice-analytics", "webjob-commands/" + jobId);
        }
    }
}
