// The start: a short host program. It plays the host's part (the application, the services, an
// adapter) and imports, tags and collects the media files named on its command line.
namespace Ellemex.Framework.MediaLibrary.Example
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Framework.SmmContracts.MediaLibrary;
    using Ellemex.Stubs.Services;

    /// <summary>
    /// The host's library adapter. It turns on file scanning, drive management and folder
    /// management. The metadata service and the thumbnail store are built on the same path mapper
    /// the adapter is given.
    /// </summary>
    internal sealed class HostAdapter : LibraryAdapter
    {
        public HostAdapter(string libraryFolder, ObjectIdPathMapper paths)
            : base("example", false, LibraryFeatures.FileScanner | LibraryFeatures.DriveManagement | LibraryFeatures.FolderManagement,
                   new SimpleIpc(), new GlobalMetadataService(paths), new ThumbnailStore(paths), paths, new SharedIndexedFolderSettings())
        {
            LibraryFolder = libraryFolder;
        }

        public override bool ReportImmediately
        {
            get { return true; }
        }
    }

    /// <summary>
    /// A command-line file offered to the library. Its media kind comes only from the extension,
    /// compared in lower case: ".MP3" gives Music, ".avi" gives Video, and ".jpg", ".txt" or no
    /// extension all give Picture.
    /// </summary>
    internal sealed class MediaItem : IMediaItem
    {
        public MediaItem(string path)
        {
            // GetFullPath resolves relative arguments against the current directory, so the Uri is
            // always absolute.
            Uri = new Uri(Path.GetFullPath(path));
            var extension = Path.GetExtension(path).ToLowerInvariant();
            MediaKind = extension == ".mp3" || extension == ".wav" ? MediaKind.Music
                : extension == ".mp4" || extension == ".avi" ? MediaKind.Video : MediaKind.Picture;
        }

        public Uri Uri { get; private set; }

        public MediaKind MediaKind { get; private set; }

        /// <summary>
        /// Every item given on the command line is reported as present.
        /// </summary>
        public bool IsFileRemoved
        {
            get { return false; }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Returns 2 when no library folder is given and 0 after a run. With only the folder given,
        /// no files are imported, but the album is still loaded or created and everything is
        /// printed.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: MediaLibraryExample.exe <library-folder> <media files...>");
                return 2;
            }

            // The application must exist before the adapter is built, and the finally block relies
            // on Application.Current being set.
            StartApplication();
            var adapter = new HostAdapter(Path.GetFullPath(args[0]), new ObjectIdPathMapper());
            try
            {
                adapter.Invoke(library =>
                {
                    // ToList runs the import once, because both the tagging and the album step
                    // below use the resulting list.
                    var files = library.AddFiles(args.Skip(1).Select(path => (IMediaItem)new MediaItem(path))).ToList();
                    Tag.AddTagsToFiles(library, files, new[] { "example" }, TagTypeValue.UserTag);
                    // A later run finds the album saved by an earlier one; only when none is found
                    // is a new album created.
                    var album = Playlist.LoadPlaylist(library.Entities, "Example album", (int)PlaylistType.AlbumList, AlbumSortingMode.Manually)
                        ?? Playlist.CreateNewPlaylist(library.Entities, "Example album", PlaylistType.AlbumList, AlbumSortingMode.Manually);
                    // Lists the file keys already in the album, so a file whose key is already
                    // there is not added a second time.
                    var inAlbum = library.Entities.PlaylistFile.Where(entry => entry.FKPlaylist == album.PKPlaylist).Select(entry => entry.FKFile).ToList();
                    album.AddFiles(files.Select(file => file.PKFile).Where(key => !inAlbum.Contains(key)).ToList());
                    library.Save();
                    Print(library);
                });
            }
            finally
            {
                // Runs even when the library work throws. The adapter is closed while the
                // dispatcher loop still runs, and InvokeShutdown then ends that loop.
                adapter.Close();
                Application.Current.Dispatcher.InvokeShutdown();
            }

            return 0;
        }

        /// <summary>
        /// Prints each drive, its folders and their files with tags, then each playlist's entries
        /// ordered by Position. Each query is turned into a list before it is looped over. First
        /// throws if an entry names a file that does not exist.
        /// </summary>
        private static void Print(MediaLibrary library)
        {
            foreach (var drive in library.Entities.Drive.ToList())
            {
                Console.WriteLine("drive '{0}' connected={1}", drive.DriveName, drive.IsConnected);
                foreach (var folder in drive.Folders.ToList())
                {
                    Console.WriteLine("  folder {0}", folder.FolderName);
                    foreach (var file in folder.Files.ToList())
                    {
                        var tags = Tag.GetTagsOfFile(library, file.PKFile).Select(tag => tag.TagName);
                        Console.WriteLine("    file {0}{1} [{2}] tags: {3}", file.FileName, file.Extension, file.MediaKindString, string.Join(", ", tags));
                    }
                }
            }

            foreach (var album in library.Entities.Playlist.ToList())
            {
                Console.WriteLine("album {0}", album.Name);
                foreach (var entry in library.Entities.PlaylistFile.Where(entry => entry.FKPlaylist == album.PKPlaylist).OrderBy(entry => entry.Position).ToList())
                {
                    var file = library.Entities.File.First(f => f.PKFile == entry.FKFile);
                    Console.WriteLine("  {0}. {1}{2}", entry.Position, file.FileName, file.Extension);
                }
            }
        }

        /// <summary>
        /// The host's WPF application, with its dispatcher loop on its own thread.
        /// </summary>
        private static void StartApplication()
        {
            // StartApplication returns only after the new thread has created the Application, so
            // Application.Current is set for the caller.
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                new Application();
                // Window messages and the shell exist only on Windows: what the library posts to
                // the application for them fails here, and the host keeps its loop running.
                Dispatcher.CurrentDispatcher.UnhandledException += (s, e) => e.Handled = true;
                ready.Set();
                Dispatcher.Run();
            });
            // As a background thread, it cannot keep the process alive after Main returns.
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
        }
    }
}
