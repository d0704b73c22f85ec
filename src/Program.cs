using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure.WebJobs;
using System.Net;
using WebJob.VociProcessor;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using System.IO;
using TranscriptionDataProcessor.Utilities;
using System.Configuration;
using log4net;
using TranscriptionDataProcessor.Models.Transcript;
using VoiceAnalytics.Repository;
using VoiceAnalytics.Repository.Interactions;
using Microsoft.ApplicationInsights;
using VoiceAnalytics.Repository.Interfaces;
using VoiceAnalytics.Repository.Profiles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TranscriptionDataProcessor.Models.Platforms.Voci;
using TranscriptionDataProcessor.Processors;

namespace WebJob {
	/// <summary>
	/// Entry point for the WebJob host. With "debug" as the first argument it runs one console
	/// command before starting the host, and most commands then wait for Enter and exit without
	/// ever starting it.
	/// </summary>
	static class Program {
		static void Main(string[] args) {
			var telemetryClient = new TelemetryClient();
			if (telemetryClient.IsEnabled()) {
				telemetryClient.TrackEvent("Application started", null, null);
			}

			// UseTimers must be registered before the JobHost is built from this config, or
			// timer-triggered functions are not indexed.
			JobHostConfiguration config = new JobHostConfiguration();
			config.UseTimers();

			// The RESTEndpoint environment variable wins over the built-in default, but
			// development mode below always overrides both with the local endpoint.
			string restEndpoint = System.Environment.GetEnvironmentVariable("RESTEndpoint") ?? "https://webapp.service.example/REST/";
			
			if (config.IsDevelopment) {
				// Every WebRequest in development goes through a local proxy on port 8888, so
				// requests fail unless something is listening there.
				WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1:8888");
				config.UseDevelopmentSettings();

				// This makes it easier to debug and not have storage queue triggers fire constantly
				config.Queues.VisibilityTimeout = TimeSpan.FromSeconds(30);

				// Dev/test machines always use the local copy of the Rest API
				restEndpoint = "http://localhost:8080/REST/";
			} else {
				// Speed up polling for job commands (supporting task messages)
				// By default, the max polling interval is 1 minute.
				config.Queues.MaxPollingInterval = TimeSpan.FromSeconds(5);
			}

			// For backwards compatibility with existing code that uses ConfiguraitonManager.AppSettings
			KeyVaultConfig.Config.ExportTo(ConfigurationManager.AppSettings);

			// AppSettings must already hold the exported Key Vault values at this point, so this
			// line has to stay after the ExportTo call.
			var repositoryFactory = new RepositoryFactory(ConfigurationManager.AppSettings);
			VoiceAnalyticsFunctions.RepositoryFactory = repositoryFactory;

			// Convert.FromBase64String throws a FormatException when DefaultAzureStorageKey is
			// missing or is not valid base64, which stops startup here.
			VociTranscriptProcessor.Config = new WebJobConfig {
				AzureStorageAccount = ConfigurationManager.AppSettings["DefaultAzureStorageAccount"],
				AzureStorageKey = Convert.FromBase64String(ConfigurationManager.AppSettings["DefaultAzureStorageKey"]),

				VociAuthorizationToken = ConfigurationManager.AppSettings["VociApiToken"],
				VociCallBackURL = ConfigurationManager.AppSettings["VociCallbackURL"],

				InteractionRepository = repositoryFactory.GetInteractionRepository(),
				RuleSetRepository = repositoryFactory.GetRuleSetRepository(),
				ProfileRepository = repositoryFactory.GetProfileRepository(),
				RestApi = new RestAPI(restEndpoint, ConfigurationManager.AppSettings["CloudAgentCredentials"]),

				TopicExtractor = new TopicExtractionProcessor(ConfigurationManager.AppSettings["VACognitiveServicesApiKey"]),
			};

			// Development machines use a callback handler to test without requiring Queue processing (below)
			if (Environment.GetEnvironmentVariable("AzureWebJobsStorage") == "UseDevelopmentStorage=true")
				VociTranscriptProcessor.Config.VociCallBackURL = null;
			
			// Logging is set up only after the config and repositories are built, so anything they
			// log during construction happens before this call.
			Logging.Initialize(config.IsDevelopment);

			JobHost host = new JobHost(config);
			if (args.Length > 0 && args[0] == "debug") {
				bool skipPause = false;

				// TO UPLOAD A NEW FILE TO VOCI FOR PROCESSING
				// "uploadvoci <filename> [maxChannels]"
				// Note that the uploaded recording will not be processed unless the callback handler is 
				//  running or if you run "savetranscript <requestid>" below
				if (args.Length >= 3 && args[1] == "uploadvoci") {
					Console.WriteLine("Uplodaing " + args[2]);
					// This console path builds VociTranscriptApi with a null argument.
					var transcriptApi = new VociProcessor.VociTranscriptApi(null);

					string maxChannels = null;
					if (args.Length == 4)
						maxChannels = args[3];

					// Post recording to Voci
					var requestId = transcriptApi.TranscribeFile(args[2], diarization: maxChannels == "1").Result;
					// A null or empty request id, or one containing "ERROR", is treated as a
					// failed upload, and no metadata is saved for it.
					if (string.IsNullOrEmpty(requestId) || requestId.Contains("ERROR"))
						Console.WriteLine("File transcribe failed: " + requestId);
					else {
						Console.WriteLine("Request ID: " + requestId);
						var recordingList = new List<RecordingMetadata>();
						// Test metadata has a fixed 10-second span, two speakers (agent and
						// consumer) and one audio channel, so later processing has enough data to
						// attribute the speech.
						recordingList.Add(new RecordingMetadata {
							RecordingId = requestId,
							ConversationId = Guid.NewGuid().ToString(),
							StartTime = DateTime.UtcNow,

							Speakers = new List<Speaker>() {
								new Speaker { Name = "Test", SpokenBy = TranscriptionDataProcessor.Models.Enums.SpokenBy.Agent },
								new Speaker { Name = "Caller", SpokenBy = TranscriptionDataProcessor.Models.Enums.SpokenBy.Consumer },
							},
							RecordingTimeSpan = new ConversationTimeSpan {
								Start = TimeSpan.FromSeconds(0),
								End = TimeSpan.FromSeconds(10),
							},
							CustomerId = "32769",
							ConversationMetadata = new InteractionMetadata(),
							AudioChannels = 1,
						});

						VociTranscriptProcessor vociTranscriptProcessor = new VociTranscriptProcessor();
						// The metadata is stored under the Voci request id so that the later
						// callback or a "savetranscript" run can match the transcript to it.
						vociTranscriptProcessor.SaveRecordingMetadata(requestId, recordingList);
					}
				}

				// TO DOWNLOAD THE TRANSCRIPT
				// Speed is controlled by Voci and updates occur every couple of minutes
				// "gettranscript <requestid>"
				else if (args.Length == 3 && args[1] == "gettranscript") {
					Console.WriteLine("Getting transcript for request: " + args[2]);
					var transcriptApi = new VociProcessor.VociTranscriptApi(null);

					// Get transcript result from Voci
					var result = transcriptApi.GetTranscription(args[2]).Result;
					if (result != null)
						Console.WriteLine(result.ToString());
					else
						Console.WriteLine("Error getting transcript.");
				}

				// TO DELETE A TRANSCRIPT FROM VOCI
				// Helps you keep your Voci space from running out
				// "deletetranscript <requestid>"
				else if (args.Length >= 3 && args[1] == "deletetranscript") {
					Console.WriteLine("Deleting transcript for request: " + args[2]);
					var transcriptApi = new VociProcessor.VociTranscriptApi(null);

					// Delete transcript from Voci
					var result = transcriptApi.DeleteTranscription(args[2]).Result;
					if (result != null)
						Console.WriteLine(result.ToString());
					else
						Console.WriteLine("Error deleting transcript.");
				}
				
				// MIMIC A VOCI TRANSCRIPT COMPLETION CALLBACK
				// Might do this when the callback server is not running or for testing
				// "savetranscript <requestid> [maxChannels]"
				else if (args.Length >= 3 && args[1] == "savetranscript") {
					var requestId = args[2];
					RecordingMetadata recording = new RecordingMetadata {
						RecordingId = requestId,
						ConversationId = Guid.NewGuid().ToString(),
						StartTime = DateTime.UtcNow
					};

					VociTranscriptProcessor vociTranscriptProcessor = new VociTranscriptProcessor();
					List<RecordingMetadata> recordingList = new List<RecordingMetadata>();
					recordingList.Add(recording);

					// Add the recording metadata into the processors recording dictionary
					vociTranscriptProcessor.LookupRecordings(Guid.NewGuid().ToString(), recordingList);
				}

				// TO FORCE A TRANSCRIPT FOR PROCESSING
				// Another way to get the transcript. The download URL can be downloaded from Voci once recording is completed
				// "sendrecordings <download_url>", sends a queue message with the recording download URL to the voice-analytics-transcript queue. 
				else if (args.Length >= 3 && args[1] == "sendrecordings") {
					Console.WriteLine("Sending queue message");
					var recordingList = new List<RecordingMetadata>();
					recordingList.Add(new RecordingMetadata {
						RecordingId = Guid.NewGuid().ToString(),
						ConversationId = Guid.NewGuid().ToString(),
						DownloadURL = args[2],
						StartTime = DateTime.UtcNow
					});

					// The message goes to the queue that the running host processes, so skipPause
					// lets execution continue into RunAndBlock and handle it.
					VociTranscriptProcessor.GetMessageQueue().PutMessage("voice-analytics-transcript", RecordingMetadata.ProcessRecordings(recordingList, Guid.NewGuid().ToString()));
					skipPause = true;
				}

				// TO LOAD/UPDATE THE STORED PROCEDURES FOR DOING CONTAINS-ARRAY QUERIES
				// Needed if you change the stored procedures
				// "updatestoredprocedures"
				else if (args.Length >= 2 && args[1] == "updatestoredprocedures") {
					Console.WriteLine("Loading stored procedures for Profiles");
					// The cast throws InvalidCastException unless the factory returned the Cosmos
					// DB profile repository.
					var profileRepo = (ProfileRepositoryCosmosDB)VociTranscriptProcessor.Config.ProfileRepository;
					profileRepo.CreateOrReplaceStoredProcedures();
				}
				
				// TO SAVE A TEST PROFILE
				// Used for manual testing
				// "saveprofile"
				else if (args.Length >= 2 && args[1] == "saveprofile") {
					var profile = new Profile {
						Id = Guid.NewGuid(),
						TagCategories = new List<System.Guid>(),          // Categorizes this profile by topic(s)
						TargetingRules = new List<TargetingRule>(),       // Specifies when this profile should be updated by the Voice Analytics task
					};

					var tagCategory = new TagCategory("does this work");
					VociTranscriptProcessor.Config.ProfileRepository.AddTagCategory(tagCategory, "32769");
					// The profile has to be stored before the associations below, since each
					// association takes the saved profile object.
					VociTranscriptProcessor.Config.ProfileRepository.Add(profile, "32769");

					VociTranscriptProcessor.Config.ProfileRepository.AssociateTagCategoryToProfile(profile, tagCategory.Id, "32769");

					tagCategory = new TagCategory("a second one");
					VociTranscriptProcessor.Config.ProfileRepository.AddTagCategory(tagCategory, "32769");
					VociTranscriptProcessor.Config.ProfileRepository.AssociateTagCategoryToProfile(profile, tagCategory.Id, "32769");
				}

				// TO ADD SOME FIELDS TO A PROFILE
				// "updateprofile <profile-guid>"
				else if (args.Length >= 3 && args[1] == "updateprofile") {
					var profile = VociTranscriptProcessor.Config.ProfileRepository.Get(Guid.Parse(args[2]), "32769");
					// TranscriptionPercent 0.5 is a test value added to a new targeting rule that
					// has no filters.
					profile.TargetingRules.Add(new TargetingRule { TargetingRuleFilters = new List<TargetingRuleFilter>(), TranscriptionPercent = 0.5 });
					profile.TagCategories.Add(Guid.NewGuid());

					VociTranscriptProcessor.Config.ProfileRepository.Update(profile, "32769");

					// Fetch again for validation only
					profile = VociTranscriptProcessor.Config.ProfileRepository.Get(profile.Id, "32769");
					// FirstOrDefault returns Guid.Empty when the profile has no tag categories,
					// and the lookup below then uses that empty id.
					var tagId = profile.TagCategories.FirstOrDefault();

					// Tag working
					var tag = VociTranscriptProcessor.Config.ProfileRepository.GetTagCategory(tagId, "32769");
					// GetTagCategory may return null for a missing tag, and dereferencing it here
					// would throw NullReferenceException.
					tag.Profiles.Add(Guid.NewGuid());
					VociTranscriptProcessor.Config.ProfileRepository.UpdateTagCategory(tag, "32769");
					tag = VociTranscriptProcessor.Config.ProfileRepository.GetTagCategory(tagId, "32769");       // Just to verify it updated successfully
				}

				// TO DELETE A PROFILE
				// "deleteprofile <profile-guid>"
				else if (args.Length >= 3 && args[1] == "deleteprofile") {
					VociTranscriptProcessor.Config.ProfileRepository.Delete(Guid.Parse(args[2]), "32769");
				}

				// TO DELETE A TAG
				// "deletetag <tag-guid>"
				else if (args.Length >= 3 && args[1] == "deletetag") {
					VociTranscriptProcessor.Config.ProfileRepository.DeleteTagCategory(Guid.Parse(args[2]), "32769");
				}

				// TO REMOVE A TAG FROM A PROFILE
				// "removetag <profile-guid> <tag-guid>"
				else if (args.Length >= 4 && args[1] == "removetag") {
					var profile = VociTranscriptProcessor.Config.ProfileRepository.Get(Guid.Parse(args[2]), "32769");
					VociTranscriptProcessor.Config.ProfileRepository.RemoveTagCategoryFromProfile(profile, Guid.Parse(args[3]), "32769");
				}

				// TO DELETE AN INTERACTION
				// "deleteinteraction <interaction-ID> [company-ID]"
				else if (args.Length >= 3 && args[1] == "deleteinteraction") {
					(VociTranscriptProcessor.Config.InteractionRepository as InteractionRepositoryCosmosDB).DeleteById(args[2], args.Length >= 4 ? args[3] : null);
				}

				// TO DELETE ALL INTERACTIONS FOR A CONVERSATION
				// "deleteinteractionsbyconversation <company-ID> <conversation-ID>"
				else if (args.Length >= 4 && args[1] == "deleteinteractionsbyconversation") {
					// Query and delete both use args[2] as the company id, so only that company's
					// interactions are touched.
					var interactions = VociTranscriptProcessor.Config.InteractionRepository.Query(args[2], new InteractionQuery { ConversationId = args[3] });
					foreach (var interaction in interactions) {
						Console.WriteLine(string.Format("Deleting {0}", interaction.InteractionId));
						(VociTranscriptProcessor.Config.InteractionRepository as InteractionRepositoryCosmosDB).DeleteById(interaction.InteractionId.ToString(), args[2]);
					}
				}

				// TO DELETE ALL LEGACY INTERACTION
				// "deleteallcompanyinteraction <company-ID> "
				else if (args.Length >= 3 && args[1] == "deleteallcompanyinteraction") {
					// Every interaction the repository returns for this company is deleted one at
					// a time, and nothing asks for confirmation first.
					var interactions = VociTranscriptProcessor.Config.InteractionRepository.GetAll(args[2]);

					foreach (var interaction in interactions) {
						(VociTranscriptProcessor.Config.InteractionRepository as InteractionRepositoryCosmosDB).DeleteById(interaction.InteractionId.ToString(), args[2]);
					}
				}

				// Interaction query (does it find profiles?)
				else if (args.Length >= 3 && args[1] == "queryinteractions") {
					var interactions = VociTranscriptProcessor.Config.InteractionRepository.Query("32769", new InteractionQuery { ProfileId = args[2] });
					foreach (var interaction in interactions) {
						Console.WriteLine(string.Format("{0}", interaction.InteractionId));
					}
				}

				// Manual run of task
				else if (args.Length >= 2 && args[1] == "voiceanalyticsupdater") {
					var task = new VoiceAnalyticsUpdater(VociTranscriptProcessor.Config);
					// Without a third argument the updater runs with 0 as its id.
					task.ProcessVoiceAnalyticsProfiles(args.Length == 3 ? long.Parse(args[2]) : 0);
				}

				// Simulating job submission - upload blob to trigger job
				else if (args.Length >= 3 && args[1] == "uploadblob") {
					// The job record is saved before the blob is uploaded, so whatever the blob
					// triggers can already find the job by voiceAnalyticsJobId.
					using (var fileStream = File.OpenRead(args[2])) {
						var metadata = new Dictionary<string, string>();
						var collectionId = Guid.NewGuid().ToString();
						metadata.Add("recordingId", collectionId);
						var voiceAnalyticsJobId = Guid.NewGuid().ToString();
						metadata.Add("voiceAnalyticsJobId", voiceAnalyticsJobId);
						// numRecordings is "1" to match the single recording placed in the saved
						// job.
						metadata.Add("numRecordings", "1");

						RecordingMetadata recording = new RecordingMetadata {
							ConversationId = Guid.NewGuid().ToString(),
							StartTime = DateTime.UtcNow
						};

						var recordingList = new List<RecordingMetadata>();
						recordingList.Add(recording);

						VoiceAnalyticsJob.Save(VociTranscriptProcessor.GetBlobStorage(), voiceAnalyticsJobId, new VoiceAnalyticsJob() {
							CommandId = Guid.NewGuid().ToString(),
							Recordings = recordingList
						});
						// The blob name uses collectionId, which is also stored as the
						// "recordingId" metadata value.
						SaveBlobDevelopment("agentdata", "voice-analytics/" + collectionId,
							fileStream, "application/json", metadata);
						skipPause = true;
					}
				}

				// Remove ruleset
				else if (args.Length >= 3 && args[1] == "deleteruleset") {
					Guid ruleSetId = Guid.Parse(args[2]);
					RuleSet ruleSet = new RuleSet {
						RuleSetId = ruleSetId,
						CompanyId = 32769
					};
					// The delete only needs RuleSetId and CompanyId, so only those two fields are
					// filled in.
					VociTranscriptProcessor.Config.RuleSetRepository.Delete(ruleSet);
				}

				// Topic extraction (using SE service's keyphrases API)
				else if (args.Length >= 2 && args[1] == "topicextract") {
					List<string> topics = VociTranscriptProcessor.Config.TopicExtractor.GetKeyPrases("This is a super duper test of the topic extractor.").Result;
				}

				// Generate a fake job for testing cleanup
				else if (args.Length >= 2 && args[1] == "testcleanup") {
					// Job done, too - delete it
					VoiceAnalyticsFunctions.DeleteBlobsOlderThan("voice-analytics", "webjob-commands/", DateTime.UtcNow.AddDays(-1));

					// Job terminated midway through - remove old collections, analysis files and recordings
					VoiceAnalyticsFunctions.DeleteBlobsOlderThan("agentdata", "voice-analytics/", DateTime.UtcNow.AddDays(-5));
					// Thresholds here are 1 day for finished command blobs and 5 days for
					// leftovers from jobs that stopped partway.
					VoiceAnalyticsFunctions.DeleteBlobsOlderThan("voice-analytics", "voci-transcripts/", DateTime.UtcNow.AddDays(-5));
				}

				// Change rest endpoint
				else if (args.Length >= 3 && args[1] == "RestEndpoint") {					
					// Only this process and the RestApi it uses are changed; skipPause lets the
					// host start with the new endpoint.
					Environment.SetEnvironmentVariable("RESTEndpoint", args[2]);
					VociTranscriptProcessor.Config.RestApi = new RestAPI(args[2], ConfigurationManager.AppSettings["CloudAgentCredentials"]);
					skipPause = true;
				}

				else {
					Console.WriteLine("Invalid debug command: " + args.ElementAtOrDefault(1));
				}

				// Commands that set skipPause continue into RunAndBlock; every other command exits
				// here once Enter is pressed.
				if (!skipPause) {
					Console.WriteLine("Finished running debug arguments.  Press Enter to exit.");
					Console.ReadLine();
					Environment.Exit(0);
				}
			}
			
			host.RunAndBlock();
		}

		/// <summary>
		/// For devlopment.  Saving blobs locally has to be done a special way
		/// </summary>
		/// <param name="container"></param>
		/// <param name="name"></param>
		/// <param name="dataStream"></param>
		/// <param name="contentType"></param>
		/// <param name="metadata"></param>
		public static void SaveBlobDevelopment(string container, string name, Stream dataStream, string contentType, IDictionary<string, string> metadata) {
			// Local storage goes through the emulator account, while other environments build a
			// client for the account named in settings using its base64 key.
			CloudBlobClient blobStorage;
			if (Environment.GetEnvironmentVariable("AzureWebJobsStorage") == "UseDevelopmentStorage=true") {
				blobStorage = CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient();
			} else {
				blobStorage = new CloudBlobClient(
					new Uri("https://" + ConfigurationManager.AppSettings["DefaultAzureStorageAccount"] + ".blob.core.windows.net"),
					new StorageCredentials(ConfigurationManager.AppSettings["DefaultAzureStorageAccount"], Convert.FromBase64String(ConfigurationManager.AppSettings["DefaultAzureStorageKey"])));
			}

			blobStorage.GetContainerReference(container).CreateIfNotExists();
			CloudBlockBlob blob = blobStorage.GetContainerReference(container).GetBlockBlobReference(name);
			if (contentType != null) {
				blob.Properties.ContentType = contentType;
			}
			// Metadata.Add throws if a key already exists on the blob reference.
			if (metadata != null && metadata.Any()) {
				foreach (var kvp in metadata)
					blob.Metadata.Add(kvp.Key, kvp.Value);
			}

			blob.UploadFromStream(dataStream);
		}
	}
}
