using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using TranscriptionDataProcessor.Interfaces;

namespace TranscriptionDataProcessor.Processors
{
    /// <summary>
    /// Key phrases of a text from the Text Analytics key-phrases endpoint named by the
    /// TextAnalyticsKeyPhrasesUrl app setting.
    /// </summary>
    public class TopicExtractionProcessor : ITopicExtractionProcessor
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(TopicExtractionProcessor));
        private static readonly HttpClient client = new HttpClient();

        private readonly string apiKey;

        public TopicExtractionProcessor(string apiKey)
        {
            this.apiKey = apiKey;
        }

        /// <summary>
        /// An empty list when the service answers with an error, so an interaction is still stored without them.
        /// </summary>
        public async Task<List<string>> GetKeyPrases(string text)
        {
            var body = new JObject { { "documents", new JArray(new JObject { { "language", "en" }, { "id", "1" }, { "text", text } }) } };
            var request = new HttpRequestMessage(HttpMethod.Post, ConfigurationManager.AppSettings["TextAnalyticsKeyPhrasesUrl"])
            {
                Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("Ocp-Apim-Subscription-Key", apiKey);

            var response = await client.SendAsync(request).ConfigureAwait(false);
            string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                logger.Error("Key phrase request failed: " + (int)response.StatusCode + " " + content);
                return new List<string>();
            }
            return JObject.Parse(content)["documents"].SelectMany(d => d["keyPhrases"].Values<string>()).ToList();
        }
    }
}
