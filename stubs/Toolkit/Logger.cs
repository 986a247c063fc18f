// Stand-in for the maker's framework (Toolkit), not served by any registry: the log calls src/
// makes, written to System.Diagnostics.Trace.
using System.Diagnostics;
using System.Globalization;

namespace Ellemex.Framework.Toolkit
{
    public static class Logger
    {
        public static void Warn(string message)
        {
            Trace.TraceWarning(message);
        }

        public static void Error(string message)
        {
            Trace.TraceError(message);
        }

        public static void ErrorFormat(string format, params object[] args)
        {
            Trace.TraceError(string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }
}
