// Stand-in for the Azure WebJobs SDK 2.x host: finds the program's triggered functions and runs them.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.WebJobs.Extensions;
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

        // Public static methods of the entry assembly's public classes with a trigger parameter,
        // each run on its own background loop until the process ends.
        public void RunAndBlock()
        {
            CloudStorageAccount account = config.GetStorageAccount();
            var functions = new List<Function>();
            foreach (Type type in Assembly.GetEntryAssembly().GetExportedTypes().Where(t => t.IsClass))
            {
                // Only public static methods are indexed here. The WebJobs host also indexes
                // instance methods and creates their class through its job activator.
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    ParameterInfo trigger = method.GetParameters().FirstOrDefault(p => p.GetCustomAttributes(false).Any(a =>
                        a is QueueTriggerAttribute || a is BlobTriggerAttribute || (config.TimersEnabled && a is TimerTriggerAttribute)));
                    if (trigger != null)
                    {
                        functions.Add(new Function(method, trigger));
                    }
                }
            }

            Console.WriteLine("Found the following functions:");
            functions.ForEach(f => Console.WriteLine(f.Method.DeclaringType.FullName + "." + f.Method.Name));
            var loops = new List<Action>();
            foreach (Function f in functions)
            {
                DisableAttribute disable = f.Method.GetCustomAttribute<DisableAttribute>();
                if (disable != null && (IsTrue(ConfigurationManager.AppSettings[disable.SettingName])
                    || IsTrue(Environment.GetEnvironmentVariable(disable.SettingName))))
                {
                    Console.WriteLine("Function '{0}' is disabled", f.Name);
                }
                else if (f.Trigger is TimerTriggerAttribute)
                {
                    // Timer functions run on every instance here. The WebJobs host takes a
                    // singleton lock so that only one instance runs each occurrence.
                    loops.Add(() => RunTimer(f, CronSchedule.Parse(((TimerTriggerAttribute)f.Trigger).ScheduleExpression)));
                }
                else if (f.Trigger is QueueTriggerAttribute)
                {
                    loops.Add(new QueueListener(f, account.CreateCloudQueueClient(), config.Queues).Run);
                }
                else
                {
                    loops.Add(new BlobListener(f, account.CreateCloudBlobClient()).Run);
                }
            }
            Console.WriteLine("Job host started");
            loops.ForEach(loop => new Thread(() => loop()) { IsBackground = true }.Start());
            Thread.Sleep(Timeout.Infinite);
        }

        private static bool IsTrue(string value)
        {
            bool result;
            return bool.TryParse(value, out result) && result;
        }

        // Sleeps until each occurrence of the schedule (UTC), then runs the function.
        private static void RunTimer(Function f, CronSchedule schedule)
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
                // Parameters other than the trigger get null here. The WebJobs host binds types
                // such as CancellationToken, or refuses to index the function.
                f.Invoke(p => p == f.TriggerParameter ? new TimerInfo() : null, "Timer fired at " + DateTime.UtcNow.ToString("o"));
                DateTime now = DateTime.UtcNow;
                next = schedule.GetNextOccurrence(now > next ? now : next);
            }
        }
    }

    internal sealed class Function
    {
        public Function(MethodInfo method, ParameterInfo triggerParameter)
        {
            Method = method;
            TriggerParameter = triggerParameter;
            Trigger = (Attribute)triggerParameter.GetCustomAttributes(false).First(a =>
                a is QueueTriggerAttribute || a is BlobTriggerAttribute || a is TimerTriggerAttribute);
            FunctionNameAttribute nameAttribute = method.GetCustomAttribute<FunctionNameAttribute>();
            Name = nameAttribute != null ? nameAttribute.Name : method.DeclaringType.Name + "." + method.Name;
        }

        public MethodInfo Method { get; private set; }

        public ParameterInfo TriggerParameter { get; private set; }

        public Attribute Trigger { get; private set; }

        // The name used in logs and blob receipts.
        public string Name { get; private set; }

        // Binds each parameter, calls the function, waits for a returned Task and logs the outcome.
        public bool Invoke(Func<ParameterInfo, object> bind, string reason)
        {
            Guid id = Guid.NewGuid();
            Console.WriteLine("Executing '{0}' (Reason='{1}', Id={2})", Name, reason, id);
            try
            {
                Task task = Method.Invoke(null, Method.GetParameters().Select(bind).ToArray()) as Task;
                if (task != null)
                {
                    task.GetAwaiter().GetResult();
                }
                Console.WriteLine("Executed '{0}' (Succeeded, Id={1})", Name, id);
                return true;
            }
            catch (Exception e)
            {
                e = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Console.WriteLine("Executed '{0}' (Failed, Id={1})", Name, id);
                Console.WriteLine("  {0}: {1}", e.GetType().FullName, e.Message);
                return false;
            }
        }
    }
}
