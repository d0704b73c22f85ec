// Stand-in for the Azure WebJobs SDK 2.x host: six-field cron schedules (seconds first) for timers.
using System;
using NCrontab;

namespace Microsoft.Azure.WebJobs.Extensions
{
    public sealed class CronSchedule
    {
        private readonly CrontabSchedule schedule;

        private CronSchedule(CrontabSchedule schedule)
        {
            this.schedule = schedule;
        }

        public static CronSchedule Parse(string expression)
        {
            var options = new CrontabSchedule.ParseOptions { IncludingSeconds = true };
            return new CronSchedule(CrontabSchedule.Parse(expression, options));
        }

        // The first occurrence strictly after time.
        public DateTime GetNextOccurrence(DateTime time)
        {
            return schedule.GetNextOccurrence(time);
        }
    }
}
