// Stand-in for the Azure WebJobs SDK 2.x host: finds the program's triggered functions and runs them.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.WindowsAzure.Storage;

namespace Microsoft.Azure.WebJobs
{
    public class JobHost
    {
        private readonly JobHostConfiguration config;

        public JobHost(JobHostConfiguration config)
        {
            this.config = config;
        }

        /// <summary>
        /// Starts one background loop per enabled function of the entry assembly and blocks
        /// until the process ends.
        /// </summary>
        public void RunAndBlock()
        {
            CloudStorageAccount account = config.GetStorageAccount();
            List<FunctionDescriptor> functions = FindFunctions(Assembly.GetEntryAssembly(), config.TimersEnabled);

            Console.WriteLine("Found the following functions:");
            foreach (FunctionDescriptor function in functions)
            {
                Console.WriteLine(function.FullName);
            }

            var loops = new List<Action>();
            foreach (FunctionDescriptor function in functions)
            {
                if (IsDisabled(function.Method))
                {
                    Console.WriteLine("Function '{0}' is disabled", function.Name);
                }
                else if (function.Trigger is TimerTriggerAttribute)
                {
                    loops.Add(new TimerListener(function).Run);
                }
                else if (function.Trigger is QueueTriggerAttribute)
                {
                    loops.Add(new QueueListener(function, account.CreateCloudQueueClient(), config.Queues).Run);
                }
                else
                {
                    loops.Add(new BlobListener(function, account.CreateCloudBlobClient()).Run);
                }
            }

            Console.WriteLine("Job host started");
            foreach (Action loop in loops)
            {
                new Thread(() => loop()) { IsBackground = true }.Start();
            }
            Thread.Sleep(Timeout.Infinite);
        }

        private static List<FunctionDescriptor> FindFunctions(Assembly assembly, bool timers)
        {
            var functions = new List<FunctionDescriptor>();
            foreach (Type type in assembly.GetExportedTypes().Where(t => t.IsClass))
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    foreach (ParameterInfo parameter in method.GetParameters())
                    {
                        Attribute trigger = parameter.GetCustomAttributes(false).OfType<Attribute>().FirstOrDefault(a =>
                            a is QueueTriggerAttribute || a is BlobTriggerAttribute || (timers && a is TimerTriggerAttribute));
                        if (trigger != null)
                        {
                            functions.Add(new FunctionDescriptor(method, parameter, trigger));
                            break;
                        }
                    }
                }
            }
            return functions;
        }

        private static bool IsDisabled(MethodInfo method)
        {
            DisableAttribute disable = method.GetCustomAttribute<DisableAttribute>()
                ?? method.DeclaringType.GetCustomAttribute<DisableAttribute>();
            if (disable == null)
            {
                return false;
            }
            return IsTrue(ConfigurationManager.AppSettings[disable.SettingName])
                || IsTrue(Environment.GetEnvironmentVariable(disable.SettingName));
        }

        private static bool IsTrue(string value)
        {
            bool result;
            return bool.TryParse(value, out result) && result;
        }
    }

    /// <summary>Runs a timer-triggered function at each occurrence of its schedule (UTC).</summary>
    internal sealed class TimerListener
    {
        private readonly FunctionDescriptor function;
        private readonly Extensions.CronSchedule schedule;

        public TimerListener(FunctionDescriptor function)
        {
            this.function = function;
            schedule = Extensions.CronSchedule.Parse(((TimerTriggerAttribute)function.Trigger).ScheduleExpression);
        }

        public void Run()
        {
            DateTime next = schedule.GetNextOccurrence(DateTime.UtcNow);
            while (true)
            {
                TimeSpan wait = next - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    Thread.Sleep(wait < TimeSpan.FromMinutes(1) ? wait : TimeSpan.FromMinutes(1));
                    continue;
                }
                function.Invoke(p => p == function.TriggerParameter ? new TimerInfo() : null,
                    "Timer fired at " + DateTime.UtcNow.ToString("o"));
                DateTime now = DateTime.UtcNow;
                next = schedule.GetNextOccurrence(now > next ? now : next);
            }
        }
    }
}
