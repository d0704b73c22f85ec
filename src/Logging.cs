/*
 * Sets up log4net for the job. An Application Insights appender and one console appender, chosen
 * by the development flag, are attached through BasicConfigurator. After that, the NHibernate
 * logger is raised to Warn.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace WebJob
{
    static class Logging
    {
        private static void SetLoggerLevel(string loggerName, Level level)
        {
            // The level is set only when the logger is a hierarchy Logger; otherwise the call does
            // nothing.
            var logger = LogManager.GetLogger(loggerName).Logger as Logger;
            if (logger != null)
            {
                logger.Level = level;
            }
        }

        public static void Initialize(bool development)
        {
            var appInsightsAppender = new ApplicationInsightsAppender
            {
                Layout = new PatternLayout("[%p] %c - %m"),
                Threshold = Level.Info
            };

            // Creates the telemetry client; without this call, Append would have no client to send
            // to. The Info threshold keeps Debug events out of Application Insights.
            appInsightsAppender.ActivateOptions();

            IAppender appender;

            if (development)
            {
                var coloredConsoleAppender = new ColoredConsoleAppender();
                coloredConsoleAppender.AddMapping(new ColoredConsoleAppender.LevelColors { Level = Level.Warn, ForeColor = ColoredConsoleAppender.Colors.Yellow });
                coloredConsoleAppender.AddMapping(new ColoredConsoleAppender.LevelColors { Level = Level.Error, ForeColor = ColoredConsoleAppender.Colors.Red });

                coloredConsoleAppender.Layout = new PatternLayout("%d [%p] %c - %m%n");
                coloredConsoleAppender.ActivateOptions();
                appender = coloredConsoleAppender;
            }
            else
            {
                var consoleAppender = new ConsoleAppender();
                consoleAppender.Layout = new PatternLayout("[%p] %c - %m%n");
                consoleAppender.ActivateOptions();
                appender = consoleAppender;
            }

            BasicConfigurator.Configure(appender, appInsightsAppender);

            // This runs after configuration, so NHibernate's Info and Debug events reach neither
            // appender.
            SetLoggerLevel("NHibernate", Level.Warn);
        }
    }
}
