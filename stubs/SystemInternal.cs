// Replacement for the maker's library Agilent.SA.SystemInternal: the instrument's message logger.
// Each entry is written, with its entry type, through System.Diagnostics.Trace.
using System;
using System.Diagnostics;
using System.Text;

namespace Agilent.SA.SystemInternal
{
    public sealed class MessageLogger
    {
        private static readonly MessageLogger _instance = new MessageLogger();

        public static MessageLogger Instance { get { return _instance; } }

        public void PublishData(string message, EventLogEntryType entryType)
        {
            Trace.WriteLine(message, entryType.ToString());
        }

        public void Publish(string message, EventLogEntryType entryType)
        {
            PublishData(message, entryType);
        }

        public void PublishException(Exception ex)
        {
            PublishData(ExceptionToFormattedString(ex), EventLogEntryType.Error);
        }

        public void PublishException(string message, Exception ex)
        {
            PublishException(message, ex, EventLogEntryType.Error);
        }

        public void PublishException(string message, Exception ex, EventLogEntryType entryType)
        {
            PublishData(message + Environment.NewLine + ExceptionToFormattedString(ex), entryType);
        }

        public static string ExceptionToFormattedString(Exception ex)
        {
            var text = new StringBuilder();
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current != ex)
                    text.AppendLine("--- Inner exception ---");
                text.AppendFormat("{0}: {1}", current.GetType().FullName, current.Message).AppendLine();
                text.AppendLine(current.StackTrace);
            }
            return text.ToString();
        }
    }
}
