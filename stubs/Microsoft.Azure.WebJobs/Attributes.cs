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
        }

        public string ScheduleExpression { get; private set; }

        // Accepted and ignored: this host keeps no schedule monitor.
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

        public string BlobPath { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DisableAttribute : Attribute
    {
        public DisableAttribute(string settingName)
        {
            SettingName = settingName;
        }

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

    /// <summary>
    /// Empty in this stub, unlike the WebJobs TimerInfo, which carries the schedule, its status and
    /// IsPastDue.
    /// </summary>
    public class TimerInfo
    {
    }
}
