/*
 * Reduces side-and-score pairs to overall, agent and consumer means, for the platform sentiment
 * parsers.
 */
using System.Collections.Generic;
using System.Linq;
using TranscriptionDataProcessor.Models.Enums;
using TranscriptionDataProcessor.Models.Transcript;

namespace TranscriptionDataProcessor.Parsers
{
    internal static class SentimentScores
    {
        public static InteractionSentiment Average(IEnumerable<(SpokenBy? side, double score)> scores)
        {
            // The pairs are materialized once because they are enumerated three times.
            var list = scores.ToList();
            // An empty group gives null, not 0. For example, agent scores 1 and 0 with no consumer
            // scores give Overall 0.5, Agent 0.5 and Consumer null. A pair with a null side counts
            // only toward Overall.
            double? average(IEnumerable<double> values) => values.Any() ? values.Average() : (double?)null;
            return new InteractionSentiment
            {
                Overall = average(list.Select(s => s.score)),
                Agent = average(list.Where(s => s.side == SpokenBy.Agent).Select(s => s.score)),
                Consumer = average(list.Where(s => s.side == SpokenBy.Consumer).Select(s => s.score))
            };
        }
    }
}
