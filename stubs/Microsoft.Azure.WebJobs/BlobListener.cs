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
    /// <summary>
    /// Hands each blob version (name and ETag) matching "container/prefix/{name}" to the function
    /// once. Receipts in azure-webjobs-hosts/blobreceipts/ remember handled ETags across restarts.
    /// </summary>
    internal sealed class BlobListener
    {
        private const string HostsContainer = "azure-webjobs-hosts";
        private const string ETagKey = "ETag";

        private readonly FunctionDescriptor function;
        private readonly CloudBlobContainer container;
        private readonly CloudBlobContainer hosts;
        private readonly string prefix;
        private readonly string suffix;
        private readonly string token;
        private readonly Dictionary<string, string> handled = new Dictionary<string, string>();

        public BlobListener(FunctionDescriptor function, CloudBlobClient client)
        {
            this.function = function;
            string path = ((BlobTriggerAttribute)function.Trigger).BlobPath;
            int slash = path.IndexOf('/');
            container = client.GetContainerReference(slash < 0 ? path : path.Substring(0, slash));
            hosts = client.GetContainerReference(HostsContainer);
            string pattern = slash < 0 ? "{name}" : path.Substring(slash + 1);
            int open = pattern.IndexOf('{');
            int close = open < 0 ? -1 : pattern.IndexOf('}', open);
            prefix = open < 0 ? pattern : pattern.Substring(0, open);
            token = close < 0 ? null : pattern.Substring(open + 1, close - open - 1);
            suffix = close < 0 ? "" : pattern.Substring(close + 1);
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
            foreach (IListBlobItem item in container.ListBlobs(prefix, true))
            {
                CloudBlob blob = item as CloudBlob;
                string value;
                string seen;
                if (blob == null || !Matches(blob.Name, out value)
                    || (handled.TryGetValue(blob.Name, out seen) && seen == blob.Properties.ETag))
                {
                    continue;
                }
                try
                {
                    handled[blob.Name] = Process(blob, value);
                }
                catch (StorageException e)
                {
                    Console.WriteLine("Blob '{0}/{1}' for '{2}': {3}", container.Name, blob.Name, function.Name, e.Message);
                }
            }
        }

        private bool Matches(string blobName, out string value)
        {
            value = null;
            if (token == null)
            {
                return blobName == prefix;
            }
            if (blobName.Length < prefix.Length + suffix.Length || !blobName.EndsWith(suffix, StringComparison.Ordinal))
            {
                return false;
            }
            value = blobName.Substring(prefix.Length, blobName.Length - prefix.Length - suffix.Length);
            return true;
        }

        /// <summary>Runs the function for this blob version unless a receipt has it; returns the ETag handled.</summary>
        private string Process(CloudBlob blob, string value)
        {
            CloudBlockBlob receipt = hosts.GetBlockBlobReference(
                "blobreceipts/" + function.Name + "/" + container.Name + "/" + blob.Name);
            string receiptETag = null;
            try
            {
                receipt.FetchAttributes();
                receipt.Metadata.TryGetValue(ETagKey, out receiptETag);
            }
            catch (StorageException e) when (e.RequestInformation.HttpStatusCode == 404)
            {
            }

            blob.FetchAttributes();
            string etag = blob.Properties.ETag;
            if (receiptETag == etag)
            {
                return etag;
            }

            var opened = new List<IDisposable>();
            try
            {
                function.Invoke(p => Bind(p, blob, value, opened),
                    "New blob detected: " + container.Name + "/" + blob.Name);
            }
            finally
            {
                opened.ForEach(d => d.Dispose());
            }

            hosts.CreateIfNotExists();
            receipt.Metadata[ETagKey] = etag;
            receipt.UploadText("");
            return etag;
        }

        private object Bind(ParameterInfo parameter, CloudBlob blob, string value, List<IDisposable> opened)
        {
            Type type = parameter.ParameterType;
            if (parameter == function.TriggerParameter)
            {
                if (type.IsInstanceOfType(blob))
                {
                    return blob;
                }
                Stream stream = blob.OpenRead();
                opened.Add(stream);
                return type == typeof(string) ? (object)new StreamReader(stream).ReadToEnd() : stream;
            }
            if (type == typeof(string) && token != null && NameIs(parameter, token))
            {
                return value;
            }
            if (type == typeof(string) && NameIs(parameter, "blobTrigger"))
            {
                return container.Name + "/" + blob.Name;
            }
            if (type == typeof(Uri) && NameIs(parameter, "uri"))
            {
                return blob.Uri;
            }
            if (type == typeof(IDictionary<string, string>) && NameIs(parameter, "metadata"))
            {
                return new Dictionary<string, string>(blob.Metadata, StringComparer.OrdinalIgnoreCase);
            }
            return null;
        }

        private static bool NameIs(ParameterInfo parameter, string name)
        {
            return string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
