/*
 * Wraps a remote transcription HTTP API. Audio is submitted from a file, an open stream or a
 * download URL, and all three go through one multipart POST that returns a request id. Results are
 * later fetched or deleted by that id. The token and base URL come from app settings unless a
 * token is passed to the constructor. Every call carries the token: as a form field on submit, and
 * as a query parameter on fetch and delete. Fetch and delete share one HttpWebRequest response
 * reader, and fetched JSON is deserialized into VociTranscriptResult.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using TranscriptionDataProcessor;
using TranscriptionDataProcessor.Models.Platforms.Voci;

namespace WebJob.VociProcessor
{
    public class VociTranscriptApi
    {
        private static ILog logger = LogManager.GetLogger(typeof(VociTranscriptApi));

        private readonly string AuthorizationToken;
        /// <summary>
        /// Endpoint paths are appended straight onto this value, so a configured base URL needs its
        /// trailing slash.
        /// </summary>
        private readonly string BaseUrl = ConfigurationManager.AppSettings["VociApiBaseUrl"] ?? "https://vcloud.vocitec.com/";

        public VociTranscriptApi(string token = null) {
            // Only a null token falls back to the VociApiToken setting; an empty string is kept as
            // given.
            AuthorizationToken = token ?? ConfigurationManager.AppSettings["VociApiToken"];
        }

        public async Task<string> TranscribeFile(string fileName, string callbackURL = null, bool diarization = false) {
            // The file stays open until the POST completes, because the upload reads it during
            // PostAsync; FileMode.Open throws if the file does not exist.
            using (FileStream fileStream = new FileStream(fileName, FileMode.Open))
            {
                return await PostTranscript(fileStream, "audio/mp3", callbackURL, diarization: diarization).ConfigureAwait(false);
            }
        }

        public async Task<string> TranscribeStream(Stream inputStream, string callbackURL = null, bool diarization = false) {
            // Returns the request id, or a string starting with "ERROR: " when the service rejects
            // the upload.
            var requestId = await PostTranscript(inputStream, "audio/mp3", callbackURL,diarization: diarization).ConfigureAwait(false);

            return requestId;
        }

        public async Task<string> TranscribeFromURL(string downloadURL, string callbackURL = null, bool diarization = false) {
            // A null stream works here because a non-empty downloadURL makes PostTranscript send a
            // url field instead of a file part.
            var requestId = await PostTranscript(null, "audio/mp3", callbackURL, downloadURL: downloadURL, diarization: diarization).ConfigureAwait(false);

            return requestId;
        }

        public async Task<string> DeleteTranscription(string requestId) {
            // Any failure is logged and turned into a null result, including error status codes,
            // which GetResponseAsync raises as WebException.
            try {
                var request = (HttpWebRequest)WebRequest.Create(BaseUrl + "transcribe/result/" + requestId + "?token=" + AuthorizationToken);
                request.Method = "DELETE";

                var content = await GetResponse(request).ConfigureAwait(false);

                return content;
            } catch (Exception ex) {
                logger.Error("Voci Delete request failed: " + ex.Message);
            }

            return null;
        }

        public async Task<VociTranscriptResult> GetTranscription(string requestId) {
            try {
                string transcript = await GetData(BaseUrl + "transcribe/result/" + requestId + "?token=" + AuthorizationToken).ConfigureAwait(false);
                // A null body skips the deserializer, and malformed JSON throws and is caught
                // below, so callers get null in both cases.
                return transcript != null ? DeSerialize(transcript) : null;
            } catch (Exception ex) {
                logger.Error("Voci GetTranscription failed: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Always sends the token plus transcode and emotion set to true, sends either the audio as
        /// a file part or a url field, and adds diarize only when requested.
        /// </summary>
        private async Task<string> PostTranscript(Stream mediaContent, string mediaType, string callbackURL, string downloadURL = null, bool diarization = false) {
            string requestId;
            using (var client = new HttpClient()) {
                var uri = BaseUrl + "transcribe";
                var formData = new MultipartFormDataContent();

                formData.Add(new StringContent(AuthorizationToken), "token");

                if (string.IsNullOrEmpty(downloadURL)) {
                    var audioContent = new StreamContent(mediaContent);
                    audioContent.Headers.ContentType = MediaTypeHeaderValue.Parse(mediaType);
                    formData.Add(audioContent, "file", "audio/mp3");
                } else {
                    formData.Add(new StringContent(downloadURL), "url");
                }

                if (diarization)
                    formData.Add(new StringContent("true"), "diarize");

                formData.Add(new StringContent("true"), "transcode");
                formData.Add(new StringContent("true"), "emotion");

                // Callback fields go out only with a non-empty callbackURL; callbackurl false and
                // callbackfmt single are fixed alongside it.
                if (!string.IsNullOrEmpty(callbackURL)) {
                    formData.Add(new StringContent(callbackURL), "callback");
                    formData.Add(new StringContent("false"), "callbackurl");
                    formData.Add(new StringContent("single"), "callbackfmt");
                }

                var response = await client.PostAsync(uri, formData).ConfigureAwait(false);
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Only status 200 counts as success, so another 2xx code falls to the error
                // branch. A missing requestid yields null, and a non-JSON body throws from
                // JObject.Parse.
                if (response.IsSuccessStatusCode && response.StatusCode == HttpStatusCode.OK)
                    requestId = JObject.Parse(content)["requestid"]?.ToString();
                else {
                    logger.Error("Voci transcript post to " + uri + " failed: " + content);
                    // Errors come back as a value, not an exception, so callers must check for
                    // this prefix before treating the result as an id.
                    requestId = "ERROR: " + content;
                }
            }

            return requestId;
        }

        /// <summary>
        /// Stateless mapping of the service's JSON onto VociTranscriptResult; throws on malformed
        /// input.
        /// </summary>
        public static VociTranscriptResult DeSerialize(string jsonData) {
            var transcript = JsonConvert.DeserializeObject<VociTranscriptResult>(jsonData);

            return transcript;
        }

        private async Task<string> GetData(string uri) {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";

            var content = await GetResponse(request).ConfigureAwait(false);

            return content;
        }

        private static async Task<string> GetResponse(HttpWebRequest request) {
            string content;
            using (var response = await request.GetResponseAsync().ConfigureAwait(false))
            using (var stream = response.GetResponseStream())
            using (var sr = new StreamReader(stream)) {
                // Reads the whole body synchronously as text; the using blocks release the
                // response even if reading throws.
                content = sr.ReadToEnd();
            }

            return content;
        }
    }
}
