/*
 * Sends credential-bearing requests to a configured REST endpoint and returns the parsed JSON
 * reply. Each public method creates its own WebClient, sets the credentials header through
 * Authorize, and appends a path to the endpoint. It then reads the whole response body as one JSON
 * token. A WebException is logged with its HTTP status and body, and the method returns null, so
 * callers cannot tell a failed call from a skipped one.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using TranscriptionDataProcessor.Models.Transcript;
using TranscriptionDataProcessor.Utilities;

namespace WebJob {
	public class RestAPI : IRestAPI {
		private static ILog logger = LogManager.GetLogger(typeof(RestAPI));

		private readonly string CloudAgentCredentials;

		private readonly string RESTEndPoint;

		public RestAPI(string restEndPoint, string cloudAgentCredentials) {
			CloudAgentCredentials = cloudAgentCredentials;
			RESTEndPoint = restEndPoint;
		}

		/// <summary>
		/// Set the header to authorize this request (CloudAgent)
		/// </summary>
		/// <param name="wc"></param>
		private void Authorize(WebClient wc) {
			// Each method creates a new WebClient, so this must run for every request before it is
			// sent.
			wc.Headers["X-CydeTro-Credentials"] = CloudAgentCredentials;
		}

		/// <summary>
		/// Sends command for running the agents and profiles against the newly transcribed calls.
		/// </summary>
		/// <param name="profiles"></param>
		/// <param name="dcgId"></param>
		/// <param name="bookmark"></param>
		/// <param name="startAt"></param>
		/// <returns></returns>
		public string SendRunSupportingTaskRequest(List<Profile> profiles, long dcgId, String bookmark, DateTime startAt) {
			// With no credentials configured, the request is skipped and the method returns null,
			// the same value a failed call returns.
			if (String.IsNullOrEmpty(CloudAgentCredentials)) return null;

			using (var wc = new WebClient()) {
				try {
					var taskData = new JObject();
					taskData.Add("bookmark", bookmark);
					// DateTime.ToString() with no format uses the current culture's pattern, so
					// the text sent depends on the host's culture settings.
					taskData.Add("startTime", startAt.ToString());
					taskData.Add("profiles", new JArray(profiles.Select(p => p.ToJObject())));

					var opts = new NameValueCollection() {
						{ "runSupportingTask", "runVoiceAnalyticsUpdater" },
						{ "taskData", taskData.ToString() }
					};

					Authorize(wc);

					// UploadValues posts the options as form-encoded fields, so the server
					// receives the two fields runSupportingTask and taskData.
					var response = wc.UploadValues(RESTEndPoint + "/DataConnectionGroups/" + dcgId.ToString(), opts);

					var jtoken = JToken.ReadFrom(new JsonTextReader(new StreamReader(new MemoryStream(response))));

					// The response is expected to be a JSON object. If it has no commandId
					// property, the cast yields null.
					return (string)jtoken["commandId"];
				} catch (WebException wex) {
					HttpStatusCode? status = null;
					var resp = wex.Response as HttpWebResponse;
					if (resp != null) {
						status = resp.StatusCode;
					}
					// With no server response, for example on a connection failure, status stays
					// null and the exception message is logged instead of a body.
					string result = wex.Response != null ? new StreamReader(wex.Response.GetResponseStream()).ReadToEnd() : wex.Message;
					logger.ErrorFormat("{0}: {1}", status, result);
					wex.Response?.Dispose();

					return null;
				}
			}
		}

		/// <summary>
		/// Sends an opts-based POST REST API call
		/// </summary>
		/// <param name="url"></param>
		/// <param name="opts"></param>
		/// <returns></returns>
		public JToken SendVoiceAnalyticsRequest(string url, NameValueCollection opts) {
			using (var wc = new WebClient()) {
				try {
					Authorize(wc);

					// A "/" is always inserted between the endpoint and url, for example
					// "Interactions" becomes endpoint + "/Interactions".
					var response = wc.UploadValues(RESTEndPoint + "/" + url, opts);
					var jtoken = JToken.ReadFrom(new JsonTextReader(new StreamReader(new MemoryStream(response))));
					return jtoken;
				} catch (WebException wex) {
					HttpStatusCode? status = null;
					var resp = wex.Response as HttpWebResponse;
					if (resp != null) {
						status = resp.StatusCode;
					}
					string result = wex.Response != null ? new StreamReader(wex.Response.GetResponseStream()).ReadToEnd() : wex.Message;
					logger.ErrorFormat("{0}: {1}", status, result);
					wex.Response?.Dispose();

					return null;
				}
			}
		}

		public JToken GetRequest(string url) {
			using (var wc = new WebClient()) {
				try {
					Authorize(wc);
					// DownloadData issues a GET, unlike the two POST methods above.
					var response = wc.DownloadData(RESTEndPoint + "/" + url);
					var jtoken = JToken.ReadFrom(new JsonTextReader(new StreamReader(new MemoryStream(response))));
					return jtoken;
				} catch (WebException wex) {
					HttpStatusCode? status = null;
					var resp = wex.Response as HttpWebResponse;
					if (resp != null) {
						status = resp.StatusCode;
					}
					string result = wex.Response != null ? new StreamReader(wex.Response.GetResponseStream()).ReadToEnd() : wex.Message;
					logger.ErrorFormat("{0}: {1}", status, result);
					wex.Response?.Dispose();

					return null;
				}
			}
		}
	}
}
