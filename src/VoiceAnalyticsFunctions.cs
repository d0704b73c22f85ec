/*
 * Hosts the voice analytics WebJob entry points: two timer jobs, one blob trigger and one queue
 * trigger. A daily timer deletes request metadata and job blobs older than two days. A ten-minute
 * timer builds a VoiceAnalyticsUpdater from app settings and from the static RepositoryFactory,
 * which must be set before that timer fires. Recordings uploaded under agentdata/voice-analytics
 * go to VociTranscriptProcessor, and queue messages are dispatched on their "command" field.
 * CheckForInteractions cuts a recording batch down to the entries with no stored interaction, so
 * the queue handlers skip work that is already done.
 */
using Microsoft.Azure.WebJobs;
using System;
using System.Collections.Generic;
using System.IO;
using CydeTroWeb.Common;
using WebJob.VociProcessor;
using Microsoft.Azure.WebJobs.Extensions;
using Newtonsoft.Json;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Auth;
using System.Linq;
using System.Configuration;
using Microsoft.WindowsAzure.Storage;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using log4net;
using DataServiceConnection;
using TranscriptionDataProcessor.Utilities;
using VoiceAnalytics.Repository;
using TranscriptionDataProcessor.Models.Transcript;
using TranscriptionDataProcessor.Models.Platforms.Genesys;

namespace WebJob
{
    public static class VoiceAnalyticsFunctions
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(VoiceAnalyticsFunctions));

        /// <summary>
        /// Assigned from outside this class and read on every updater tick; while it is null,
        /// RunVoiceAnalyticsUpdater throws a NullReferenceException when it builds its config.
        /// </summary>
        public static RepositoryFactory RepositoryFactory { get; set; }

        /// <summary>
        /// The six-field cron puts seconds first, so "0 0 0 * * *" fires once a day at midnight.
        /// The Disable attribute lets the app setting DisableJob_VoiceAnalyticsCleanup switch the
        /// job off.
        /// </summary>
        [Disable("DisableJob_VoiceAnalyticsCleanup")]
        public static void VoiceAnalyticsCleanup([TimerTrigger("0 0 0 * * *", UseMonitor = false)] TimerInfo _)
        {
            logger.Info("Running voice analytics background cleanup.");
            // The cutoff is two days before the current UTC time. The webjob-commands/ prefix
            // holds the job blobs written by VoiceAnalyticsJob.Save.
            DeleteBlobsOlderThan("voice-analytics", "request-metadata/", DateTime.UtcNow.AddDays(-2));
            DeleteBlobsOlderThan("voice-analytics", "webjob-commands/", DateTime.UtcNow.AddDays(-2));
        }

        /// <summary>
        /// Fires every ten minutes, at second zero.
        /// </summary>
        [Disable("DisableJob_RunVoiceAnalyticsUpdater")]
        public static void RunVoiceAnalyticsUpdater([TimerTrigger("0 */10 * * * *", UseMonitor = false)] TimerInfo _)
        {
            // The config is rebuilt on every tick. If the storage key setting is not valid Base64,
            // Convert.FromBase64String throws a FormatException before any profile is read. The
            // RESTEndpoint environment variable overrides the built-in endpoint.
            VoiceAnalyticsUpdater voiceAnalyticsUpdater = new VoiceAnalyticsUpdater(new WebJobConfig
            {
                AzureStorageAccount = ConfigurationManager.AppSettings["DefaultAzureStorageAccount"],
                AzureStorageKey = Convert.FromBase64String(ConfigurationManager.AppSettings["DefaultAzureStorageKey"]),
                VociAuthorizationToken = ConfigurationManager.AppSettings["VociApiToken"],
                VociCallBackURL = ConfigurationManager.AppSettings["VociCallbackURL"],
                InteractionRepository = RepositoryFactory.GetInteractionRepository(),
                RuleSetRepository = RepositoryFactory.GetRuleSetRepository(),
                ProfileRepository = RepositoryFactory.GetProfileRepository(),
                RestApi = new RestAPI(Environment.GetEnvironmentVariable("RESTEndpoint") ?? "https://rest.service.example/REST/", ConfigurationManager.AppSettings["CloudAgentCredentials"])
            });

            // No group id is passed, so the default of 0 makes the updater handle every data
            // connection group that has profiles.
            voiceAnalyticsUpdater.ProcessVoiceAnalyticsProfiles();
        }

        /// <summary>
        /// {name} binds the part of the blob path after voice-analytics/, and blobTrigger receives
        /// the full path. Both are passed on to the transcription step along with the blob's
        /// metadata.
        /// </summary>
        [FunctionName("ProcessVoiceRecording")]
        public static void Run(
            [BlobTrigger("agentdata/voice-analytics/{name}")] Stream voiceBlob,
            string name,
            string blobTrigger,
            Uri uri,
            IDictionary<string, string> metaData)
        {
            logger.Info("Processing Voice :" + name + " \n Blob Location: " + uri);
            // A null stream is only logged; the method returns normally, so nothing is transcribed
            // for that blob.
            if (voiceBlob == null)
                logger.Error("Blob Trigger with null stream for Trigger: " + blobTrigger + "  URL: " + uri);
            else
                VociTranscriptProcessor.UploadedMediaToTranscript(voiceBlob, name, uri.ToString(), blobTrigger, metaData);
        }

        /// <summary>
        /// Every branch runs inside one try block, so a malformed message or a failed step is
        /// logged and swallowed rather than thrown back to the queue runtime. A command that
        /// matches no branch does nothing.
        /// </summary>
        public async static Task ProcessQueueuMessage([QueueTrigger("voice-analytics-transcript")] string message)
        {
            try
            {
                JObject msg = JObject.Parse(message);
                string command = (string)msg["command"];

                if (command == "processTranscript")
                {
                    // recordingMetadata holds a JSON array stored as a string, so the field is
                    // cast to string and parsed a second time.
                    List<RecordingMetadata> metadata =
                        JsonConvert.DeserializeObject<List<RecordingMetadata>>((string)msg["recordingMetadata"]);
                    // The null-conditional operators make a null or empty list log a blank id
                    // instead of throwing.
                    logger.Info("Processing Voci Transcript for recording ID " + metadata?.FirstOrDefault()?.RecordingId);
                    VociTranscriptProcessor vociProcessor = new VociTranscriptProcessor();
                    vociProcessor.UpdateInteractions(metadata);
                }

                else if(command == "processRecordingUrl")
                {
                    List<RecordingMetadata> processList =
                        JsonConvert.DeserializeObject<List<RecordingMetadata>>((string)msg["recordingMetadata"]);
                    // The first entry with a download URL stands for the whole batch. Its
                    // RecordingId and CommandId drive the checks and the job update below.
                    RecordingMetadata metadata = processList.FirstOrDefault(m => !string.IsNullOrEmpty(m.DownloadURL));
                    if (metadata == null)
                    {
                        logger.Error("DownloadURL not found in RecordingMetata");
                        return;
                    }
                    VociTranscriptProcessor vociProcessor = new VociTranscriptProcessor();
                    // Example: for entries A, B and C, where a stored interaction has the same
                    // start and end as B, only A and C are returned to be processed.
                    List<RecordingMetadata> metadataList = CheckForInteractions(processList);
                    // When nothing is new, the job blob is still updated, so the command can
                    // complete without another transcription.
                    if (!metadataList.Any())
                    {
                         logger.Debug("Interaction already exists or nothing to download for Recording Id: " + metadata.RecordingId);
                         vociProcessor.UpdateAgentIfJobExists(metadata.CommandId, processList);
                         return;
                    }
                    logger.Info("Processing Voci Transcript for Recording ID " + metadata.RecordingId);
                    string downloadUrl = metadata.DownloadURL;
                    // If a transcript already exists for the recording, interactions are rebuilt
                    // from it instead of requesting a new transcription.
                    if(!vociProcessor.HasVociTranscript(metadata.RecordingId))
                    {
                        if (!string.IsNullOrEmpty(downloadUrl))
                            vociProcessor.TranscribeVoiceRecordingUrl(downloadUrl, metadataList);
                        else
                        {
                            logger.Error("DownloadUrl missing from command: " + command + " CommandId: " + metadata.RecordingId);
                            return;
                        }
                    }
                    else
                    {
                        vociProcessor.UpdateInteractions(metadataList);
                    }
                }

                else if (command == "processRecordings")
                {
                    logger.Info(String.Format("Processing conversations for command: {0}", msg["commandId"]));
                    // Uses the same shape as the job blob written by VoiceAnalyticsJob.Save: a
                    // commandId plus "recordings" held as a serialized JSON string.
                    IEnumerable<RecordingMetadata> metadata =
                        JsonConvert.DeserializeObject<IEnumerable<RecordingMetadata>>((string)msg["recordings"]);
                    VociTranscriptProcessor vociProcessor = new VociTranscriptProcessor();
                    vociProcessor.LookupRecordings((string)msg["commandId"], metadata);
                }
                else if (command == "downloadGenesysTranscript")
                {
                    List<RecordingMetadata> metadataList = JsonConvert.DeserializeObject<List<RecordingMetadata>>((string)msg["recordingMetadata"]);
                    RecordingMetadata metadata = metadataList.FirstOrDefault(m => !string.IsNullOrEmpty(m.DownloadURL));
                    if (metadata == null)
                    {
                        logger.Error("DownloadURL not found in RecordingMetata");
                        return; 
                    }                   
                    List<RecordingMetadata> processList = CheckForInteractions(metadataList);

                    VociTranscriptProcessor vociProcessor = new VociTranscriptProcessor();
                    if (!processList.Any())
                    {
                        logger.Debug("Interaction already exists or nothing to download for Recording Id: " + metadata.RecordingId);
                        vociProcessor.UpdateAgentIfJobExists(metadata.CommandId, metadataList);
                        return; 
                    }

                    // On the Genesys path the transcript is fetched from DownloadURL instead of
                    // being sent to Voci, using the shared static config.
                    GenesysTranscriptProcessor genesysTranscriptProcessor = new GenesysTranscriptProcessor(VociTranscriptProcessor.Config);
                    GenesysTranscriptResult genesysTranscriptResult = genesysTranscriptProcessor.GetTranscriptData(metadata.DownloadURL);
                    if (genesysTranscriptResult != null)
                    {
                        // Awaited first, so the job is marked complete only after interactions
                        // exist for the new entries.
                        await genesysTranscriptProcessor.GenesysTranscriptToInteraction(genesysTranscriptResult, processList).ConfigureAwait(false);
                        // Only the entries that were new, processList, are marked complete here,
                        // whereas the early-return path marks the full list.
                        vociProcessor.UpdateAgentIfJobExists(metadata.CommandId, processList);
                    }
                    else
                    {
                        // When the download fails, only an error is logged and the job blob is
                        // left as it was.
                        logger.Error("Could not download url: " + metadata.DownloadURL);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Error processing Voci Transcript: " + e.Message + " StackTrace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Returns true when any interaction has the same RecordingId and exactly the same start
        /// and end as the entry. An empty list gives false.
        /// </summary>
        public static bool HasInteraction(List<Interaction> recordingIdInteractions, RecordingMetadata metadata)
        {
            return recordingIdInteractions.Any(m => m.RecordingId == metadata.RecordingId &&
                                     m.RecordingTimeSpan.Start == metadata.RecordingTimeSpan.Start &&
                                     m.RecordingTimeSpan.End == metadata.RecordingTimeSpan.End);
        }

        public static List<RecordingMetadata> CheckForInteractions(List<RecordingMetadata> metadataList)
        {
            RecordingMetadata firstMetadata = metadataList.FirstOrDefault();
            List<RecordingMetadata> processList = new List<RecordingMetadata>();
            if (firstMetadata == null)
            {
                logger.Error("No recording metdata in CheckForInteractions");
                return processList;
            }
            logger.Info("Checking for Interactions for Conversation: " + firstMetadata.ConversationId);
            // The repository is queried once, with the first entry's RecordingId and CustomerId,
            // and the result is compared against every entry in the list.
            var recordingIdInteractions = VociTranscriptProcessor.Config.InteractionRepository.Get(firstMetadata.RecordingId,
                                                                                   firstMetadata.CustomerId);
            // An entry counts as existing when one interaction shares both its start and its end.
            var interactionsInTimespan = metadataList.Where(r => recordingIdInteractions.Any(m => m.RecordingTimeSpan.Start == r.RecordingTimeSpan.Start
                        && m.RecordingTimeSpan.End == r.RecordingTimeSpan.End)).ToList();

            foreach (RecordingMetadata metadata in metadataList)
            {
                // Entries without a match are added in their input order.
                if (!interactionsInTimespan.Contains(metadata))
                    processList.Add(metadata);
            }
            return processList;
        }

        /// <summary>
        /// Lists blobs under the prefix with a Storage SDK client and deletes each expired one
        /// through the IBlobStorage wrapper. Both clients use the same account settings.
        /// </summary>
        public static void DeleteBlobsOlderThan(string container, string prefix, DateTime olderThan)
        {
            IBlobStorage storage = VociTranscriptProcessor.GetBlobStorage();
            string accountName = ConfigurationManager.AppSettings["DefaultAzureStorageAccount"];
            byte[] accountKey = Convert.FromBase64String(ConfigurationManager.AppSettings["DefaultAzureStorageKey"]);

            StorageCredentials accountCreds = new StorageCredentials(accountName, accountKey);

            // The client for listing is the storage emulator's in development, else it is built straight
            // from the storage account name. Deletes go through the IBlobStorage wrapper.
            CloudBlobClient blobClient = Environment.GetEnvironmentVariable("AzureWebJobsStorage") == "UseDevelopmentStorage=true"
                ? CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient()
                : new CloudBlobClient(
                new Uri("https://" + accountName + ".blob.core.windows.net"),
                accountCreds);

            CloudBlobDirectory rootDir = blobClient.GetContainerReference(container).GetDirectoryReference(prefix);
            // A listing that is not flat returns only direct children. Nested folders come back as
            // CloudBlobDirectory items, which OfType drops, so their blobs are not deleted.
            IEnumerable<IListBlobItem> blobs = rootDir.ListBlobs();
            // LastModified is nullable, and a null value compares false, so such blobs are kept.
            // Example: with a cutoff two days back, a blob modified three days ago is deleted and
            // one modified yesterday is kept.
            List<string> expiredBlobs = blobs.OfType<CloudBlockBlob>()
                .Where(b => b.Properties.LastModified < olderThan)
                .Select(b => b.Name)
                .ToList();
            // The names are collected into a list first, so the whole listing is read before any
            // delete starts.
            foreach (string blobPath in expiredBlobs)
            {
                storage.DeleteBlob(container, blobPath);
            }
        }
    }
}
