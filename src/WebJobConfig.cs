/*
 * Holds storage credentials, service settings and optional injected services, and builds storage,
 * table and queue clients from the account name and key. Blob storage prefers an assigned
 * BlobStorage instance, while table and queue services are created anew on each call.
 */
using System;
using CydeTroWeb.Common;
using DataServiceConnection;
using TranscriptionDataProcessor.Interfaces;
using VoiceAnalytics.Repository;
using VoiceAnalytics.Repository.Interfaces;

namespace WebJob
{
    public class WebJobConfig
    {
        public string AzureStorageAccount { get; set; }
        /// <summary>
        /// The key is kept as raw bytes and passed unchanged to every service constructor.
        /// </summary>
        public byte[] AzureStorageKey { get; set; }
        public string VociAuthorizationToken { get; set; }
        public string VociCallBackURL { get; set; }

        public IBlobStorage BlobStorage { get; set; }
        public IInteractionRepository InteractionRepository { get; set; }
        public IRuleSetRepository RuleSetRepository { get; set; }
        public IProfileRepository ProfileRepository { get; set; }
        public IRestAPI RestApi { get; set; }
        public ITopicExtractionProcessor TopicExtractor { get; set; }

        public IBlobStorage GetBlobStorage() => BlobStorage ?? new BlobService(AzureStorageAccount, AzureStorageKey);

        public ITableService GetTableService() => new TableService(AzureStorageAccount, AzureStorageKey);

        /// <summary>
        /// When AzureWebJobsEnv equals Development, the queue comes from
        /// QueueService.DevelopmentQueue and the account credentials go unused.
        /// </summary>
        public IMessageQueue GetMessageQueue() => Environment.GetEnvironmentVariable("AzureWebJobsEnv") == "Development"
                ? QueueService.DevelopmentQueue()
                : new QueueService(AzureStorageAccount, AzureStorageKey);

    }
}
