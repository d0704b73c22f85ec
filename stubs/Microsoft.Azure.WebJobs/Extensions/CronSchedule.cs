// Stand-in for the Azure WebJobs SDK 2.x host: six-field cron schedules for timer triggers.
using System;
using NCrontab;

namespace Microsoft.Azure.WebJobs.Extensions
{
    /// <summary>A cron schedule with a seconds field first ("sec min hour day month weekday").</summary>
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

        /// <summary>The first occurrence strictly after <paramref name="time"/>.</summary>
        public DateTime GetNextOccurrence(DateTime time)
        {
            return schedule.GetNextOccurrence(time);
        }
    }
}
