// Stand-in for the Azure WebJobs SDK 2.x host: polls one storage queue for a queue-triggered function.
using System;
using System.Threading;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;

namespace Microsoft.Azure.WebJobs
{
    internal sealed class QueueListener
    {
        private const int MaxDequeueCount = 5;
        private static readonly TimeSpan MinPollingInterval = TimeSpan.FromMilliseconds(100);

        private readonly Function function;
        private readonly CloudQueueClient client;
        private readonly CloudQueue queue;
        private readonly TimeSpan visibilityTimeout;
        private readonly TimeSpan maxPollingInterval;

        public QueueListener(Function function, CloudQueueClient client, JobHostQueuesConfiguration settings)
        {
            this.function = function;
            this.client = client;
            queue = client.GetQueueReference(((QueueTriggerAttribute)function.Trigger).QueueName);
            visibilityTimeout = settings.VisibilityTimeout > TimeSpan.Zero ? settings.VisibilityTimeout : TimeSpan.FromMinutes(10);
            maxPollingInterval = settings.MaxPollingInterval > TimeSpan.Zero ? settings.MaxPollingInterval : TimeSpan.FromMinutes(1);
        }

        public void Run()
        {
            TimeSpan delay = MinPollingInterval;
            bool created = false;
            while (true)
            {
                try
                {
                    if (!created)
                    {
                        queue.CreateIfNotExists();
                        created = true;
                    }
                    CloudQueueMessage message = queue.GetMessage(visibilityTimeout);
                    if (message == null)
                    {
                        Thread.Sleep(delay);
                        delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, maxPollingInterval.Ticks));
                        continue;
                    }
                    delay = MinPollingInterval;
                    Process(message);
                }
                catch (StorageException e)
                {
                    Console.WriteLine("Queue '{0}' for '{1}': {2}", queue.Name, function.Name, e.Message);
                    Thread.Sleep(maxPollingInterval);
                }
            }
        }

        // Success deletes the message; a failure lets it reappear at once, and the fifth failed
        // delivery moves it to "<queue>-poison".
        private void Process(CloudQueueMessage message)
        {
            bool succeeded = message.DequeueCount <= MaxDequeueCount && function.Invoke(
                p => p == function.TriggerParameter ? message.AsString : null,
                "New queue message detected on '" + queue.Name + "'.");
            if (succeeded)
            {
                IgnoreMissing(() => queue.DeleteMessage(message));
            }
            else if (message.DequeueCount >= MaxDequeueCount)
            {
                CloudQueue poison = client.GetQueueReference(queue.Name + "-poison");
                Console.WriteLine("Message has reached MaxDequeueCount of {0}. Moving message to queue '{1}'.", MaxDequeueCount, poison.Name);
                poison.CreateIfNotExists();
                poison.AddMessage(new CloudQueueMessage(message.AsString));
                IgnoreMissing(() => queue.DeleteMessage(message));
            }
            else
            {
                IgnoreMissing(() => queue.UpdateMessage(message, TimeSpan.Zero, MessageUpdateFields.Visibility));
            }
        }

        // 404: the message is gone. Under Mono a delete or update that succeeded can end in 404 too,
        // when its 204 reply is lost and the SDK retries with the old pop receipt.
        private static void IgnoreMissing(Action action)
        {
            try
            {
                action();
            }
            catch (StorageException e) when (e.RequestInformation.HttpStatusCode == 404)
            {
            }
        }
    }
}
