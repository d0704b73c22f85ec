using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using TranscriptionDataProcessor.Models.Enums;

namespace TranscriptionDataProcessor.Models.Transcript
{
    /// <summary>
    /// A company's set of rules. An interaction meets the set when it meets every rule.
    /// </summary>
    public class RuleSet
    {
        [JsonProperty("id")]
        public Guid RuleSetId { get; set; }
        public long CompanyId { get; set; }
        public string Name { get; set; }
        public List<Rule> Rules { get; set; } = new List<Rule>();
    }

    /// <summary>
    /// A phrase that must be said; by the given side only when SpokenBy is set.
    /// </summary>
    public class Rule
    {
        public string Phrase { get; set; }
        public SpokenBy? SpokenBy { get; set; }
    }
}
