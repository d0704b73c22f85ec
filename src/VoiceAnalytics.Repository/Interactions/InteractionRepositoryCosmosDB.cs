using System;

namespace VoiceAnalytics.Repository.Interactions
{
    public class InteractionRepositoryCosmosDB
    {
        public void DeleteById(string id, string companyId) => throw new NotImplementedException("issue 3: Cosmos DB repositories");
    }
}
