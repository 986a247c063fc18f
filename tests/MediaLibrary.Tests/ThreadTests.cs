/*
 * Exercises ForegroundThreadWithDispatcher. Invoke and BeginInvoke run their work on the worker's
 * own thread, and a nested Invoke from that thread runs inline. A failing Invoke yields the type's
 * default and is logged. Close ends the thread, and later calls do nothing. LogLines finds the
 * logged failures by running grep over the session logs.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Threading;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Xunit;

    public class ThreadTests
    {
        [Fact]
        public void InvokeRunsOnTheWorkerThreadAndInlineFromIt()
        {
            using (var worker = new ForegroundThreadWithDispatcher("j1.invoke", ApartmentState.MTA))
            {
                Assert.NotSame(Thread.CurrentThread, worker.Thread);
                // Invoke returns the action's result computed on the worker thread.
                Assert.Same(worker.Thread, worker.Invoke(() => Thread.CurrentThread));
                Assert.False(worker.CheckAccess());

                // From its own thread a synchronous Invoke runs at once instead of waiting behind
                // the running call.
                var inner = worker.Invoke(() => worker.CheckAccess() ? worker.Invoke(() => 42) : 0);
                Assert.Equal(42, inner);
            }
        }

        [Fact]
        public void ExceptionInsideInvokeIsTracedAndGivesDefault()
        {
            GC.KeepAlive(TestHost.Application);
            // A unique marker, so that log lines from other runs are not counted.
            var marker = "j1-invoke-failure-" + Guid.NewGuid().ToString("N");
            using (var worker = new ForegroundThreadWithDispatcher("j1.failure", ApartmentState.MTA))
            {
                // A throwing action gives default(int) and default(string), and the worker keeps
                // serving afterwards.
                Assert.Equal(0, worker.Invoke<int>(() => { throw new InvalidOperationException(marker); }));
                Assert.Null(worker.Invoke<string>(() => { throw new InvalidOperationException(marker); }));
                Assert.Equal(7, worker.Invoke(() => 7));
            }

            // The two failures together leave at least two log lines holding the marker.
            Assert.True(LogLines(marker).Count() >= 2);
        }

        [Fact]
        public void BeginInvokeCompletesOnTheWorkerThread()
        {
            using (var worker = new ForegroundThreadWithDispatcher("j1.begin", ApartmentState.MTA))
            {
                var gate = new ManualResetEvent(false);
                var done = new ManualResetEvent(false);
                Thread ranOn = null, completedOn = null;
                // Blocks the worker on gate, so the next operation stays Pending until gate is
                // set.
                worker.BeginInvoke(() => gate.WaitOne());
                var operation = worker.BeginInvoke(DispatcherPriority.Background, () => ranOn = Thread.CurrentThread);
                operation.Completed += (s, e) =>
                {
                    completedOn = Thread.CurrentThread;
                    done.Set();
                };
                Assert.Equal(DispatcherOperationStatus.Pending, operation.Status);

                gate.Set();
                // Waits up to 10 s for Completed, which is raised on the worker thread.
                Assert.True(done.WaitOne(10000));
                Assert.Equal(DispatcherOperationStatus.Completed, operation.Status);
                Assert.Same(worker.Thread, ranOn);
                Assert.Same(worker.Thread, completedOn);
            }
        }

        [Fact]
        public void CloseEndsTheThreadRaisesTerminatedAndLaterCallsDoNothing()
        {
            var worker = new ForegroundThreadWithDispatcher("j1.close", ApartmentState.MTA);
            var thread = worker.Thread;
            Thread terminatedOn = null;
            worker.Terminated += (s, e) => terminatedOn = Thread.CurrentThread;
            Assert.NotNull(worker.Dispatcher);

            // Close returns only after the thread has ended and Terminated has run on it.
            worker.Close();

            Assert.False(thread.IsAlive);
            Assert.Same(thread, terminatedOn);
            Assert.Null(worker.Dispatcher);
            var ran = false;
            // After Close, Invoke runs nothing and returns default, BeginInvoke returns null and
            // CheckAccess is false.
            worker.Invoke(() => ran = true);
            Assert.Equal(0, worker.Invoke(() => 5));
            Assert.Null(worker.BeginInvoke(() => ran = true));
            Assert.False(ran);
            Assert.False(worker.CheckAccess());
        }

        /// <summary>
        /// Lines of the session logs (MHLog under the default library folder) that hold the text;
        /// read by another process, as Mono shares a file opened for writing with no reader of its own.
        /// </summary>
        internal static string[] LogLines(string text)
        {
            var folder = Path.Combine(MediaLibrary.DefaultLibraryFolder, "MHLog");
            // -r searches the folder recursively, -h leaves out file names, and -F takes the text
            // literally; the text is placed inside double quotes on the command line.
            var grep = new ProcessStartInfo("grep", "-rhF -e \"" + text + "\" \"" + folder + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(grep))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block grep.
                var lines = process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                process.WaitForExit();
                return lines;
            }
        }
    }
}
