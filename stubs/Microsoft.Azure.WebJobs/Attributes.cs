// Stand-in for the Azure WebJobs SDK 2.x host: trigger and function attributes, and TimerInfo.
using System;

namespace Microsoft.Azure.WebJobs
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class TimerTriggerAttribute : Attribute
    {
        public TimerTriggerAttribute(string schedule)
        {
            ScheduleExpression = schedule;
            UseMonitor = true;
        }

        /// <summary>Six-field cron expression, seconds first.</summary>
        public string ScheduleExpression { get; private set; }

        /// <summary>Accepted for compatibility; this host keeps no schedule monitor.</summary>
        public bool UseMonitor { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class QueueTriggerAttribute : Attribute
    {
        public QueueTriggerAttribute(string queueName)
        {
            QueueName = queueName;
        }

        public string QueueName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class BlobTriggerAttribute : Attribute
    {
        public BlobTriggerAttribute(string blobPath)
        {
            BlobPath = blobPath;
        }

        /// <summary>"container/prefix/{name}".</summary>
        public string BlobPath { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public sealed class DisableAttribute : Attribute
    {
        public DisableAttribute(string settingName)
        {
            SettingName = settingName;
        }

        /// <summary>App setting or environment variable that disables the function when true.</summary>
        public string SettingName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class FunctionNameAttribute : Attribute
    {
        public FunctionNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>Passed to a timer-triggered function on each occurrence.</summary>
    public class TimerInfo
    {
    }
}
