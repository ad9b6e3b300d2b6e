using System;
using System.Diagnostics;
using System.IO;

namespace SelveNor
{
    /// <summary>
    /// Writes the program's trace to a log file while the returned session is not disposed.
    /// </summary>
    public class TracingModule
    {
        /// <summary>
        /// Starts tracing to logFilePath, or to ZendaRex.log in the user's configuration folder
        /// when it is null.
        /// </summary>
        public IDisposable StartTracing(string logFilePath)
        {
            logFilePath ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ZendaRex", "ZendaRex.log");
            var folder = Path.GetDirectoryName(logFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            var writer = new StreamWriter(new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            var listener = new TextWriterTraceListener(writer)
            {
                TraceOutputOptions = TraceOptions.DateTime,
            };
            Trace.Listeners.Add(listener);
            return new Session(listener);
        }

        private sealed class Session : IDisposable
        {
            private readonly TraceListener listener;

            public Session(TraceListener listener)
            {
                this.listener = listener;
            }

            public void Dispose()
            {
                Trace.Listeners.Remove(listener);
                listener.Dispose();
            }
        }
    }
}
