/*
 * Stores per-id profile metadata as JSON blobs at profile-metadata/{id} in the voice-analytics
 * container. Get reads a blob and returns its ETag, and Save writes one with an optional ETag.
 * Update chains them into a read-merge-write that starts over when the conditional write is
 * rejected with status 412. Delete removes the blob.
 */
using System.IO;
using System.Text;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.WindowsAzure.Storage;
using CydeTroWeb.Common;

namespace WebJob
{
    public class ProfileMetadata
    {
        public string DCGId { get; set; }
        public JObject Metadata { get; set; }

        private static readonly ILog logger = LogManager.GetLogger(typeof(VoiceAnalyticsJob));

        private static string GetStringFromMemoryStream(MemoryStream ms)
        {
            // Rewinds the stream so reading starts at the beginning, wherever the writer left the
            // position.
            ms.Position = 0;
            using (StreamReader sr = new StreamReader(ms))
            {
                return sr.ReadToEnd();
            }
        }

        public static void Save(IBlobStorage blobStorage, string dcgId, JObject profileMetadata, string eTag = null)
        {
            // The length passed to SaveBlob is the UTF-8 byte count, which can exceed the
            // character count for non-ASCII text.
            var contents = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(profileMetadata));
            using (var ms = new MemoryStream(contents))
            {
                blobStorage.SaveBlob(
                    "voice-analytics",
                    $@"profile-metadata/{dcgId}",
                    (int)ms.Length,
                    ms,
                    "application/json",
                    ref eTag);
            }
        }

        /// <summary>
        /// Reads the profile metadata, merges findRecording into it and writes it back with the ETag
        /// it was read with. Returns null, after logging an error, when the blob does not exist.
        /// </summary>
        public static JObject Update(IBlobStorage blobStorage, string dcgId, JObject findRecording)
        {
            if (blobStorage.GetBlobExists("voice-analytics", $@"profile-metadata/{dcgId}"))
            {
                string eTag;
                var profileMetadata = Get(blobStorage, dcgId, out eTag);
                if (profileMetadata != null)
                {
                    // JObject.Merge adds findRecording's properties to the stored object and
                    // overwrites matching values; arrays are concatenated by default.
                    profileMetadata.Merge(findRecording);
                    try
                    {
                        Save(blobStorage, dcgId, profileMetadata, eTag);
                    }
                    catch (StorageException ex)
                    {
                        // 412 - Condition failed
                        if (ex.RequestInformation.HttpStatusCode == 412)
                        {
                            // A 412 means the blob changed after it was read, so the whole update
                            // is repeated from a fresh read and that result is returned. Each new
                            // 412 triggers another repeat.
                            return Update(blobStorage, dcgId, findRecording);
                        }
                        throw;
                    }
                }
                // This can still be null if the blob disappeared between the existence check and
                // the read inside Get.
                return profileMetadata;
            }

            logger.Error($"Cannot find Profile Metadata for: {dcgId}");
            return null;
        }

        public static JObject Get(IBlobStorage blobStorage, string dcgId, out string etag)
        {
            if (blobStorage.GetBlobExists("voice-analytics", $@"profile-metadata/{dcgId}"))
            {
                using (MemoryStream metadataStream = new MemoryStream())
                {
                    etag = blobStorage.GetBlob("voice-analytics", $@"profile-metadata/{dcgId}", metadataStream);
                    metadataStream.Position = 0;
                    var stringContents = GetStringFromMemoryStream(metadataStream);
                    return JObject.Parse(stringContents);
                }
            }

            // A missing blob yields null for both the object and the ETag.
            etag = null;
            return null;
        }

        public static void Delete(IBlobStorage blobStorage, string profileId)
        {
            blobStorage.DeleteBlob("voice-analytics", $@"profile-metadata/{profileId}");
        }
    }
}
