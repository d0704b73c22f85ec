using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TranscriptionDataProcessor.Models.Transcript
{
    /// <summary>
    /// A voice-analytics profile: the tag categories it is filed under and the rules that say which
    /// recordings of its target data connection group are transcribed.
    /// </summary>
    public class Profile
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        public string CompanyId { get; set; }
        public List<Guid> TagCategories { get; set; } = new List<Guid>();
        public List<TargetingRule> TargetingRules { get; set; } = new List<TargetingRule>();
        public long TargetDataConnectionGroupId { get; set; }

        /// <summary>
        /// Fields the web app stores that this program does not use; kept so an update does not drop them.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> OtherFields { get; set; }

        public JObject ToJObject()
        {
            return JObject.FromObject(this);
        }
    }

    public class TargetingRule
    {
        public List<TargetingRuleFilter> TargetingRuleFilters { get; set; } = new List<TargetingRuleFilter>();
        public double TranscriptionPercent { get; set; }
    }

    /// <summary>
    /// A filter of a targeting rule, as the web app defines it; its fields are passed on untouched.
    /// </summary>
    public class TargetingRuleFilter
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; }
    }

    public class TagCategory
    {
        public TagCategory(string name)
        {
            Id = Guid.NewGuid();
            Name = name;
        }

        [JsonProperty("id")]
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string CompanyId { get; set; }
        public List<Guid> Profiles { get; set; } = new List<Guid>();
    }
}
