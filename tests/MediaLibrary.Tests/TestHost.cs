namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.ExceptionServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Stubs.Services;
    using Xunit;

    /// <summary>
    /// The host's part for the tests: a WPF-style application on its own thread, as a host
    /// program would have, and fresh folders.
    /// </summary>
    public static class TestHost
    {
        /// <summary>
        /// Initialized once, on first use of TestHost; StartApplication blocks until the thread has
        /// created the application.
        /// </summary>
        private static readonly Application application = StartApplication();

        public static Application Application
        {
            get { return application; }
        }

        /// <summary>
        /// Runs the action on the library's thread and hands back what failed there (Invoke only
        /// traces it).
        /// </summary>
        public static void Run(LibraryAdapter adapter, Action<MediaLibrary> action)
        {
            Exception error = null;
            // Catching here and always returning true means a false result can only come from
            // Invoke itself not running the action.
            var done = adapter.Invoke(library =>
            {
                try
                {
                    action(library);
                }
                catch (Exception e)
                {
                    error = e;
                }

                return true;
            });
            if (error != null)
            {
                // Rethrows on the test thread and keeps the original stack trace.
                ExceptionDispatchInfo.Capture(error).Throw();
            }

            Assert.True(done);
        }

        public static string NewFolder()
        {
            // A GUID in "N" form keeps folders from different tests and runs apart.
            var folder = Path.Combine(Path.GetTempPath(), "mltest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string NewFile(string folder, string name, string content = "data")
        {
            var path = Path.Combine(folder, name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        private static Application StartApplication()
        {
            Application created = null;
            // Set once the handler is in place, so created is assigned before StartApplication
            // returns it.
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                created = new Application();
                // Window messages and the shell exist only on Windows: what the library posts to
                // the application for them fails here, and the host keeps its loop running.
                Dispatcher.CurrentDispatcher.UnhandledException += (s, e) =>
                {
                    Trace.TraceWarning(e.Exception.Message);
                    // Marking it handled keeps the dispatcher loop running.
                    e.Handled = true;
                };
                ready.Set();
                Dispatcher.Run();
            });
            // A background thread does not keep the test process alive once the tests end.
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            return created;
        }
    }

    /// <summary>
    /// A host's adapter over the service stand-ins.
    /// </summary>
    public sealed class TestAdapter : LibraryAdapter
    {
        public TestAdapter(string folder, LibraryFeatures features, string prefix = "test", IGlobalStreamThumbnailProvider thumbnails = null)
            : this(folder, features, prefix, new ObjectIdPathMapper(), new SharedIndexedFolderSettings(), thumbnails)
        {
        }

        /// <summary>
        /// The metadata service and the default thumbnail store are built on this one path mapper.
        /// </summary>
        private TestAdapter(string folder, LibraryFeatures features, string prefix, ObjectIdPathMapper paths, SharedIndexedFolderSettings shared, IGlobalStreamThumbnailProvider thumbnails)
            : this(folder, features, prefix, paths, new GlobalMetadataService(paths), shared, thumbnails ?? new ThumbnailStore(paths))
        {
        }

        internal TestAdapter(string folder, LibraryFeatures features, string prefix, ObjectIdPathMapper paths, GlobalMetadataService metadata, SharedIndexedFolderSettings shared, IGlobalStreamThumbnailProvider thumbnails)
            : base(prefix, false, features, new SimpleIpc(folder), metadata, thumbnails, paths, shared)
        {
            // Reading the property forces TestHost's application to start.
            GC.KeepAlive(TestHost.Application);
            LibraryFolder = folder;
            Paths = paths;
            Metadata = metadata;
            Shared = shared;
        }

        public ObjectIdPathMapper Paths { get; private set; }

        public GlobalMetadataService Metadata { get; private set; }

        public SharedIndexedFolderSettings Shared { get; private set; }

        public override bool ReportImmediately
        {
            get { return true; }
        }
    }
}

namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using Ellemex.Framework.SmmContracts.MediaLibrary;

    /// <summary>
    /// A host's media item: a file on disk.
    /// </summary>
    public sealed class TestMediaItem : IMediaItem
    {
        public TestMediaItem(string path, MediaKind kind = MediaKind.Picture)
        {
            // new Uri needs an absolute path, which TestHost.NewFile gives under the temp folder.
            Uri = new Uri(path);
            MediaKind = kind;
        }

        public Uri Uri { get; private set; }

        public MediaKind MediaKind { get; private set; }

        public bool IsFileRemoved { get; set; }
    }
}
