/*
 * Turns a Genesys transcript result into stored interactions. It takes the first transcript,
 * builds an interaction for every recording metadata entry, and adds or updates each one in the
 * interaction repository. GetTranscriptData fetches that result from a URL and deserializes it.
 * The config passed to the constructor supplies the repositories and topic extractor used
 * throughout.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using TranscriptionDataProcessor.Interfaces;
using TranscriptionDataProcessor.Models.Platforms.Genesys;
using TranscriptionDataProcessor.Models.Transcript;
using TranscriptionDataProcessor.Parsers;
using TranscriptionDataProcessor.Processors;
using TranscriptionDataProcessor.Utilities;
using CydeTroWeb.Common;
using Microsoft.Azure.WebJobs;
using VoiceAnalytics.Repository;

namespace WebJob
{
    public class GenesysTranscriptProcessor
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(GenesysTranscriptProcessor));
        private readonly WebJobConfig Config;

        public GenesysTranscriptProcessor(WebJobConfig config)
        {
            Config = config;
        }

        public async Task GenesysTranscriptToInteraction(GenesysTranscriptResult genesysTranscriptResult, List<RecordingMetadata> recordingMetadata)
        {
            // Only the first transcript is used. When the list is null or empty, the method logs
            // an error and stores nothing.
            var genesysTranscript = genesysTranscriptResult.Transcripts?.FirstOrDefault();
            if (genesysTranscript == null)
            {
                logger.Error($"Transcripts missing from Conversation: {genesysTranscriptResult.ConversationId} CommunicationId: {genesysTranscriptResult.CommunicationId}");
                return;
            }

            var genesysTranscriptParser = new GenesysTranscripts();
            var genesysSentimentParser = new GenesysSentiments();

            // Rule sets and existing interactions are looked up once, keyed by the first metadata
            // entry's customer and recording, so every entry is treated as belonging to them. An
            // empty metadata list throws from First().
            var ruleSets = Config.RuleSetRepository.GetAll(recordingMetadata.First().CustomerId);
            var interactionsRecordingId = Config.InteractionRepository.Get(recordingMetadata.First().RecordingId, recordingMetadata.First().CustomerId).ToList();
            var interactionProcessor = new InteractionProcessor();
            foreach (var metadata in recordingMetadata)
            {
                var interaction = await interactionProcessor.Generate(metadata, genesysTranscript, genesysTranscriptParser, genesysSentimentParser, Config.TopicExtractor, ruleSets);
                // The existing interactions fetched above decide whether this entry is updated in
                // place or added as new.
                if (VoiceAnalyticsFunctions.HasInteraction(interactionsRecordingId, metadata))
                    Config.InteractionRepository.Update(interaction);
                else
                    Config.InteractionRepository.Add(interaction);
            }
        }

        public GenesysTranscriptResult GetTranscriptData(string transcriptUrl)
        {
            string transcriptData = string.Empty;

            // The download is synchronous and blocks the caller; the whole body is then parsed as
            // one JSON result.
            using (WebClient webClient = new WebClient())
            {
                transcriptData = webClient.DownloadString(transcriptUrl);
            }

            return JsonConvert.DeserializeObject<GenesysTranscriptResult>(transcriptData);            
        }
    }
}
