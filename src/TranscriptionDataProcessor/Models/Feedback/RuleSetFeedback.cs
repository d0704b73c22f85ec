using System;
using System.Collections.Generic;

namespace TranscriptionDataProcessor.Models.Feedback
{
    /// <summary>
    /// A rule set that an interaction met, with the phrases that met its rules.
    /// </summary>
    public class RuleSetFeedback
    {
        public Guid RuleSetId { get; set; }
        public string Name { get; set; }
        public List<string> MatchedPhrases { get; set; } = new List<string>();
    }
}
