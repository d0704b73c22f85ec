/*
 * Forwards log4net events to Application Insights as trace telemetry. Each event's message is
 * rendered through the appender's layout, and its log4net level is mapped onto a severity.
 * ActivateOptions creates the TelemetryClient that Append uses, so it must run before any event
 * arrives.
 */
using log4net.Appender;
using log4net.Core;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;

namespace WebJob
{
    public class ApplicationInsightsAppender : AppenderSkeleton
    {
        private TelemetryClient telemetryClient;

        public override void ActivateOptions()
        {
            base.ActivateOptions();
            telemetryClient = new TelemetryClient();
        }

        /// <summary>
        /// Thresholds are checked from the highest down, so each level lands in the first band it
        /// reaches. Level.Severe, which lies between Error and Critical, becomes Error, and Debug
        /// becomes Verbose.
        /// </summary>
        private static SeverityLevel MapSeverity(Level level)
        {
            if (level >= Level.Critical) return SeverityLevel.Critical;
            if (level >= Level.Error) return SeverityLevel.Error;
            if (level >= Level.Warn) return SeverityLevel.Warning;
            if (level >= Level.Info) return SeverityLevel.Information;
            return SeverityLevel.Verbose;
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            var trace = new TraceTelemetry
            {
                Message = RenderLoggingEvent(loggingEvent),
                SeverityLevel = MapSeverity(loggingEvent.Level)
            };

            trace.Properties["loggerName"] = loggingEvent.LoggerName;
            trace.Properties["threadName"] = loggingEvent.ThreadName;

            telemetryClient.TrackTrace(trace);
        }
    }
}
