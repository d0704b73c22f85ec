/*
 * Storage contract for listing a customer's rule sets and deleting one.
 */
using System.Collections.Generic;
using TranscriptionDataProcessor.Models.Transcript;

namespace VoiceAnalytics.Repository.Interfaces
{
    public interface IRuleSetRepository
    {
        IEnumerable<RuleSet> GetAll(string customerId);
        void Delete(RuleSet ruleSet);
    }
}
