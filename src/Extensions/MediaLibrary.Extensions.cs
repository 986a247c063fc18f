using System;
using System.Linq;
using System.IO;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace Ellemex.Framework.MediaLibrary.Extensions
{
    public static class CustomExtensions
    {
        /// <summary>
        /// Retrieve the string path to file from the item.
        /// </summary>
        /// <remarks>
        /// Done right from the IMediaItemBase.Uri, since somehow
        /// the GetPath() can make errors when the operation
        /// running parallel with Delete-Add operation on media items
        /// collection.
        /// </remarks>
        public static string FilePath(this IMediaItemBase item)
        {
            // Reads the path from Uri rather than GetPath(), so a missing Uri or local path is
            // reported as an argument error here.
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            if (item.Uri == null)
            {
                throw new ArgumentException("Item has no URI.", "item");
            }
            if (item.Uri.LocalPath == null)
            {
                throw new ArgumentException("Item URI describes no local path.", "item");
            }
            // Trailing separators are trimmed, so "C:\Photos\" yields "C:\Photos"; an empty local
            // path throws inside that helper.
            return item.Uri.LocalPath.RemoveTrailingDirectorySeparator();
        }

        /// <summary>
        /// Retrieve the string path to method attempt about src file or folder *BEFORE* moving/renaming
        /// </summary>
        /// <param name="args">specifies how to retrieve the source path</param>
        /// <returns>the string path to src file or folder before moving/renaming</returns>
        public static string GetPathToSource(this FileSystemEventArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }
            // If there was a rename the previous name should be retrieved, otherwise the regular path can be used.
            if (args.ChangeType != WatcherChangeTypes.Renamed)
            {
                return args.FullPath;
            }
            // Safe cast because the watcher raises Renamed only with RenamedEventArgs.
            return ((RenamedEventArgs)args).OldFullPath;
        }
    }
}
