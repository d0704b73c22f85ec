/*
 * Posts text messages to storage queues and creates each queue on first send. The queue client
 * comes either from an account name and key or from the local storage emulator's account.
 */
using CydeTroWeb.Common;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;

namespace DataServiceConnection
{
    public class QueueService : IMessageQueue
    {
        private readonly CloudQueueClient client;

        public QueueService(string account, byte[] key) : this(StorageAccount.Get(account, key))
        {
        }

        private QueueService(CloudStorageAccount account)
        {
            client = account.CreateCloudQueueClient();
        }

        /// <summary>
        /// The queue of the local storage emulator.
        /// </summary>
        public static QueueService DevelopmentQueue()
        {
            return new QueueService(CloudStorageAccount.DevelopmentStorageAccount);
        }

        public void PutMessage(string queueName, string message)
        {
            var queue = client.GetQueueReference(queueName);
            // This runs on every send, so the first message to a new queue name needs no setup
            // beforehand.
            queue.CreateIfNotExists();
            queue.AddMessage(new CloudQueueMessage(message));
        }
    }
}
