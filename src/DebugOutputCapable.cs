/*
 * Builds debug category strings that name the current thread and the reporting object. The two
 * timestamp overloads each wrap the next simpler one and end at the virtual overload. That
 * overload defaults the class name to DebugName, which is the runtime type name.
 */
using System;
using System.Text;
using Agilent.SA.InstInterfaces;

namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// Base class supplying thread-aware debug category text
    /// </summary>
    public abstract class DebugOutputCapable : IDebugNamed
    {
        public string GetDebugCategory(DateTime timeStamp, TimeSpan elapsedSinceLast)
        {
            StringBuilder category = new StringBuilder();
            category.Append(GetDebugCategory(timeStamp));
            category.Append(" ");
            category.Append(DiagStatsUtils.FormatTimestamp(elapsedSinceLast));
            return category.ToString();
        }

        public string GetDebugCategory(DateTime timeStamp)
        {
            StringBuilder category = new StringBuilder();
            // Passing null selects the string overload, so the class name falls back to DebugName.
            category.Append(GetDebugCategory(null));
            category.Append("; ");
            category.Append(timeStamp.ToShortTimeString());
            return category.ToString();
        }

        public virtual string GetDebugCategory(string className = null)
        {
            if (string.IsNullOrEmpty(className))
            {
                className = DebugName;
            }

            System.Threading.Thread debugThread = System.Threading.Thread.CurrentThread;
            string debugThreadName = debugThread.Name;
            if (string.IsNullOrEmpty(debugThreadName))
            {
                // An unnamed thread gets a label from the pool flag, so the result reads like "#7
                // - Thread Pool; ProcessDataLineItem".
                debugThreadName = debugThread.IsThreadPoolThread ? "Thread Pool" : "Unknown";
            }

            string debugMessage = string.Format("#{0} - {1}; {2}", debugThread.ManagedThreadId, debugThreadName, className);
            return debugMessage;
        }

        public virtual string DebugName { get { return this.GetType().Name; } }
    }
}
