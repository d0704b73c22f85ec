using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CydeTroWeb.Common;
using DataServiceConnection;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Queue;
using Newtonsoft.Json.Linq;
using TranscriptionDataProcessor.Utilities;
using WebJob.VociProcessor;
using Xunit;

namespace WebJob.Tests
{
    public class HostAndStorageTests
    {
        private static BlobService Blobs() =>
            new BlobService("devstoreaccount1", Local.Storage.Credentials.ExportKey());

        [Fact]
        public void Host_HandsQueueMessagesAndNewBlobsToTheirFunctions()
        {
            using (var host = new WebJobProcess())
            {
                Local.Queue("voice-analytics-transcript").AddMessage(new CloudQueueMessage("{\"command\":\"noSuchCommand\"}"));
                string name = Guid.NewGuid().ToString();
                Local.WriteBlob("agentdata", "voice-analytics/" + name, "no metadata");

                Local.WaitFor(() => host.Output.Contains("Uploaded media does not contain valid metadata for " + name)
                    && host.Output.Contains("Executed 'VoiceAnalyticsFunctions.ProcessQueueuMessage' (Succeeded"), 90, () => host.Output);
                Assert.Contains("Executed 'ProcessVoiceRecording' (Succeeded", host.Output);
                Local.WaitFor(() => Local.Queue("voice-analytics-transcript").PeekMessage() == null, 30);
            }
        }

        [Fact]
        public void DeleteBlobsOlderThan_DeletesOnlyBlobsWrittenBeforeTheCutOff()
        {
            VociTranscriptProcessor.Config = new WebJobConfig { AzureStorageAccount = "devstoreaccount1", AzureStorageKey = Local.Storage.Credentials.ExportKey() };
            string prefix = "cleanup-" + Guid.NewGuid() + "/";
            Local.WriteBlob("voice-analytics", prefix + "old", "old");
            Thread.Sleep(1500);
            DateTime cutOff = DateTime.UtcNow;
            Thread.Sleep(1500);
            Local.WriteBlob("voice-analytics", prefix + "new", "new");

            VoiceAnalyticsFunctions.DeleteBlobsOlderThan("voice-analytics", prefix, cutOff);

            Assert.False(Local.Blob("voice-analytics", prefix + "old").Exists());
            Assert.True(Local.Blob("voice-analytics", prefix + "new").Exists());
        }

        [Fact]
        public void TestCleanupAndTheCleanupTimer_KeepBlobsNewerThanTheirLimit()
        {
            string job = "webjob-commands/" + Guid.NewGuid(), request = "request-metadata/" + Guid.NewGuid();
            Local.WriteBlob("voice-analytics", job, "{}");
            Local.WriteBlob("voice-analytics", request, "[]");
            Local.WriteBlob("agentdata", "voice-analytics/" + Guid.NewGuid(), "kept");

            string output = Local.Run("debug", "testcleanup");
            Local.Repositories();
            VoiceAnalyticsFunctions.VoiceAnalyticsCleanup(null);

            Assert.Contains("Finished running debug arguments.", output);
            Assert.True(Local.Blob("voice-analytics", job).Exists());
            Assert.True(Local.Blob("voice-analytics", request).Exists());
        }

        [Fact]
        public void SendRecordings_QueuesTheRecordingAndTheHostSavesItsJob()
        {
            string url = "http://127.0.0.1:8090/recordings/" + Guid.NewGuid();
            using (var host = new WebJobProcess("debug", "sendrecordings", url))
            {
                Local.WaitFor(() => Blobs().ListBlobs("voice-analytics", "webjob-commands/")
                    .Any(b => Local.ReadBlob("voice-analytics", b).Contains(url)), 90, () => host.Output);
                Assert.Contains("Processing conversations for command", host.Output);
            }
        }

        [Fact]
        public void UnknownDebugCommand_IsReported()
        {
            Assert.Contains("Invalid debug command: nosuchcommand", Local.Run("debug", "nosuchcommand"));
        }

        [Fact]
        public void SaveBlob_WithAStaleETagFailsWith412AndAFreshOneHandsBackTheNewETag()
        {
            var blobs = Blobs();
            string name = "etag-" + Guid.NewGuid();
            string first = null;
            blobs.SaveBlob("voice-analytics", name, 1, new MemoryStream(new byte[] { 1 }), "text/plain", ref first);
            string second = first;
            blobs.SaveBlob("voice-analytics", name, 1, new MemoryStream(new byte[] { 2 }), "text/plain", ref second);
            Assert.NotEqual(first, second);

            string stale = first;
            var error = Assert.Throws<StorageException>(() =>
                blobs.SaveBlob("voice-analytics", name, 1, new MemoryStream(new byte[] { 3 }), "text/plain", ref stale));
            Assert.Equal(412, error.RequestInformation.HttpStatusCode);
            Assert.Equal(second, blobs.GetBlob("voice-analytics", name, new MemoryStream()));
        }

        [Fact]
        public void ProfileMetadataUpdate_MergesTheRecordingIntoTheStoredMetadata()
        {
            string dcgId = Guid.NewGuid().ToString();
            Assert.Null(ProfileMetadata.Update(Blobs(), dcgId, new JObject { { "commandId", "c2" } }));
            ProfileMetadata.Save(Blobs(), dcgId, new JObject { { "bookmark", "b1" }, { "commandId", "c1" } });
            ProfileMetadata.Update(Blobs(), dcgId, new JObject { { "commandId", "c2" } });
            var stored = ProfileMetadata.Get(Blobs(), dcgId, out string eTag);
            Assert.Equal("b1", (string)stored["bookmark"]);
            Assert.Equal("c2", (string)stored["commandId"]);
        }
    }
}
