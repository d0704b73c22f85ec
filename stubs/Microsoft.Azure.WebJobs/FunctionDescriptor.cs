// Stand-in for the Azure WebJobs SDK 2.x host: one indexed function and how it is invoked and logged.
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Microsoft.Azure.WebJobs
{
    internal sealed class FunctionDescriptor
    {
        public FunctionDescriptor(MethodInfo method, ParameterInfo triggerParameter, Attribute trigger)
        {
            Method = method;
            TriggerParameter = triggerParameter;
            Trigger = trigger;
            FunctionNameAttribute nameAttribute = method.GetCustomAttribute<FunctionNameAttribute>();
            Name = nameAttribute != null ? nameAttribute.Name : method.DeclaringType.Name + "." + method.Name;
            FullName = method.DeclaringType.FullName + "." + method.Name;
        }

        public MethodInfo Method { get; private set; }

        public ParameterInfo TriggerParameter { get; private set; }

        public Attribute Trigger { get; private set; }

        /// <summary>The name used in logs and blob receipts.</summary>
        public string Name { get; private set; }

        public string FullName { get; private set; }

        /// <summary>
        /// Binds every parameter with <paramref name="bind"/>, calls the function, waits for a
        /// returned Task and logs the outcome. Returns false when the function threw.
        /// </summary>
        public bool Invoke(Func<ParameterInfo, object> bind, string reason)
        {
            Guid id = Guid.NewGuid();
            Console.WriteLine("Executing '{0}' (Reason='{1}', Id={2})", Name, reason, id);
            try
            {
                object[] args = Method.GetParameters().Select(bind).ToArray();
                Task task = Method.Invoke(null, args) as Task;
                if (task != null)
                {
                    task.GetAwaiter().GetResult();
                }
                Console.WriteLine("Executed '{0}' (Succeeded, Id={1})", Name, id);
                return true;
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null)
                {
                    e = e.InnerException;
                }
                Console.WriteLine("Executed '{0}' (Failed, Id={1})", Name, id);
                Console.WriteLine("  {0}: {1}", e.GetType().FullName, e.Message);
                return false;
            }
        }
    }
}
