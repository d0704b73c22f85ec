using System.Collections.Generic;
using Microsoft.Azure.Documents;
using Microsoft.Azure.Documents.Client;
using TranscriptionDataProcessor.Models.Transcript;
using VoiceAnalytics.Repository.Interfaces;

namespace VoiceAnalytics.Repository.RuleSets
{
    /// <summary>
    /// Rule sets in the "RuleSets" collection: RuleSet documents, their company in the numeric CompanyId.
    /// </summary>
    public class RuleSetRepositoryCosmosDB : IRuleSetRepository
    {
        private readonly CosmosCollection ruleSets;

        public RuleSetRepositoryCosmosDB(DocumentClient client, string databaseId)
        {
            ruleSets = new CosmosCollection(client, databaseId, "RuleSets");
        }

        /// <summary>
        /// The rule sets of the company; none when customerId is not a company number.
        /// </summary>
        public IEnumerable<RuleSet> GetAll(string customerId)
        {
            long companyId;
            if (!long.TryParse(customerId, out companyId))
                return new List<RuleSet>();
            return ruleSets.Query<RuleSet>("SELECT * FROM c WHERE c.CompanyId = @companyId",
                new SqlParameter("@companyId", companyId));
        }

        /// <summary>
        /// Deletes the rule set with ruleSet's RuleSetId, if it belongs to ruleSet's CompanyId.
        /// </summary>
        public void Delete(RuleSet ruleSet)
        {
            var found = ruleSets.Query<RuleSet>("SELECT * FROM c WHERE c.id = @id AND c.CompanyId = @companyId",
                new SqlParameter("@id", ruleSet.RuleSetId.ToString()), new SqlParameter("@companyId", ruleSet.CompanyId));
            foreach (var stored in found)
                ruleSets.Delete(stored.RuleSetId.ToString());
        }
    }
}
