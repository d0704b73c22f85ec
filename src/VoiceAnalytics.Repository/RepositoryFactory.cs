using System;
using System.Collections.Specialized;
using Microsoft.Azure.Documents.Client;
using VoiceAnalytics.Repository.Interactions;
using VoiceAnalytics.Repository.Interfaces;
using VoiceAnalytics.Repository.Profiles;
using VoiceAnalytics.Repository.RuleSets;

namespace VoiceAnalytics.Repository
{
    /// <summary>
    /// The Cosmos DB repositories of the database that the CosmosDBEndpoint, CosmosDBKey and CosmosDBDatabase
    /// settings name. They share one client; nothing is sent before a repository is first used.
    /// </summary>
    public class RepositoryFactory
    {
        private readonly InteractionRepositoryCosmosDB interactions;
        private readonly RuleSetRepositoryCosmosDB ruleSets;
        private readonly ProfileRepositoryCosmosDB profiles;

        public RepositoryFactory(NameValueCollection settings)
        {
            var client = new DocumentClient(new Uri(settings["CosmosDBEndpoint"]), settings["CosmosDBKey"],
                new ConnectionPolicy { ConnectionMode = ConnectionMode.Gateway });
            string databaseId = settings["CosmosDBDatabase"];
            interactions = new InteractionRepositoryCosmosDB(client, databaseId);
            ruleSets = new RuleSetRepositoryCosmosDB(client, databaseId);
            profiles = new ProfileRepositoryCosmosDB(client, databaseId);
        }

        public IInteractionRepository GetInteractionRepository() => interactions;
        public IRuleSetRepository GetRuleSetRepository() => ruleSets;
        public IProfileRepository GetProfileRepository() => profiles;
    }
}
