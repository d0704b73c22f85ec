/*
 * Starts the web job host against local storage and checks, end to end, how recordings reach it
 * and become stored interactions. The recordings arrive as uploaded blobs, as debug commands, or
 * as queue messages on "voice-analytics-transcript". Each test builds its own state with the
 * helpers below: recordings, saved transcripts, pending agent commands and saved jobs. It then
 * starts a WebJobProcess and polls with Local.WaitFor until the expected interactions, completed
 * commands or log lines appear. The asserts run only after the host has done its work, and they
 * read the results back from blobs, tables and the interaction repository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CydeTroWeb.Common;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TranscriptionDataProcessor.Models.Enums;
using TranscriptionDataProcessor.Models.Platforms.Voci;
using TranscriptionDataProcessor.Models.Transcript;
using TranscriptionDataProcessor.Utilities;
using VoiceAnalytics.Repository;
using WebJob.VociProcessor;
using Xunit;

namespace WebJob.Tests
{
    /// <summary>
    /// Recordings turned into interactions by the host: uploaded blobs and queue messages.
    /// </summary>
    public class TranscriptJobsTests
    {
        private readonly RepositoryFactory repositories = Local.Repositories();
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own six-digit customer
        /// id, from 100000 to 999998 because the upper bound of Next is exclusive.
        /// </summary>
        private readonly string company = new Random().Next(100000, 999999).ToString();

        /// <summary>
        /// Every call makes fresh recording and conversation ids, with Ann as agent and Bob as
        /// consumer, and a span from fromSeconds to toSeconds; the defaults give a 0 to 0 span.
        /// </summary>
        private RecordingMetadata Recording(string downloadUrl = null, int fromSeconds = 0, int toSeconds = 0) => new RecordingMetadata
        {
            RecordingId = Guid.NewGuid().ToString(),
            ConversationId = Guid.NewGuid().ToString(),
            CustomerId = company,
            StartTime = DateTime.UtcNow,
            DownloadURL = downloadUrl,
            Speakers = new List<Speaker> { new Speaker { Name = "Ann", SpokenBy = SpokenBy.Agent }, new Speaker { Name = "Bob", SpokenBy = SpokenBy.Consumer } },
            RecordingTimeSpan = new ConversationTimeSpan { Start = TimeSpan.FromSeconds(fromSeconds), End = TimeSpan.FromSeconds(toSeconds) }
        };

        /// <summary>
        /// Returns the path of a new temp file holding the text, so a host command or a file URI
        /// can point at it.
        /// </summary>
        private static string TextFile(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// Builds a transcript with one utterance per line, timed two seconds apart with one-second
        /// lengths and alternating channels; two lines give 0–1 on channel 0 and 2–3 on channel 1.
        /// Each line is split on spaces into word events, and the transcript is stored under the
        /// recording id before the host starts.
        /// </summary>
        private static void SaveTranscript(string recordingId, params string[] lines)
        {
            var transcript = new VociTranscriptResult { Requestid = recordingId };
            for (int i = 0; i < lines.Length; i++)
                transcript.Utterances.Add(new VociUtterance
                {
                    Start = i * 2, End = i * 2 + 1, Metadata = new VociUtteranceMetadata { Channel = i % 2 }, Sentiment = "Neutral",
                    Events = lines[i].Split(' ').Select(w => new VociEvent { Word = w }).ToList()
                });
            new VociTranscriptProcessor().SaveVociTranscript(transcript, recordingId);
        }

        private static string AddAgentCommand()
        {
            string id = Guid.NewGuid().ToString();
            // The command starts as "pending"; Completed later waits for the host to move it to
            // "complete".
            Local.AgentCommands().Execute(TableOperation.Insert(new AgentCommand { PartitionKey = id, RowKey = "", Status = "pending" }));
            return id;
        }

        /// <summary>
        /// Single throws unless exactly one row has this partition key, so a missing or duplicated
        /// command fails the test instead of reading as incomplete.
        /// </summary>
        private static bool Completed(string agentCommandId) =>
            Local.AgentCommands().CreateQuery<AgentCommand>().Where(c => c.PartitionKey == agentCommandId).ToList().Single().Status == "complete";

        /// <summary>
        /// Stores a job that links the agent command to its recordings; the tests below find it
        /// again as the blob "webjob-commands/" + jobId in the "voice-analytics" container.
        /// </summary>
        private static string SaveJob(string agentCommandId, params RecordingMetadata[] recordings)
        {
            string jobId = Guid.NewGuid().ToString();
            VoiceAnalyticsJob.Save(VociTranscriptProcessor.GetBlobStorage(), jobId, new VoiceAnalyticsJob { CommandId = agentCommandId, Recordings = recordings });
            return jobId;
        }

        private static void Send(string command, params RecordingMetadata[] recordings)
        {
            // The recordings are serialized to a JSON string and placed inside the message as a
            // string value, not as a nested array.
            var message = new JObject { { "command", command }, { "recordingMetadata", JsonConvert.SerializeObject(recordings) } };
            Local.Queue("voice-analytics-transcript").AddMessage(new CloudQueueMessage(message.ToString()));
        }

        private List<Interaction> Interactions(string recordingId) =>
            repositories.GetInteractionRepository().Get(recordingId, null).ToList();

        [Fact]
        public void UploadBlob_TranscribesTheRecordingAndCompletesItsJob()
        {
            // This snapshot of the existing blobs under "voice-analytics/" lets Except pick out
            // the one blob the upload adds.
            var before = VociTranscriptProcessor.GetBlobStorage().ListBlobs("agentdata", "voice-analytics/").ToList();
            using (var host = new WebJobProcess("debug", "uploadblob", TextFile("hello there\nmy refund please\n")))
            {
                string name = null;
                // The assignment inside the condition keeps the blob name the moment it appears,
                // and the recording id is that name without the prefix.
                Local.WaitFor(() => (name = VociTranscriptProcessor.GetBlobStorage().ListBlobs("agentdata", "voice-analytics/").Except(before).FirstOrDefault()) != null, 60, () => host.Output);
                string recordingId = name.Substring("voice-analytics/".Length);

                // Both conditions must hold together: the interaction is stored and no job for the
                // recording is left, which means the job has been completed and removed.
                Local.WaitFor(() => Interactions(recordingId).Any() && !VoiceAnalyticsJob.FindAll(VociTranscriptProcessor.GetBlobStorage(), recordingId).Any(), 90, () => host.Output);
                // Once the upload is processed, the uploaded audio blob holds only the text
                // "stubbed out".
                Assert.Equal("stubbed out", Local.ReadBlob("agentdata", name));
                // The full transcript is kept apart under "voci-transcripts/" in the
                // "voice-analytics" container.
                Assert.Contains("my refund please", Local.ReadBlob("voice-analytics", "voci-transcripts/" + recordingId));
                Assert.Equal("my refund please", Interactions(recordingId).Single().Utterances[1].Text);
            }
        }

        [Fact]
        public void MixedAudioUpload_GivesAnInteractionPerSelectionAndLaterOnlyAStub()
        {
            var first = Recording(null, 0, 2);
            var second = Recording(null, 2, 60);
            var whole = Recording(null, 0, 60);
            // All three selections share one recording id, so they cover one audio blob and differ
            // only in their spans: 0–2, 2–60 and the whole 0–60.
            second.RecordingId = whole.RecordingId = first.RecordingId;
            var blob = Local.Blob("agentdata", "voice-analytics/" + first.RecordingId);
            blob.Container.CreateIfNotExists();
            void upload(string text, params RecordingMetadata[] selected)
            {
                // The selections travel in the blob's metadata under the mixed audio key, as
                // {"selectedRecordings": [...]}, and they are set before each upload.
                blob.Metadata[RecordingMetadata.MixedAudioKey] = JsonConvert.SerializeObject(new { selectedRecordings = selected });
                blob.UploadText(text);
            }
            using (var host = new WebJobProcess())
            {
                upload("hello there how are you today\nmy refund please\nthanks\n", first, second);
                // One upload with two selections gives two interactions, and the audio is replaced
                // by the stub.
                Local.WaitFor(() => Interactions(first.RecordingId).Count == 2 && blob.DownloadText() == "stubbed out", 90, () => host.Output);

                // Uploading the same selections again is replaced by the stub as well, but the
                // count stays at 2, so no duplicate interactions are made.
                upload("the same audio again", first, second);
                Local.WaitFor(() => blob.DownloadText() == "stubbed out", 60, () => host.Output);
                Assert.Equal(2, Interactions(first.RecordingId).Count);

                // A new span on the same recording adds a third interaction. Its three utterances,
                // asserted below, show that it is built from the first upload's transcript and not
                // from this one-line text.
                upload("the same audio for the whole call", whole);
                Local.WaitFor(() => Interactions(first.RecordingId).Count == 3, 90, () => host.Output);
            }
            // Sorting by start and then by end gives 0–2, 0–60, 2–60: the first selection has one
            // utterance, the whole call has three and the second selection has the last two.
            var interactions = Interactions(first.RecordingId).OrderBy(i => i.RecordingTimeSpan.Start).ThenBy(i => i.RecordingTimeSpan.End).ToList();
            Assert.Equal("hello there how are you today", interactions[0].Utterances.Single().Text);
            Assert.Equal(3, interactions[1].Utterances.Count);
            Assert.Equal(new[] { "my refund please", "thanks" }, interactions[2].Utterances.Select(u => u.Text));
        }

        [Fact]
        public void ProcessTranscript_StoresTheInteractionAndCompletesTheWaitingJob()
        {
            var recording = Recording();
            SaveTranscript(recording.RecordingId, "hello how can I help", "my refund is late");
            string agentCommand = AddAgentCommand();
            string jobId = SaveJob(agentCommand, recording);
            // The transcript, the command, the job and the message all exist before the host
            // starts, so the host finds the message as soon as it runs.
            Local.Queue("voice-analytics-transcript").AddMessage(new CloudQueueMessage(RecordingMetadata.ProcessTranscriptMessage(new List<RecordingMetadata> { recording })));

            using (var host = new WebJobProcess())
                Local.WaitFor(() => Completed(agentCommand), 90, () => host.Output);

            // The result for the command is posted to the "agentdata" blob named after the command
            // id. It holds a success flag and one data entry per recording.
            var posted = JObject.Parse(Local.ReadBlob("agentdata", agentCommand));
            Assert.True((bool)posted["success"]);
            Assert.Equal(recording.RecordingId, (string)posted["data"].Single()["RecordingId"]);
            Assert.Contains("refund", Interactions(recording.RecordingId).Single().KeyPhrases);
            // After completion, the job blob is gone.
            Assert.False(Local.Blob("voice-analytics", "webjob-commands/" + jobId).Exists());
        }

        [Fact]
        public void ProcessRecordingUrl_TranscribesOnlyWithoutATranscriptAndIgnoresARedelivery()
        {
            var transcribed = Recording(new Uri(TextFile("please cancel my order\n")).AbsoluteUri);
            // This recording's URL is never downloaded, because its transcript is already stored;
            // its interaction comes from SaveTranscript alone.
            var stored = Recording("http://127.0.0.1:8090/no-such-recording");
            SaveTranscript(stored.RecordingId, "already transcribed");

            using (var host = new WebJobProcess())
            {
                Send("processRecordingUrl", transcribed);
                Send("processRecordingUrl", stored);
                Local.WaitFor(() => Interactions(transcribed.RecordingId).Any() && Interactions(stored.RecordingId).Any(), 90, () => host.Output);
                // Delivering the first message again logs that the interaction already exists, and
                // the Single asserts below prove that no second interaction was stored.
                Send("processRecordingUrl", transcribed);
                Local.WaitFor(() => host.Output.Contains("Interaction already exists or nothing to download for Recording Id: " + transcribed.RecordingId), 60, () => host.Output);
            }
            Assert.Equal("please cancel my order", Interactions(transcribed.RecordingId).Single().Utterances.Single().Text);
            Assert.Equal("already transcribed", Interactions(stored.RecordingId).Single().Utterances.Single().Text);
        }

        [Fact]
        public void ProcessRecordings_PostsTheExistingInteractionsAtOnce()
        {
            var analysed = Recording();
            // Only the first recording already has an interaction; the second has none and no
            // transcript.
            repositories.GetInteractionRepository().Add(new Interaction { InteractionId = Guid.NewGuid(), RecordingId = analysed.RecordingId, CustomerId = company });
            string agentCommand = AddAgentCommand();
            Local.Queue("voice-analytics-transcript").AddMessage(new CloudQueueMessage(
                RecordingMetadata.ProcessRecordings(new List<RecordingMetadata> { analysed, Recording() }, agentCommand)));

            using (var host = new WebJobProcess())
                Local.WaitFor(() => Completed(agentCommand), 60, () => host.Output);

            var posted = JObject.Parse(Local.ReadBlob("agentdata", agentCommand));
            Assert.Equal(analysed.RecordingId, (string)posted["data"].Single()["RecordingId"]);
            // No job blob mentions the command, so the result was posted at once instead of
            // through a saved job.
            Assert.DoesNotContain(VociTranscriptProcessor.GetBlobStorage().ListBlobs("voice-analytics", "webjob-commands/"),
                b => Local.ReadBlob("voice-analytics", b).Contains(agentCommand));
        }

        [Fact]
        public void DownloadGenesysTranscript_StoresInteractionsAndAFailedDownloadLeavesTheJob()
        {
            // A Genesys-style transcript has an internal phrase and an external phrase, and a
            // sentiment of -0.5 on the external phrase at index 1.
            string transcript = TextFile(new JObject
            {
                { "conversationId", "c1" },
                { "transcripts", new JArray(new JObject
                    {
                        { "phrases", JArray.FromObject(new[]
                            {
                                new { text = "hello how can I help", startTimeMs = 1000, participantPurpose = "internal" },
                                new { text = "my refund is late", startTimeMs = 3000, participantPurpose = "external" }
                            }) },
                        { "analytics", new JObject { { "sentiment", JArray.FromObject(new[] { new { participant = "external", phraseIndex = 1, sentiment = -0.5 } }) } } }
                    }) }
            }.ToString());
            // This file URI points at a temp path that was never created, so its download fails.
            var failing = Recording(new Uri(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).AbsoluteUri);
            string failingJob = SaveJob(AddAgentCommand(), failing);
            // A copy of the failing job taken before the host runs, used to prove later that a
            // failed download leaves the job exactly as it was.
            string untouched = Local.Blob("voice-analytics", "webjob-commands/" + failingJob).DownloadText();
            var recording = Recording(new Uri(transcript).AbsoluteUri);
            string agentCommand = AddAgentCommand();
            SaveJob(agentCommand, recording);

            using (var host = new WebJobProcess())
            {
                Send("downloadGenesysTranscript", failing);
                Send("downloadGenesysTranscript", recording);
                // Only the good command is awaited. The failing message goes first, so by the time
                // this command completes, the failing one has been tried.
                Local.WaitFor(() => Completed(agentCommand), 90, () => host.Output);
            }
            var interaction = Interactions(recording.RecordingId).Single();
            // Speakers follow participantPurpose: internal maps to the agent Ann and external to
            // the consumer Bob.
            Assert.Equal(new[] { "Ann", "Bob" }, interaction.Utterances.Select(u => u.Speaker));
            Assert.Equal(-0.5, interaction.Sentiment.Consumer);
            Assert.Equal(untouched, Local.Blob("voice-analytics", "webjob-commands/" + failingJob).DownloadText());
            Assert.Empty(Interactions(failing.RecordingId));
        }

        [Fact]
        public void SaveTranscript_LooksTheRecordingUpAndNeedsARequestId()
        {
            string requestId = Guid.NewGuid().ToString();

            // With a request id, the savetranscript debug command creates exactly one job for that
            // id.
            Local.Run("debug", "savetranscript", requestId);

            Assert.Single(VoiceAnalyticsJob.FindAll(VociTranscriptProcessor.GetBlobStorage(), requestId));
            // Without a request id the command is rejected, and Local.Run returns the output that
            // names it as invalid.
            Assert.Contains("Invalid debug command: savetranscript", Local.Run("debug", "savetranscript"));
        }
    }
}
