/*
 * Declares a contract of three request-sending methods, two returning parsed JSON as Newtonsoft
 * JToken values and one returning a string.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using log4net;
using System.Net.Http.Headers;
using System.Collections.Generic;
using TranscriptionDataProcessor.Models.Transcript;

namespace WebJob
{
    public interface IRestAPI
    {
        string SendRunSupportingTaskRequest(List<Profile> profiles, long dcgId, string bookmark, DateTime startAt);
        JToken SendVoiceAnalyticsRequest(string url, NameValueCollection opts);
        JToken GetRequest(string url);
    }
}
