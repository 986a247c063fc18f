// Stand-in for the maker's framework (SmmBasics), not served by any registry: the background task
// system (Task, MutexTask, BlockingTask, TaskScheduler), written from src's callers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.Framework.SmmBasics
{
    /// <summary>
    /// Order in which the scheduler runs waiting tasks; a higher value runs first.
    /// </summary>
    public enum TaskPriority
    {
        VeryLow = 0,
        Low,
        SyncMediaLibrary,
        High,
        /// <summary>Above the library's own work, so a blocking task holds back all but erasing.</summary>
        SmmBlockScan,
        VeryHigh,
    }

    public class TaskCompletedEventArgs : EventArgs
    {
        public TaskCompletedEventArgs(Task task)
        {
            Task = task;
        }

        public Task Task { get; private set; }
    }

    /// <summary>
    /// A piece of background work the TaskScheduler runs on its thread: ProcessChunk is called
    /// until it returns false (or the task is aborted), then OnTaskCompleted raises Completed and
    /// the scheduler disposes the task.
    /// </summary>
    public abstract class Task : IDisposable
    {
        private volatile bool isAborted;
        private volatile bool isCompleted;
        private bool isStarted;
        private int isDisposed;

        protected Task(TaskPriority priority)
        {
            Priority = priority;
        }

        internal TaskPriority Priority { get; private set; }

        /// <summary>Order of Add, so tasks of one priority run first come, first served.</summary>
        internal long Sequence { get; set; }

        /// <summary>Set by TaskScheduler.Add; from then on the scheduler disposes the task.</summary>
        internal bool IsScheduled { get; set; }

        public bool IsCompleted
        {
            get { return isCompleted; }
        }

        public bool IsAborted
        {
            get { return isAborted; }
        }

        /// <summary>Raised on the scheduler's thread when the task has ended, also when aborted.</summary>
        public event EventHandler<TaskCompletedEventArgs> Completed;

        /// <summary>Ends the task before its next chunk; a chunk that is running finishes first.</summary>
        public void Abort()
        {
            isAborted = true;
        }

        /// <summary>Does one portion of the work; returns true while work is left.</summary>
        protected abstract bool ProcessChunk();

        /// <summary>Called once, on the scheduler's thread, before the first chunk.</summary>
        internal virtual void OnTaskStarting()
        {
        }

        /// <summary>Called when the task ends or got aborted; raises Completed.</summary>
        protected virtual void OnTaskCompleted()
        {
            var handler = Completed;
            if (handler != null)
            {
                handler(this, new TaskCompletedEventArgs(this));
            }
        }

        /// <summary>Runs the next chunk; false when the task has ended.</summary>
        internal bool RunChunk()
        {
            if (isAborted)
            {
                return false;
            }
            if (!isStarted)
            {
                isStarted = true;
                OnTaskStarting();
            }
            return !isAborted && ProcessChunk();
        }

        internal void Complete()
        {
            isCompleted = true;
            try
            {
                OnTaskCompleted();
            }
            finally
            {
                DisposeOnce();
            }
        }

        /// <summary>
        /// A task added to a scheduler is only aborted here, if it has not ended, and disposed by
        /// the scheduler when it has ended, so its chunks never run on disposed state.
        /// </summary>
        public void Dispose()
        {
            if (IsScheduled)
            {
                if (!isCompleted)
                {
                    Abort();
                }
                return;
            }
            DisposeOnce();
        }

        private void DisposeOnce()
        {
            if (Interlocked.Exchange(ref isDisposed, 1) == 0)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>Disposing a task that has not ended aborts it.</summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !isCompleted)
            {
                isAborted = true;
            }
        }
    }

    /// <summary>
    /// A task that tells the other instances when it starts and ends (startMessage and endMessage
    /// on the IPC) and, with useSystemMutex, runs only while it holds the named system mutex,
    /// waiting at most timeoutMilliseconds for it; a task that does not get the mutex is aborted.
    /// </summary>
    public abstract class MutexTask : Task
    {
        private readonly SimpleIpcMessage startMessage;
        private readonly SimpleIpcMessage endMessage;
        private readonly string name;
        private readonly bool useSystemMutex;
        private Mutex mutex;
        private bool hasStarted;

        protected MutexTask(TaskPriority priority, ISimpleIpc ipc, SimpleIpcMessage startMessage, SimpleIpcMessage endMessage,
            string name, int timeoutMilliseconds, bool useSystemMutex = true)
            : base(priority)
        {
            Ipc = ipc;
            this.startMessage = startMessage;
            this.endMessage = endMessage;
            this.name = name;
            TimeoutMilliseconds = timeoutMilliseconds;
            this.useSystemMutex = useSystemMutex;
        }

        protected ISimpleIpc Ipc { get; private set; }

        internal int TimeoutMilliseconds { get; private set; }

        internal override void OnTaskStarting()
        {
            if (useSystemMutex)
            {
                var named = new Mutex(false, "Ellemex.SmmBasics.MutexTask." + name);
                bool acquired;
                try
                {
                    acquired = named.WaitOne(TimeoutMilliseconds);
                }
                catch (AbandonedMutexException)
                {
                    acquired = true;
                }
                if (!acquired)
                {
                    named.Dispose();
                    Trace.TraceWarning("MutexTask {0}: mutex not acquired within {1} ms, task aborted", name, TimeoutMilliseconds);
                    Abort();
                    return;
                }
                mutex = named;
            }
            hasStarted = true;
            if (Ipc != null)
            {
                Ipc.Broadcast(startMessage);
            }
        }

        protected override void OnTaskCompleted()
        {
            // Runs on the scheduler's thread, which took the mutex.
            if (mutex != null)
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
                mutex = null;
            }
            if (hasStarted && Ipc != null)
            {
                Ipc.Broadcast(endMessage);
            }
            base.OnTaskCompleted();
        }
    }

    /// <summary>
    /// Occupies the scheduler for timeoutMilliseconds (or until aborted or disposed), so that no
    /// task of lower priority runs meanwhile; tasks of higher priority still run between its
    /// chunks.
    /// </summary>
    public class BlockingTask : MutexTask
    {
        private Stopwatch elapsed;

        public BlockingTask(TaskPriority priority, ISimpleIpc ipc, SimpleIpcMessage startMessage, SimpleIpcMessage endMessage,
            string name, int timeoutMilliseconds, bool useSystemMutex = true)
            : base(priority, ipc, startMessage, endMessage, name, timeoutMilliseconds, useSystemMutex)
        {
        }

        protected override bool ProcessChunk()
        {
            if (elapsed == null)
            {
                elapsed = Stopwatch.StartNew();
            }
            long remaining = TimeoutMilliseconds - elapsed.ElapsedMilliseconds;
            if (remaining <= 0 || IsAborted)
            {
                return false;
            }
            Thread.Sleep((int)Math.Min(remaining, 50));
            return true;
        }
    }

    /// <summary>
    /// Runs the added tasks on its own background thread, one chunk at a time: before each chunk
    /// it takes the waiting task of highest priority (the earliest added among equals), so a task
    /// added later with a higher priority runs before the next chunk of a lower one.
    /// </summary>
    public class TaskScheduler
    {
        private readonly object gate = new object();
        private readonly List<Task> tasks = new List<Task>();
        private readonly Thread thread;
        private long sequence;
        private bool isShutdown;

        /// <summary>The tasks broadcast on their own IPC; the scheduler itself sends nothing.</summary>
        public TaskScheduler(ISimpleIpc ipc)
        {
            thread = new Thread(Run) { IsBackground = true, Name = "SmmBasics.TaskScheduler" };
            thread.Start();
        }

        public void Add(Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }
            lock (gate)
            {
                task.IsScheduled = true;
                if (!isShutdown)
                {
                    task.Sequence = ++sequence;
                    tasks.Add(task);
                    Monitor.PulseAll(gate);
                    return;
                }
            }

            // Shut down: the task ends as Shutdown ends a task that had not ended.
            task.Abort();
            Complete(task);
        }

        /// <summary>
        /// Stops the scheduler: the running chunk finishes, every task not ended is aborted and
        /// completed. Waits up to 10 seconds for that unless called on the scheduler's thread.
        /// </summary>
        public void Shutdown()
        {
            lock (gate)
            {
                isShutdown = true;
                Monitor.PulseAll(gate);
            }
            if (Thread.CurrentThread != thread)
            {
                thread.Join(TimeSpan.FromSeconds(10));
            }
        }

        private void Run()
        {
            while (true)
            {
                Task next = null;
                lock (gate)
                {
                    while (!isShutdown && tasks.Count == 0)
                    {
                        Monitor.Wait(gate);
                    }
                    if (isShutdown)
                    {
                        break;
                    }
                    foreach (var task in tasks)
                    {
                        if (next == null || task.Priority > next.Priority
                            || (task.Priority == next.Priority && task.Sequence < next.Sequence))
                        {
                            next = task;
                        }
                    }
                }

                bool hasMore;
                try
                {
                    hasMore = next.RunChunk();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Task {0} failed and is aborted: {1}", next, ex);
                    next.Abort();
                    hasMore = false;
                }
                if (!hasMore)
                {
                    lock (gate)
                    {
                        tasks.Remove(next);
                    }
                    Complete(next);
                }
            }

            List<Task> rest;
            lock (gate)
            {
                rest = new List<Task>(tasks);
                tasks.Clear();
            }
            foreach (var task in rest)
            {
                task.Abort();
                Complete(task);
            }
        }

        private static void Complete(Task task)
        {
            try
            {
                task.Complete();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Completing task {0} failed: {1}", task, ex);
            }
        }
    }
}
