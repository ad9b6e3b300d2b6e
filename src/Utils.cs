using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

namespace SelveNor
{
    /// <summary>
    /// Shared helpers: the environment information, tracing and error logging.
    /// </summary>
    public static class Utils
    {
        public static IEnvironmentInformation EnvironmentInfo { get; set; } = new GenericEnvironmentInformation();

        public static string FormatInvariant(IFormattable formattable)
        {
            return formattable?.ToString(null, CultureInfo.InvariantCulture);
        }

        public static IEnumerable<T> EmptyIfNull<T>(IEnumerable<T> source)
        {
            return source ?? Array.Empty<T>();
        }

        public static void TraceInformation(string message)
        {
            System.Diagnostics.Trace.TraceInformation(message);
        }

        public static void TraceError(string message)
        {
            System.Diagnostics.Trace.TraceError(message);
        }

        /// <summary>
        /// The message is built only when verbose logging is on.
        /// </summary>
        public static void TraceVerbose(Func<string> message)
        {
            if (EnvironmentInfo?.VerboseLoggingEnabled == true)
            {
                System.Diagnostics.Trace.WriteLine(message());
            }
        }

        public static void Trace(Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(ex?.ToString());
        }

        public static void LogError(Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ex?.ToString());
        }

        /// <summary>
        /// Runs the action; an exception is logged, not thrown.
        /// </summary>
        public static void ExecuteAndLogError(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Awaits the task; an exception is logged, not thrown.
        /// </summary>
        public static async Task ExecuteTaskAndLogError(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Waits for the task and throws its own exception, not an AggregateException.
        /// </summary>
        public static void TaskWait(Task task)
        {
            task.GetAwaiter().GetResult();
        }
    }
}
