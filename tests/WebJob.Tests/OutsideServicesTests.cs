using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using TranscriptionDataProcessor.Models.Transcript;
using TranscriptionDataProcessor.Processors;
using VoiceAnalytics.Repository;
using Xunit;

namespace WebJob.Tests
{
    /// <summary>
    /// The jobs that call Voci, the CloudAgent REST API and the key-phrase service.
    /// </summary>
    public class OutsideServicesTests
    {
        private readonly RepositoryFactory repositories = Local.Repositories();

        private static string UploadVoci(params string[] settingOverride)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "Thank you for calling\nMy phone is broken\n");
            string output = settingOverride.Length == 0
                ? Local.Run("debug", "uploadvoci", file, "1")
                : Local.RunWithSetting(settingOverride[0], settingOverride[1], "debug", "uploadvoci", file);
            return output;
        }

        private static string RequestId(string output) => Regex.Match(output, "Request ID: (\\S+)").Groups[1].Value;

        [Fact]
        public void UploadVoci_SavesTheRequestMetadataAndNothingWithAWrongToken()
        {
            string requestId = RequestId(UploadVoci());
            var saved = JArray.Parse(Local.ReadBlob("voice-analytics", "request-metadata/" + requestId));
            Assert.Equal(requestId, (string)saved[0]["RecordingId"]);

            string refused = UploadVoci("VociApiToken", "wrong-token");
            Assert.Contains("File transcribe failed: ERROR: ", refused);
            Assert.DoesNotContain("Request ID", refused);
        }

        [Fact]
        public void GetTranscript_PrintsTheTranscriptOrReportsAnUnknownId()
        {
            string requestId = RequestId(UploadVoci());

            string output = Local.Run("debug", "gettranscript", requestId);

            Assert.Contains("channel 0: Thank you for calling", output);
            Assert.Contains("channel 1: My phone is broken", output);
            Assert.Contains("Error getting transcript.", Local.Run("debug", "gettranscript", Guid.NewGuid().ToString()));
        }

        [Fact]
        public void DeleteTranscript_MakesALaterGetTranscriptFail()
        {
            string requestId = RequestId(UploadVoci());

            Assert.DoesNotContain("Error deleting transcript.", Local.Run("debug", "deletetranscript", requestId));

            Assert.Contains("Error getting transcript.", Local.Run("debug", "gettranscript", requestId));
        }

        [Fact]
        public void TopicExtract_GetsKeyPhrasesOfTheTextFromTheService()
        {
            Assert.Contains("Finished running debug arguments.", Local.Run("debug", "topicextract"));

            var phrases = new TopicExtractionProcessor("local-text-analytics-key").GetKeyPrases("The refund for my broken phone").Result;
            Assert.Contains("refund", phrases);
            Assert.Contains("phone", phrases);
            Assert.Empty(new TopicExtractionProcessor("wrong-key").GetKeyPrases("The refund for my broken phone").Result);
        }

        private Profile AddTargetingProfile()
        {
            var profile = new Profile { Id = Guid.NewGuid(), TargetDataConnectionGroupId = new Random().Next(1000000, 9999999) };
            repositories.GetProfileRepository().Add(profile, "32769");
            return profile;
        }

        private static JObject ProfileMetadata(Profile profile) =>
            JObject.Parse(Local.ReadBlob("voice-analytics", "profile-metadata/" + profile.TargetDataConnectionGroupId));

        [Fact]
        public void VoiceAnalyticsUpdater_LeavesAPendingCommandAndSendsTheBookmarkOfAFinishedOne()
        {
            var profile = AddTargetingProfile();
            string dcg = profile.TargetDataConnectionGroupId.ToString();

            Local.Run("debug", "voiceanalyticsupdater", dcg);
            var first = ProfileMetadata(profile);
            Assert.Equal(profile.Id, first["profileIds"].Single().ToObject<Guid>());
            Assert.NotNull((string)first["commandId"]);

            Local.Run("debug", "voiceanalyticsupdater", dcg);
            Assert.Equal((string)first["commandId"], (string)ProfileMetadata(profile)["commandId"]);

            Thread.Sleep(3500);
            Local.Run("debug", "voiceanalyticsupdater", dcg);
            var third = ProfileMetadata(profile);
            Assert.NotEqual((string)first["commandId"], (string)third["commandId"]);
            Assert.StartsWith(dcg + ":", (string)third["bookmark"]);
        }

        [Fact]
        public void UpdaterTimer_SendsTheRequestOfEachTargetedGroupToTheRestEndpointSetLast()
        {
            var profile = AddTargetingProfile();
            VoiceAnalyticsFunctions.RunVoiceAnalyticsUpdater(null);
            Assert.NotNull((string)ProfileMetadata(profile)["commandId"]);

            var requests = new List<string>();
            var listener = new HttpListener();
            string endpoint = "http://127.0.0.1:" + new Random().Next(20000, 30000) + "/OtherREST/";
            listener.Prefixes.Add(endpoint);
            listener.Start();
            var answering = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    requests.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                    var body = Encoding.UTF8.GetBytes("{\"commandId\":\"" + Guid.NewGuid() + "\"}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true };
            answering.Start();
            var other = AddTargetingProfile();
            using (var host = new WebJobProcess("debug", "RestEndpoint", endpoint))
                Local.WaitFor(() => host.Output.Contains("Job host started"), 60, () => host.Output);
            try
            {
                Environment.SetEnvironmentVariable("RESTEndpoint", endpoint);
                VoiceAnalyticsFunctions.RunVoiceAnalyticsUpdater(null);
            }
            finally
            {
                Environment.SetEnvironmentVariable("RESTEndpoint", Local.RestEndpoint);
                listener.Stop();
            }
            Assert.Contains("POST /OtherREST//DataConnectionGroups/" + other.TargetDataConnectionGroupId, requests);
        }
    }
}
