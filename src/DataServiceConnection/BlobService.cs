/*
 * Stores and reads block blobs in a storage account's blob service, addressed by container and
 * blob name. Writes create the container when it is missing. SaveBlob passes ETags both ways, so a
 * caller can make an upload succeed only while the blob is unchanged since it last read or wrote
 * it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CydeTroWeb.Common;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace DataServiceConnection
{
    public class BlobService : IBlobStorage
    {
        private readonly CloudBlobClient client;

        public BlobService(string account, byte[] key)
        {
            client = StorageAccount.Get(account, key).CreateCloudBlobClient();
        }

        public void SaveBlob(string container, string name, int length, Stream data)
        {
            string eTag = null;
            // A null ETag makes the upload unconditional.
            SaveBlob(container, name, length, data, null, ref eTag);
        }

        /// <summary>
        /// When eTag is non-null, the upload succeeds only if the blob still has that ETag. On
        /// success, eTag is replaced by the blob's new ETag.
        /// </summary>
        public void SaveBlob(string container, string name, int length, Stream data, string contentType, ref string eTag, BlobStorageETag etagMode = default(BlobStorageETag))
        {
            var blobContainer = client.GetContainerReference(container);
            blobContainer.CreateIfNotExists();
            var blob = blobContainer.GetBlockBlobReference(name);
            if (contentType != null)
                blob.Properties.ContentType = contentType;

            // Only length bytes are read from data.
            blob.UploadFromStream(data, length, eTag != null ? AccessCondition.GenerateIfMatchCondition(eTag) : null);
            eTag = blob.Properties.ETag;
        }

        public string GetBlob(string container, string name, Stream target)
        {
            var blob = client.GetContainerReference(container).GetBlockBlobReference(name);
            blob.DownloadToStream(target);
            return blob.Properties.ETag;
        }

        public bool GetBlobExists(string container, string name)
        {
            return client.GetContainerReference(container).GetBlockBlobReference(name).Exists();
        }

        public void DeleteBlob(string container, string name)
        {
            client.GetContainerReference(container).GetBlockBlobReference(name).DeleteIfExists();
        }

        public IEnumerable<string> ListBlobs(string container, string prefix)
        {
            var blobContainer = client.GetContainerReference(container);
            // A missing container gives an empty list rather than a storage error.
            if (!blobContainer.Exists())
                return Enumerable.Empty<string>();
            // Flat listing (true) returns the blobs under nested virtual folders, each named by
            // its full path. ToList runs the listing now rather than when the caller enumerates.
            return blobContainer.ListBlobs(prefix, true).OfType<CloudBlob>().Select(b => b.Name).ToList();
        }
    }
}
