// Stand-in for the Azure WebJobs SDK 2.x host: the configuration object Program.cs builds.
using System;
using System.Configuration;
using Microsoft.WindowsAzure.Storage;

namespace Microsoft.Azure.WebJobs
{
    public class JobHostConfiguration
    {
        public JobHostConfiguration()
        {
            Queues = new JobHostQueuesConfiguration();
        }

        /// <summary>True when the environment variable AzureWebJobsEnv is "Development".</summary>
        public bool IsDevelopment
        {
            get { return Environment.GetEnvironmentVariable("AzureWebJobsEnv") == "Development"; }
        }

        public JobHostQueuesConfiguration Queues { get; private set; }

        internal bool TimersEnabled { get; set; }

        /// <summary>Polls queues often, so local messages are picked up quickly.</summary>
        public void UseDevelopmentSettings()
        {
            Queues.MaxPollingInterval = TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// The account named by env AzureWebJobsStorage, else by the connection string of that name.
        /// </summary>
        internal CloudStorageAccount GetStorageAccount()
        {
            string connection = Environment.GetEnvironmentVariable("AzureWebJobsStorage");
            if (string.IsNullOrEmpty(connection))
            {
                ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["AzureWebJobsStorage"];
                connection = setting == null ? null : setting.ConnectionString;
            }
            if (string.IsNullOrEmpty(connection))
            {
                throw new InvalidOperationException(
                    "No storage account: set the AzureWebJobsStorage environment variable or connection string.");
            }
            return CloudStorageAccount.Parse(connection);
        }
    }

    public class JobHostQueuesConfiguration
    {
        /// <summary>How long a fetched message stays hidden; zero means 10 minutes.</summary>
        public TimeSpan VisibilityTimeout { get; set; }

        /// <summary>Longest wait between polls of an empty queue; zero means 1 minute.</summary>
        public TimeSpan MaxPollingInterval { get; set; }
    }

    public static class TimerJobHostConfigurationExtensions
    {
        /// <summary>Timer-triggered functions run only after this is called.</summary>
        public static void UseTimers(this JobHostConfiguration config)
        {
            config.TimersEnabled = true;
        }
    }
}
