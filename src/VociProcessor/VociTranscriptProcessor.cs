using CydeTroWeb.Common;
using DataServiceConnection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TranscriptionDataProcessor.Models.Feedback;
using TranscriptionDataProcessor.Models.Platforms.Voci;
using TranscriptionDataProcessor.Models.Transcript;
using TranscriptionDataProcessor.Utilities;
using log4net;
using Microsoft.Azure.WebJobs;
using Profile = TranscriptionDataProcessor.Models.Transcript.Profile;
using TranscriptionDataProcessor.Processors;
using TranscriptionDataProcessor.Parsers;
using TranscriptionDataProcessor.Interfaces;
using System.Net.Http;

namespace WebJob.VociProcessor
{
    /// <summary>
    /// Entry point for the recording-to-transcript flow. Every storage, table and queue access goes
    /// through the static Config, so Config must be set before any member is called.
    /// </summary>
    public class VociTranscriptProcessor
    {
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(VociTranscriptProcessor));

        public static WebJobConfig Config;

        public static IBlobStorage GetBlobStorage()
        {
            return Config.GetBlobStorage();
        }
        public static ITableService GetTableService()
        {
            return Config.GetTableService();
        }
        public static IMessageQueue GetMessageQueue()
        {
            return Config.GetMessageQueue();
        }

        /// <summary>
        /// Sends the stream to Voci. The request is flagged as single-channel only when the first
        /// metadata entry has AudioChannels == 1; a null or empty list sends false.
        /// </summary>
        public void TranscribeVoiceRecording(Stream voiceBlob, string name, List<RecordingMetadata> metadataList, string fullName, string triggerName)
        {
            var vociApi = new VociTranscriptApi(Config.VociAuthorizationToken);
            var requestId = vociApi.TranscribeStream(voiceBlob, Config.VociCallBackURL, metadataList?.FirstOrDefault()?.AudioChannels == 1).Result;

            // A null id or one starting with "ERROR:" means the submit failed. Nothing is saved
            // and nothing is retried, so the recording stays unprocessed until it is triggered
            // again.
            if (requestId == null || requestId.StartsWith("ERROR:"))
            {
                logger.Error($"{requestId} trying to transcribe {triggerName} Full name: {fullName}");
                return;
            }

            PollOrCallback(vociApi, requestId, metadataList);
        }

        public void TranscribeVoiceRecordingUrl(string downloadUrl, List<RecordingMetadata> metadata)
        {
            var vociApi = new VociTranscriptApi(Config.VociAuthorizationToken);
            // This uses First(), not FirstOrDefault(), so an empty non-null metadata list throws
            // here instead of being treated as stereo.
            var requestId = vociApi.TranscribeFromURL(downloadUrl, Config.VociCallBackURL, metadata?.First()?.AudioChannels == 1).Result;

            if (requestId == null || requestId.StartsWith("ERROR:"))
            {
                logger.Error($"{requestId} trying to transcribe {downloadUrl}");
                return;
            }

            PollOrCallback(vociApi, requestId, metadata);
        }

        /// <summary>
        /// With no callback URL, this blocks and polls until the result arrives. Otherwise it only
        /// stores the metadata under the requestId, which leaves the callback path to find it by
        /// that id.
        /// </summary>
        private void PollOrCallback(VociTranscriptApi vociApi, string requestId, List<RecordingMetadata> metadataList)
        {
            //You want to use polling if you have a single (or just a few) recordings to analyze
            if (String.IsNullOrEmpty(Config.VociCallBackURL))
            {
                var voiceTranscript = PollVociForResult(vociApi, requestId);

                if (voiceTranscript != null)
                {
                    //Just use the first one... the case of multiple Profiles can raise its ugly head here.
                    RecordingMetadata recording = metadataList.FirstOrDefault();
                    if (recording == null)
                    {
                        logger.Error("Transcribed recording " + requestId + " without any RecordingMetadata to match to it.");
                    }
                    else
                    {
                        // The transcript must be saved before UpdateInteractions runs, because
                        // that method checks HasVociTranscript and does nothing when the blob is
                        // missing.
                        SaveVociTranscript(voiceTranscript, recording.RecordingId);
                        StubOutRecording(recording.RecordingId);
                        UpdateInteractions(metadataList);
                    }
                }

                return;
            }
            SaveRecordingMetadata(requestId, metadataList);
        }

        /// <summary>
        /// Makes one immediate try and then up to 30 retries 5000 ms apart, so the caller blocks
        /// for at most about 150 s plus request time. It returns null if no result arrives.
        /// </summary>
        public VociTranscriptResult PollVociForResult(VociTranscriptApi vociApi, string requestId)
        {
            var sleepTime = 5000;
            var vociTranscript = vociApi.GetTranscription(requestId).Result;
            for (int i = 0; vociTranscript == null && i < 30; i++)
            {
                Thread.Sleep(sleepTime);
                vociTranscript = vociApi.GetTranscription(requestId).Result;
            }

            if (vociTranscript == null)
                logger.Error("Polling for transcript failed for RequestId: " + requestId);

            return vociTranscript;
        }

        /// <summary>
        /// Replaces the uploaded media blob with a short placeholder so the audio is no longer
        /// kept. It does nothing when the blob does not exist, and it never creates one.
        /// </summary>
        public void StubOutRecording(string recordingId)
        {
            var storage = GetBlobStorage();
            byte[] stubbedOutBytes = Encoding.Default.GetBytes("stubbed out");
            if (storage.GetBlobExists("agentdata", "voice-analytics/" + recordingId))
            {
                using (MemoryStream stream = new MemoryStream(stubbedOutBytes))
                {
                    storage.SaveBlob("agentdata", "voice-analytics/" + recordingId, (int)stream.Length, stream);
                }
            }
        }

        //We store the voci transcript in blob-storage, rather than hot-lose, because Service Fabric default is 1MB max rows.  
        //That makes it pretty easy to blow your Service Fabric storage up if you are also keeping the full transcript
        public void SaveVociTranscript(VociTranscriptResult transcript, string recordingId)
        {
            string serializedResult = JsonConvert.SerializeObject(transcript);
            var storage = GetBlobStorage();
            //There are cases (as documented in EGAL-707) where the Requestid is wrong.  
            //Since we set the Voci Callback to have a recordingId, if we really can't find the interaction, we'll look it up here.
            string lookupId = recordingId;
            // When no recordingId is given, the transcript is stored under the Voci requestId.
            // GetVociTranscript only looks up by the id it is given, so a caller must use the same
            // key to read it back.
            if (String.IsNullOrEmpty(lookupId))
            {
                lookupId = transcript.Requestid;
            }
            byte[] recordingResultBytes = Encoding.UTF8.GetBytes(serializedResult);
            using (MemoryStream stream = new MemoryStream(recordingResultBytes))
            {
                storage.SaveBlob("voice-analytics", $"voci-transcripts/{lookupId}", (int)stream.Length, stream);
            }
        }
        /// <summary>
        /// Returns null when no blob exists for the id. A blob that exists but is malformed makes
        /// the JSON deserializer throw.
        /// </summary>
        public VociTranscriptResult GetVociTranscript(string recordingId)
        {
            var storage = GetBlobStorage();
            string lookupId = recordingId;
            if (storage.GetBlobExists("voice-analytics", $"voci-transcripts/{lookupId}"))
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    storage.GetBlob("voice-analytics", $"voci-transcripts/{lookupId}", stream);
                    stream.Position = 0;
                    string transcriptsJson = GetStringFromMemoryStream(stream);

                    return JsonConvert.DeserializeObject<VociTranscriptResult>(transcriptsJson);
                }
            }
            return null; //no transcript found
        }
        public bool HasVociTranscript(string recordingId)
        {
            var storage = GetBlobStorage();
            return storage.GetBlobExists("voice-analytics", $"voci-transcripts/{recordingId}");
        }
        public bool HasUploadedMedia(string recordingId)
        {
            var storage = GetBlobStorage();
            return storage.GetBlobExists("agentdata", $"voice-analytics/{recordingId}");
        }
        /// <summary>
        /// Blob-triggered handler for uploaded media. There are two paths. When the metadata
        /// carries voiceAnalyticsJobId, the upload fills a free slot in that job. Otherwise the
        /// metadata is parsed, possibly into several MixedAudio selections.
        /// </summary>
        public static void UploadedMediaToTranscript(Stream voiceBlob, string name, string uri, string blobTrigger, IDictionary<string, string> metaData)
        {
            var vociProcessor = new VociTranscriptProcessor();

            RecordingMetadata recording = null;
            var metadataList = new List<RecordingMetadata>();

            //handle yet another use case -  if the metadata includes a job id, then analyze this one recording and
            //update the job  TranscribeVoiceRecording will eventually call "UpdateInteractions" which will in turn 
            //call UpdateAgentIfJobExists.
            string jobId;
            if (metaData.TryGetValue("voiceAnalyticsJobId", out jobId))
            {
                var job = VoiceAnalyticsJob.Get(GetBlobStorage(), jobId, out string etag);
                var recordings = job?.Recordings.ToList();
                metaData.TryGetValue("recordingId", out string recordingId);
                metaData.TryGetValue("numRecordings", out string numRecordings);
                // int.Parse throws if numRecordings is absent or not numeric, so job uploads must
                // carry it.
                int numRecs = int.Parse(numRecordings);
                //Even jobs are subtly different, since they are not MixedAudio
                bool hasVociTranscript = recordingId != null && vociProcessor.HasVociTranscript(recordingId);
                // Proceeds only when the job exists, has a CommandId, and still has a slot whose
                // RecordingId is null. If none of these hold, metadataList stays empty and the
                // method falls through to the error log below.
                if (job != null && !String.IsNullOrEmpty(job.CommandId) && recordings.Any(rec => rec.RecordingId == null))
                {
                    RecordingMetadata firstRec = recordings.First(rec => rec.RecordingId == null);
                    recording = new RecordingMetadata()
                    {
                        ConversationId = firstRec.ConversationId,
                        CustomerId = firstRec.CustomerId,
                        StartTime = firstRec.StartTime,
                        RecordingTimeSpan = firstRec.RecordingTimeSpan,
                        Profiles = firstRec.Profiles,
                        Speakers = firstRec.Speakers,
                        RecordingId = recordingId,
                        CommandId = jobId,
                        Completed = hasVociTranscript,

                    };
                    // When the job already lists numRecs entries, the null placeholder is
                    // replaced. When it lists fewer, the new entry is appended and the placeholder
                    // is kept. Example: numRecordings=3 with 3 entries leaves a count of 3, while
                    // 2 entries grow to 3.
                    if (numRecs == recordings.Count)
                    {
                        recordings.Remove(firstRec);
                    }

                    recordings.Add(recording);
                    job.Recordings = recordings;
                    // Saved with the etag read above, so a concurrent change to the same job blob
                    // can make this save fail instead of silently overwriting it.
                    VoiceAnalyticsJob.Save(GetBlobStorage(), jobId, job, etag);
                    //If the Interaction has already been generated, then we don't need to do so again... but we need to clean up the const(job)
                    if (hasVociTranscript)
                        return;
                    metadataList.Add(recording);
                }
            }
            else
            {
                //This is one those convoluted use cases that we need to handle.  If we have MixedAudio in our metadata
                //then we'll have a number of selectedRecordings that we need to look up
                metadataList = RecordingMetadata.GetRecordingMetadataList(metaData);

                //really should just be able to replace this with a call to metadataList.Count() < 1
                if (metadataList == null || metadataList.Count == 0)
                {
                    logger.Warn("Uploaded media does not contain valid metadata for " + name);
                    return;
                }

                recording = metadataList?.FirstOrDefault();
                //Sometimes the phrases and rules we care about aren't
                //in the mixedaudio transcript.
                if (recording != null)
                {
                    // Drops selections that need no processing. An empty result means the whole
                    // upload is unneeded.
                    metadataList = VoiceAnalyticsFunctions.CheckForInteractions(metadataList);
                    //if there are no selected recordings left, we don't need to do anything
                    if (!metadataList.Any())
                    {
                        //if there was an uploadedmedia file, we'll stub it out, because "I don't need this, I don't want this"
                        vociProcessor.StubOutRecording(recording.RecordingId);
                        return;
                    }
                    //Finally, we need to work on the Drop BoxComplete use case.  We created a quick-fix for this in fall 2018, where
                    //we just always stubbed out files that we uploaded during Drop Box Complete.  Turns out that the Schedule JIT
                    //calls Drop Box Complete indirectly, which resulted in us stubbing out prematurely.  So first we'll check and
                    //see if we've already ran VOCI on this file (and hence if we'll already have the transcript.  If so, we'll
                    //just stub out the duplicate and send it through for post-processing.
                    if (vociProcessor.HasVociTranscript(recording.RecordingId))
                    {
                        //There's an edge case here, where the dates on the uploaded media recording didn't match.  For example, it was for
                        //9/8/2017-9/14/2017, but the transcript was generated via Mixed Audio for 9/9/2017.  We can just stub out the mixed recording
                        vociProcessor.StubOutRecording(recording.RecordingId);
                        vociProcessor.SendProcessTranscriptMessage(metadataList);
                        return;
                    }

                    metaData.TryGetValue("stubbedFile", out string stubbedFile);
                    //if we found a stubbedFile and the transcript doesn't exist.  Throw an exception, because we want to block to force re-run.
                    if (!String.IsNullOrEmpty(stubbedFile))
                    {
                        // Throwing fails the blob-trigger run so that it can be run again. A
                        // placeholder upload without a transcript has no audio worth sending.
                        throw new ArgumentException($"Stubbed file, skip processing and no transcript found for recordingId: {recording.RecordingId}");
                    }
                }
            }

            if (recording == null || !metadataList.Any())
            {
                logger.Error("Uploaded media does not contain valid metadata for " + name);
                return;
            }
            
            //Finally, there's some possibilty that we had mixedAudio, but the recordings all contained invalid records
            
            vociProcessor.TranscribeVoiceRecording(voiceBlob, name, metadataList, uri.ToString(), blobTrigger);
        }

        public List<Interaction> GetInteractionsFromRepository(IEnumerable<RecordingMetadata> recordings)
        {
            var returnInteractions = new List<Interaction>();

            foreach (var recordingMetadata in recordings)
            {
                if (recordingMetadata.HasInteractions)
                {
                    returnInteractions.AddRange(Config.InteractionRepository.Get(recordingMetadata.RecordingId, recordingMetadata.CustomerId).ToList());
                }
            }

            return returnInteractions;
        }

        /// <summary>
        /// Builds one interaction per recording from the single transcript of the first recording,
        /// so all recordings in the list must share that transcript. Recordings that already have
        /// interactions are read back, not regenerated.
        /// </summary>
        public async Task<IEnumerable<Interaction>> GenerateInteractions(IEnumerable<RecordingMetadata> recordings)
        {
            var returnInteractions = new List<Interaction>();

            var vociTranscriptParser = new VociTranscripts();
            var vociSentimentParser = new VociSentiments();
            var topicExtractionParser = Config.TopicExtractor;

            RecordingMetadata initialRecording = recordings.FirstOrDefault();
            // An empty list or a first entry without a RecordingId returns an empty list. It does
            // not throw.
            if (initialRecording == null || String.IsNullOrEmpty(initialRecording.RecordingId))
            {
                logger.Error("GeneratInteractions: no recordingMetadata provided with a RecordingId");
                return returnInteractions;
            }
            //The interactions already stored for the initial recording decide whether a generated interaction
            //replaces an existing one (same time span) or is added as a new one.
            var recordingIdInteractions = Config.InteractionRepository.Get(initialRecording.RecordingId, initialRecording.CustomerId);

            VociTranscriptResult vociTranscript = GetVociTranscript(initialRecording.RecordingId);
            foreach (var metadata in recordings)
            {
                if (metadata.HasInteractions)
                {
                    returnInteractions.AddRange(Config.InteractionRepository.Get(metadata.RecordingId, metadata.CustomerId));
                }
                else
                {
                    var interactionProcessor = new InteractionProcessor();

                    var ruleSets = Config.RuleSetRepository.GetAll(metadata.CustomerId);
                    var interaction = await interactionProcessor.Generate(metadata, vociTranscript, vociTranscriptParser,
                        vociSentimentParser,
                        topicExtractionParser, ruleSets);
                    returnInteractions.Add(interaction);
                    // The match is on the exact Start and End of the time span. A shifted span is
                    // added as a new interaction instead of updating the old one.
                    bool hasInteraction = recordingIdInteractions.Any(m => m.RecordingTimeSpan.Start == metadata.RecordingTimeSpan.Start && m.RecordingTimeSpan.End == metadata.RecordingTimeSpan.End);
                    if (hasInteraction)
                        Config.InteractionRepository.Update(interaction);
                    else
                        Config.InteractionRepository.Add(interaction);
                }
            }

            return returnInteractions;
        }

        /// <summary>
        /// Marks the given recordings done in every job found for commandId. A job is finished,
        /// with its results posted and its blob deleted, only once all of its recordings are
        /// Completed.
        /// </summary>
        public void UpdateAgentIfJobExists(string commandId, List<RecordingMetadata> metadataList)
        {
            if (string.IsNullOrEmpty(commandId) || metadataList.Count <= 0)
            {
                return;
            }
            // This method is trying to find a job that is associated with this request coming in.  As part of the 
            // get-transcripts queueing process, the IDs of all recordings that are part of a single request have been
            // stored in the storage/webjob-command/<jobId> blob.  The <commandId> here refers to the commandId for the
            // data-collector block from the media-analysis work.

            // LIKELY IN-EFFICIENT -   A optimization for when there will only be a single job for the command-id
            var voiceAnalyticsJobs = VoiceAnalyticsJob.Find(GetBlobStorage(), commandId);

            if (!voiceAnalyticsJobs.Any())
            {
                logger.Warn($"No voice analytics job found that is associated with the following request: {commandId}");
                return; //click, click boom, no job, outie
            }
            
            foreach (var job in voiceAnalyticsJobs)
            {
                // Find returns blob names. The prefix is stripped to get the id that Update and
                // Delete expect.
                var jobId = job.Replace("webjob-commands/", ""); // I SPECIFICALLY want to access webjob-commands

                var analyticsJob = VoiceAnalyticsJob.Update(GetBlobStorage(), jobId, metadataList.Select(m => m.RecordingId));
                //a little hokey, but if the analyticsJob is null when it returns, then we didn't update and there is nothing left to do.
                if (analyticsJob == null || String.IsNullOrEmpty(analyticsJob.CommandId) || !analyticsJob.Recordings.Any() || !analyticsJob.Recordings.All(c => c.Completed))
                    continue; //you'll have to wait until the last recording posts it back for us

                // Errors are logged per job, so one failing job does not stop the others. A job
                // that fails here keeps its blob.
                try
                {
                    var results = GetInteractionsFromRepository(analyticsJob.Recordings);
                    HandleInteractionResults(results, analyticsJob.CommandId);
                    VoiceAnalyticsJob.Delete(GetBlobStorage(), jobId);
                }
                catch (Exception ex)
                {
                    logger.Error($"{ex.Message}" + "  " + $"{ex.StackTrace}");
                }
            }
        }

        //This function should only ever be called if metadataList contains only one recording
        //but we're going to take the safe road and encapsulate it across the whole thing, just in case
        //we need to change it.
        public void UpdateInteractions(List<RecordingMetadata> metadataList)
        {
            RecordingMetadata metadata = metadataList.FirstOrDefault();
            if (metadata == null)
            {
                logger.Error("No metadata to update interactions.");
                return;
            }

            logger.Debug("Processing completed Voci Transcript Recording ID: " + metadata.RecordingId);

            //Just check to make sure we actually have a Voice transcript that we put into our data-lake before we fill out our database
            if (HasVociTranscript(metadata.RecordingId))
            {
                IEnumerable<Interaction> interaction = GenerateInteractions(metadataList).Result;
                if (!interaction.Any())
                    logger.Error("No interactions generated for RecordingId: " + metadata.RecordingId);
                else
                    logger.Debug("Generated Interaction for RecordingId: " + interaction.First().RecordingId);
            }
            else
            {
                logger.Error($"Could not locate Voci Transcript for {metadata.RecordingId} or the CommandId is empty.");
                return;
            }
            UpdateAgentIfJobExists(metadata.CommandId, metadataList);
        }

        /// <summary>
        /// Rewinds the stream and reads it from the start. The StreamReader disposes the stream, so
        /// it cannot be used afterwards.
        /// </summary>
        public static string GetStringFromMemoryStream(MemoryStream ms)
        {
            ms.Position = 0;
            using (var sr = new StreamReader(ms))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Reads the metadata saved by SaveRecordingMetadata for a callback's requestId. It returns
        /// null when none was stored.
        /// </summary>
        public List<RecordingMetadata> GetRecordingMetadata(string requestId)
        {
            var storage = GetBlobStorage();
            if (storage.GetBlobExists("voice-analytics", $"request-metadata/{requestId}"))
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    storage.GetBlob("voice-analytics", $"request-metadata/{requestId}", stream);
                    stream.Position = 0;
                    string transcriptsJson = GetStringFromMemoryStream(stream);

                    return JsonConvert.DeserializeObject<List<RecordingMetadata>>(transcriptsJson);
                }
            }
            return null; //no transcript found
        }

        /// <summary>
        /// Stores the recording metadata keyed off the requestId returned by voci, so the transcript can later be
        /// correlated with its recordingId.  Kept in a single function so the correlation key can be changed in one place.
        /// </summary>
        public void SaveRecordingMetadata(string requestId, List<RecordingMetadata> metadata)
        {
            var storage = GetBlobStorage();
            string serializedMetadata = JsonConvert.SerializeObject(metadata);
            byte[] requestMetadataBytes = Encoding.UTF8.GetBytes(serializedMetadata);
            using (MemoryStream stream = new MemoryStream(requestMetadataBytes))
            {
                storage.SaveBlob("voice-analytics", $"request-metadata/{requestId}", (int)stream.Length, stream);
            }
        }
        public void DeleteRecordingMetadata(string requestId)
        {
            var storage = GetBlobStorage();
            storage.DeleteBlob("voice-analytics", $"request-metadata/{requestId}");
        }
        public void SendProcessTranscriptMessage(List<RecordingMetadata> metadata)
        {
            var queue = GetMessageQueue();
            queue.PutMessage("voice-analytics-transcript", RecordingMetadata.ProcessTranscriptMessage(metadata));
        }

        /// <summary>
        /// When none of the recordings already have interactions, a new job is saved and the
        /// timeout error is armed. When any of them do, results from the repository are posted at
        /// once, and recordings without interactions add nothing.
        /// </summary>
        public void LookupRecordings(string commandId, IEnumerable<RecordingMetadata> recordings)
        {
            var jobId = Guid.NewGuid().ToString();
            foreach(var recordingInJob in recordings)
            {
                recordingInJob.HasInteractions = Config.InteractionRepository.Exists(recordingInJob.RecordingId, recordingInJob.CustomerId);
                recordingInJob.Completed = recordingInJob.HasInteractions;
            }
            if (!recordings.Any(r => r.Completed))
            {
                VoiceAnalyticsJob.Save(GetBlobStorage(), jobId, new VoiceAnalyticsJob() { CommandId = commandId, Recordings = recordings}, null);
                Action<string, string> errorAction = HandleErrorResult;
                // The timeout task is not awaited, so the error fires later. HandleErrorResult
                // skips commands that already have CompletedAt, which means a job that finished
                // first wins.
                ExecuteAfterTimeout(errorAction, commandId, "Timeout getting transcripts", VoiceAnalyticsUtilities.WebJobCommandTimeout * 1000).ConfigureAwait(false);
            }
            else
            {
                List<Interaction> results = GetInteractionsFromRepository(recordings);
                HandleInteractionResults(results, commandId);
            }
        }

        public async Task ExecuteAfterTimeout(Action<string, string> action, string commandId, string errorMsg, int timeoutInMilliseconds)
        {
            await Task.Delay(timeoutInMilliseconds);
            action(commandId, errorMsg);
        }

        /// <summary>
        /// Appends the results to any data already posted for the command, then marks the agent
        /// command complete. It only logs when no command matches.
        /// </summary>
        private static void HandleInteractionResults(IEnumerable<Interaction> results, string commandId)
        {
            var tableService = GetTableService();
            var foundAgentCommand = tableService.AgentCommands.Where(x => x.PartitionKey == commandId).FirstOrDefault();

            if (foundAgentCommand != null)
            {
                List<Interaction> interactions = GetCommandData(commandId);

                interactions.AddRange(results);

                var commandData = new { success = true, data = interactions };

                PostCommandData(commandId, commandData);

                foundAgentCommand.Status = "complete";
                foundAgentCommand.CompletedAt = DateTime.UtcNow;
                tableService.UpdateObject(foundAgentCommand);
                tableService.SaveChanges();
            }
            else
            {
                logger.Warn($"Cannot update agent command Id: {commandId}  not found.");
            }
        }

        private static void HandleErrorResult(string commandId, string errorMsg)
        {
            var tableService = GetTableService();
            var foundAgentCommand = tableService.AgentCommands.Where(x => x.PartitionKey == commandId).FirstOrDefault();

            // An already-completed command is left untouched, so a late timeout cannot overwrite a
            // successful result.
            if (foundAgentCommand != null && !foundAgentCommand.CompletedAt.HasValue)
            {

                var errorData = new { success = false, error = errorMsg };

                PostCommandData(commandId, errorData);

                foundAgentCommand.Status = "complete";
                foundAgentCommand.CompletedAt = DateTime.UtcNow;
                tableService.UpdateObject(foundAgentCommand);
                tableService.SaveChanges();
            }
            else
            {
                logger.Warn($"Cannot update agent command Id: {commandId}  not found.");
            }
        }

        /// <summary>
        /// Must keep the same field names as the anonymous objects posted above so GetCommandData
        /// can read them back.
        /// </summary>
        private class CommandData
        {
            public bool success;
            public List<Interaction> data;

        }

        private static void PostCommandData(string commandId, Object commandData)
        {
            var serializedCommandData = VoiceAnalyticsUtilities.Serialize(commandData);
            var storage = GetBlobStorage();
            byte[] commandDataBytes = Encoding.UTF8.GetBytes(serializedCommandData);
            using (MemoryStream stream = new MemoryStream(commandDataBytes))
            {
                storage.SaveBlob("agentdata", commandId, (int)stream.Length, stream);
            }
        }

        /// <summary>
        /// Returns an empty list when nothing has been posted or an error payload was posted earlier.
        /// </summary>
        private static List<Interaction> GetCommandData(string commandId)
        {
            var storage = GetBlobStorage();
            if (storage.GetBlobExists("agentdata", commandId))
            {
                using (var stream = new MemoryStream())
                {
                    storage.GetBlob("agentdata", commandId, stream);
                    stream.Position = 0;
                    string commandDataJson = GetStringFromMemoryStream(stream);

                    CommandData commandData = JsonConvert.DeserializeObject<CommandData>(commandDataJson);

                    return commandData.data ?? new List<Interaction>();
                }
            }
            else
            {
                return new List<Interaction>();
            }
        }

    }
}
