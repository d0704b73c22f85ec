// Stand-in for the Azure WebJobs SDK 2.x host: polls one container for a blob-triggered function.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Microsoft.Azure.WebJobs
{
    // Hands each version (name and ETag) of a blob matching "container/prefix/{name}" to the
    // function once; receipts in azure-webjobs-hosts/blobreceipts/ keep handled ETags across restarts.
    internal sealed class BlobListener
    {
        private readonly Function function;
        private readonly CloudBlobContainer container;
        private readonly CloudBlobContainer hosts;
        private readonly string prefix;
        private readonly string token;
        private readonly Dictionary<string, string> handled = new Dictionary<string, string>();

        public BlobListener(Function function, CloudBlobClient client)
        {
            this.function = function;
            string path = ((BlobTriggerAttribute)function.Trigger).BlobPath;
            int slash = path.IndexOf('/');
            int open = path.IndexOf('{');
            container = client.GetContainerReference(path.Substring(0, slash));
            hosts = client.GetContainerReference("azure-webjobs-hosts");
            prefix = path.Substring(slash + 1, open - slash - 1);
            token = path.Substring(open + 1, path.IndexOf('}') - open - 1);
        }

        public void Run()
        {
            while (true)
            {
                try
                {
                    Poll();
                }
                catch (StorageException e)
                {
                    Console.WriteLine("Blob container '{0}' for '{1}': {2}", container.Name, function.Name, e.Message);
                }
                Thread.Sleep(TimeSpan.FromSeconds(2));
            }
        }

        private void Poll()
        {
            if (!container.Exists())
            {
                return;
            }
            foreach (CloudBlob blob in container.ListBlobs(prefix, true))
            {
                string seen;
                if (handled.TryGetValue(blob.Name, out seen) && seen == blob.Properties.ETag)
                {
                    continue;
                }
                try
                {
                    handled[blob.Name] = Process(blob);
                }
                catch (StorageException e)
                {
                    Console.WriteLine("Blob '{0}/{1}' for '{2}': {3}", container.Name, blob.Name, function.Name, e.Message);
                }
            }
        }

        // Runs the function unless the receipt holds this ETag, then writes the receipt (also after
        // a failure). Returns the ETag handled.
        private string Process(CloudBlob blob)
        {
            CloudBlockBlob receipt = hosts.GetBlockBlobReference(
                "blobreceipts/" + function.Name + "/" + container.Name + "/" + blob.Name);
            string receiptETag = null;
            try
            {
                receipt.FetchAttributes();
                receipt.Metadata.TryGetValue("ETag", out receiptETag);
            }
            catch (StorageException e) when (e.RequestInformation.HttpStatusCode == 404)
            {
            }
            blob.FetchAttributes();
            string etag = blob.Properties.ETag;
            if (receiptETag != etag)
            {
                using (Stream stream = blob.OpenRead())
                {
                    // A failed run is not retried here. The WebJobs host retries a failing blob
                    // function and then posts the blob to a poison queue.
                    function.Invoke(p => Bind(p, blob, stream), "New blob detected: " + container.Name + "/" + blob.Name);
                }
                hosts.CreateIfNotExists();
                receipt.Metadata["ETag"] = etag;
                receipt.UploadText("");
            }
            return etag;
        }

        private object Bind(ParameterInfo parameter, CloudBlob blob, Stream stream)
        {
            if (parameter == function.TriggerParameter)
            {
                return stream;
            }
            switch (parameter.Name)
            {
                case "blobTrigger":
                    return container.Name + "/" + blob.Name;
                case "uri":
                    return blob.Uri;
                case "metaData":
                    return new Dictionary<string, string>(blob.Metadata, StringComparer.OrdinalIgnoreCase);
                default:
                    // Any other parameter gets null in this stub. The WebJobs host refuses to
                    // index a function with a parameter it cannot bind.
                    return parameter.Name == token ? blob.Name.Substring(prefix.Length) : null;
            }
        }
    }
}
