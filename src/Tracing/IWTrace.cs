using System;
using System.Diagnostics;
using System.Reflection;

namespace MinoTia.Tracing
{
    /// <summary>
    /// Writes an entry line and an exit line with the call duration through System.Diagnostics.Trace.
    /// Both are enabled by the setting EIS_TRACE (an environment variable) set to "true".
    /// </summary>
    public static class IWTrace
    {
        public static bool IsEntryEnabled
        {
            get { return IsEnabled(); }
        }

        public static bool IsExitEnabled
        {
            get { return IsEnabled(); }
        }

        public static void Entry(MethodBase method, DateTime entry)
        {
            Trace.WriteLine(entry.ToString("o") + " Entry " + method.DeclaringType.FullName + "." + method.Name);
        }

        public static void Exit(MethodBase method, DateTime exit, DateTime entry)
        {
            Trace.WriteLine(exit.ToString("o") + " Exit " + method.DeclaringType.FullName + "." + method.Name +
                " (" + (exit - entry).TotalMilliseconds + " ms)");
        }

        private static bool IsEnabled()
        {
            return String.Equals(Environment.GetEnvironmentVariable("EIS_TRACE"), "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
