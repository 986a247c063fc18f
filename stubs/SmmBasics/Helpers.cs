// Stand-in for the maker's framework (SmmBasics), not served by any registry: the profilers that
// report slow calls, DebugHelper and the extension methods, written from src's callers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Ellemex.Framework.SmmBasics.Helper
{
    /// <summary>When a profiled call counts as too slow and how that is reported.</summary>
    public class DelegateProfilerArguments
    {
        public int MaxTimeInMilliseconds { get; set; }

        /// <summary>Put in front of the report.</summary>
        public string Message { get; set; }

        /// <summary>Also fail a debug assertion on a slow call.</summary>
        public bool ShallShowAssertion { get; set; }

        internal void Report(string what, long elapsedMilliseconds)
        {
            var text = string.Format(CultureInfo.InvariantCulture, "{0} {1} took {2} ms (limit {3} ms)",
                Message, what, elapsedMilliseconds, MaxTimeInMilliseconds);
            Trace.TraceWarning(text);
            if (ShallShowAssertion)
            {
                Debug.Fail(text);
            }
        }

        internal void Measure(Delegate target, Action call)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                call();
            }
            finally
            {
                if (watch.ElapsedMilliseconds > MaxTimeInMilliseconds)
                {
                    Report(target.Method.DeclaringType + "." + target.Method.Name, watch.ElapsedMilliseconds);
                }
            }
        }
    }

    /// <summary>Reports samples (using blocks) that last longer than the threshold.</summary>
    public class ThresholdProfiler
    {
        private readonly DelegateProfilerArguments arguments;

        public ThresholdProfiler(string name, int thresholdMilliseconds)
        {
            arguments = new DelegateProfilerArguments { Message = name, MaxTimeInMilliseconds = thresholdMilliseconds };
        }

        public IDisposable CreateSample()
        {
            return new Sample(arguments);
        }

        private sealed class Sample : IDisposable
        {
            private readonly DelegateProfilerArguments arguments;
            private readonly Stopwatch watch = Stopwatch.StartNew();

            public Sample(DelegateProfilerArguments arguments)
            {
                this.arguments = arguments;
            }

            public void Dispose()
            {
                if (watch.IsRunning)
                {
                    watch.Stop();
                    if (watch.ElapsedMilliseconds > arguments.MaxTimeInMilliseconds)
                    {
                        arguments.Report("sample", watch.ElapsedMilliseconds);
                    }
                }
            }
        }
    }

    /// <summary>Binds an action to its argument; Action runs it and reports it when slow.</summary>
    public class DelegateProfiler<T>
    {
        public DelegateProfiler(Action<T> action, T argument, DelegateProfilerArguments arguments)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }
            Action = () => arguments.Measure(action, () => action(argument));
        }

        public Action Action { get; private set; }
    }

    /// <summary>Binds an action to its two arguments; Action runs it and reports it when slow.</summary>
    public class DelegateProfiler<T1, T2>
    {
        public DelegateProfiler(Action<T1, T2> action, T1 argument1, T2 argument2, DelegateProfilerArguments arguments)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }
            Action = () => arguments.Measure(action, () => action(argument1, argument2));
        }

        public Action Action { get; private set; }
    }

    /// <summary>Calls an event's handlers one by one, reporting each one that is slow.</summary>
    public class EventProfiler<TEventArgs>
        where TEventArgs : EventArgs
    {
        private readonly EventHandler<TEventArgs> handler;
        private readonly DelegateProfilerArguments arguments;

        public EventProfiler(EventHandler<TEventArgs> handler, DelegateProfilerArguments arguments)
        {
            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }
            this.handler = handler;
            this.arguments = arguments;
        }

        public void Call(object sender, TEventArgs e)
        {
            if (handler == null)
            {
                return;
            }
            foreach (EventHandler<TEventArgs> single in handler.GetInvocationList())
            {
                arguments.Measure(single, () => single(sender, e));
            }
        }
    }

    public static class DebugHelper
    {
        /// <summary>A value as text for traces (invariant culture), "null" for null.</summary>
        public static string DebugString(object value)
        {
            return value == null ? "null" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}

namespace Ellemex.Framework.SmmBasics.Extensions
{
    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }

    /// <summary>File times that never throw: DateTime.MinValue when a time cannot be read.</summary>
    public static class FileInfoExtensions
    {
        public static DateTime SafeLastWriteTimeUtc(this FileInfo file)
        {
            return SafeTime(() => file.LastWriteTimeUtc);
        }

        public static DateTime SafeCreationTimeUtc(this FileInfo file)
        {
            return SafeTime(() => file.CreationTimeUtc);
        }

        private static DateTime SafeTime(Func<DateTime> read)
        {
            try
            {
                return read();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            return DateTime.MinValue;
        }
    }
}
