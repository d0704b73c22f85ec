using System.Collections.Generic;
using System.IO;

namespace CydeTroWeb.Common
{
    /// <summary>
    /// How a non-null eTag passed to SaveBlob conditions the write.
    /// </summary>
    public enum BlobStorageETag
    {
        /// <summary>Write only while the blob still has the given ETag.</summary>
        IfMatch
    }

    public interface IBlobStorage
    {
        void SaveBlob(string container, string name, int length, Stream data);

        /// <summary>
        /// A non-null eTag makes the write conditional (a failed condition throws StorageException 412);
        /// the blob's new ETag is handed back in eTag.
        /// </summary>
        void SaveBlob(string container, string name, int length, Stream data, string contentType, ref string eTag, BlobStorageETag etagMode = default(BlobStorageETag));

        /// <summary>
        /// Downloads the blob into target and returns its ETag.
        /// </summary>
        string GetBlob(string container, string name, Stream target);

        bool GetBlobExists(string container, string name);

        void DeleteBlob(string container, string name);

        /// <summary>
        /// Names of the blobs under prefix, relative to the container and prefix included.
        /// </summary>
        IEnumerable<string> ListBlobs(string container, string prefix);
    }
}
