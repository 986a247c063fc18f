/*
 * Raises WindowsLibraryChanged after a Windows library definition file changes. The static
 * constructor runs once and watches *.library-ms files in the Libraries known folder, but only
 * when the helper reports that libraries are supported and the folder exists. If not, or if setup
 * throws, the exception is traced and nothing is watched. A change, delete or rename only starts a
 * half-second dispatcher timer. When the timer ticks it stops itself and raises the event once, so
 * notifications that arrive before the tick produce a single event.
 */
using System;
using System.IO;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary.Helper;

namespace Ellemex.Framework.MediaLibrary.FolderManagement
{
    public class IndexedFoldersChangedEventArgs : EventArgs
    {
        public IndexedFoldersChangedEventArgs(SupersedeDetectionResult result, MediaLibrary mediaLibrary)
        {
            Result = result;
            MediaLibrary = mediaLibrary;
        }

        public SupersedeDetectionResult Result { get; private set; }
        public MediaLibrary MediaLibrary { get; private set; }
    }

    public static class WindowsLibrariesWatcher
    {
        private static FileSystemWatcher libraryDefinitionWatcher;
        private static DispatcherTimer timer;
        public static event EventHandler<EventArgs> WindowsLibraryChanged;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        static WindowsLibrariesWatcher()
        {
            try
            {
                if (WindowsLibraryHelper.AreLibrariesSupported
                    && WindowsLibraryHelper.LibrariesKnownFolder != null)
                {
                    // ApplicationIdle priority delays the tick until the dispatcher has no more
                    // important work to do.
                    timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = TimeSpan.FromSeconds(0.5) };
                    timer.Tick += timer_Event;


                    libraryDefinitionWatcher = new FileSystemWatcher(WindowsLibraryHelper.LibrariesKnownFolder.Path)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                        Filter = "*.library-ms"
                    };
                    libraryDefinitionWatcher.Changed += libraryDefinitionWatcher_Changed;
                    libraryDefinitionWatcher.Deleted += libraryDefinitionWatcher_Changed;
                    libraryDefinitionWatcher.Renamed += libraryDefinitionWatcher_Changed;
                    // No events arrive until this is set, so it comes after the handlers are
                    // attached.
                    libraryDefinitionWatcher.EnableRaisingEvents = true;
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
        }

        private static void libraryDefinitionWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Starting a timer that is already running does not add a second tick.
            timer.Start();
        }

        private static void timer_Event(object sender, EventArgs e)
        {
            timer.Stop();
            // The event carries a null sender because the class is static.
            if (WindowsLibraryChanged != null)
                WindowsLibraryChanged(null, new EventArgs());
        }
    }
}
