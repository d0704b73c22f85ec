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

        public bool IsDevelopment
        {
            get { return Environment.GetEnvironmentVariable("AzureWebJobsEnv") == "Development"; }
        }

        public JobHostQueuesConfiguration Queues { get; private set; }

        internal bool TimersEnabled { get; set; }

        /// <summary>
        /// Sets only the queue polling interval here. The WebJobs version also raises console
        /// tracing to Verbose and shortens the singleton listener lock period.
        /// </summary>
        public void UseDevelopmentSettings()
        {
            Queues.MaxPollingInterval = TimeSpan.FromSeconds(2);
        }

        // Env AzureWebJobsStorage, else the connection string of that name.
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
                throw new InvalidOperationException("Set AzureWebJobsStorage (environment or connection string).");
            }
            return CloudStorageAccount.Parse(connection);
        }
    }

    public class JobHostQueuesConfiguration
    {
        // Zero means 10 minutes.
        public TimeSpan VisibilityTimeout { get; set; }

        // Zero means 1 minute.
        public TimeSpan MaxPollingInterval { get; set; }
    }

    public static class TimerJobHostConfigurationExtensions
    {
        public static void UseTimers(this JobHostConfiguration config)
        {
            config.TimersEnabled = true;
        }
    }
}
