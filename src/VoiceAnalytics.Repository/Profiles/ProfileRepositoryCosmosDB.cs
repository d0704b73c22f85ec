using System;

namespace VoiceAnalytics.Repository.Profiles
{
    public class ProfileRepositoryCosmosDB
    {
        public void CreateOrReplaceStoredProcedures() => throw new NotImplementedException("issue 3: Cosmos DB repositories");
    }
}
