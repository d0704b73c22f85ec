/*
 * Models a Voci transcript: a result holds utterances, each utterance holds its recognised word
 * events, and an utterance's text is those words joined by spaces. ToString renders the whole
 * result as readable text, one line per utterance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TranscriptionDataProcessor.Models.Platforms.Voci
{
    /// <summary>
    /// The transcript that the Voci API returns for a request.
    /// </summary>
    public class VociTranscriptResult
    {
        public string Requestid { get; set; }
        public List<VociUtterance> Utterances { get; set; } = new List<VociUtterance>();

        /// <summary>
        /// The transcript, one utterance a line: its time in seconds, channel, words and sentiment.
        /// </summary>
        public override string ToString()
        {
            // The request id forms the header, and each utterance starts a new line, so an empty
            // Utterances list yields the header alone.
            var text = new StringBuilder("Request " + Requestid);
            // Times print with two decimals, e.g. Start 1.5 and End 3.25 give "[1.50-3.25]"; a
            // null Metadata leaves the channel blank instead of throwing.
            foreach (var utterance in Utterances)
                text.AppendLine().AppendFormat("[{0:0.00}-{1:0.00}] channel {2}: {3} ({4})",
                    utterance.Start, utterance.End, utterance.Metadata?.Channel, utterance.Text, utterance.Sentiment);
            return text.ToString();
        }
    }

    public class VociUtterance
    {
        public double Start { get; set; }
        public double End { get; set; }
        public double Confidence { get; set; }
        public VociUtteranceMetadata Metadata { get; set; }
        public List<VociEvent> Events { get; set; } = new List<VociEvent>();
        public string Sentiment { get; set; }
        public string Emotion { get; set; }

        /// <summary>
        /// Rebuilt from Events on every read, e.g. words "hello" and "there" give "hello there"; no
        /// events give an empty string.
        /// </summary>
        public string Text => string.Join(" ", Events.Select(e => e.Word));
    }

    public class VociUtteranceMetadata
    {
        public int Channel { get; set; }
    }

    /// <summary>
    /// One recognised word.
    /// </summary>
    public class VociEvent
    {
        public string Word { get; set; }
        public double Start { get; set; }
        public double End { get; set; }
        public double Confidence { get; set; }
    }
}
