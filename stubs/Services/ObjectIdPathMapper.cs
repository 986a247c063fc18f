// Stand-in for the host's path mapper service (IObjectIdPathMapper): the real one is a server of
// the host program that cannot be had here. It gives every folder a stable id, names a file by its
// folder's id and its escaped name, and logs moves and renames (Move) under a growing index.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.Stubs.Services
{
    public class ObjectIdPathMapper : IObjectIdPathMapper
    {
        static readonly StringComparison PathComparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        readonly object sync = new object();
        readonly Dictionary<string, long> folderIds = new Dictionary<string, long>(Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        readonly Dictionary<long, string> folderPaths = new Dictionary<long, string>();
        /// <summary>Change n (counted from 1) is at position n - 1.</summary>
        readonly List<Change> changes = new List<Change>();

        /// <summary>The index of the last logged move or rename; 0 before the first.</summary>
        public long LastChangeIndex
        {
            get { lock (sync) return changes.Count; }
        }

        /// <summary>A folder's id with an empty base name, or a file's folder id and escaped name; null when the path is not on a mounted volume.</summary>
        public MediaObjectId GetObjectId(IMediaPath path)
        {
            var uri = path == null ? null : path.FindUri();
            if (uri == null || !uri.IsFile)
            {
                return null;
            }
            var local = Normalize(uri.LocalPath);
            lock (sync)
            {
                return path.PathOnVolume.EndsWith("/", StringComparison.Ordinal) ? new MediaObjectId(FolderIdOf(local), string.Empty) : FileIdOf(local);
            }
        }

        public IEnumerable<MediaObjectId> GetObjectIds(IEnumerable<IMediaPath> paths)
        {
            return paths.Select(GetObjectId).ToList();
        }

        /// <summary>The id of a file (or, with isFolder, of a sub-folder) named baseName in the folder; null for a sub-folder of an unknown folder.</summary>
        public MediaObjectId GetObjectIdFromBaseName(long folderId, string baseName, bool isFolder)
        {
            if (!isFolder || string.IsNullOrEmpty(baseName))
            {
                return new MediaObjectId(folderId, baseName);
            }
            lock (sync)
            {
                string folder;
                return folderPaths.TryGetValue(folderId, out folder) ? new MediaObjectId(FolderIdOf(Path.Combine(folder, Uri.UnescapeDataString(baseName))), string.Empty) : null;
            }
        }

        /// <summary>Where the object is now; null when its folder id is unknown.</summary>
        public IMediaPath GetPathToObject(MediaObjectId objectId)
        {
            string folder = null;
            lock (sync)
            {
                if (objectId == null || !folderPaths.TryGetValue(objectId.FolderId, out folder))
                {
                    return null;
                }
            }
            return objectId.BaseName.Length == 0
                ? new MediaPath(new Uri(folder), true)
                : new MediaPath(new Uri(Path.Combine(folder, Uri.UnescapeDataString(objectId.BaseName))), false);
        }

        /// <summary>The changes with an index in (start, end], oldest first, as copies.</summary>
        public IEnumerable<IMediaObjectIdChange> GetChangesBetweenIndexes(long start, long end)
        {
            lock (sync)
            {
                return changes.Where((change, i) => i + 1 > start && i + 1 <= end)
                    .Select(change => (IMediaObjectIdChange)new Change(change.OldValue, change.NewValue)).ToList();
            }
        }

        /// <summary>
        /// Records that a file or folder was moved or renamed (the caller moves it on disk) and
        /// returns the change's index. A folder keeps its id, and so do the folders below it; a file
        /// takes the id of its new place.
        /// </summary>
        public long Move(string oldPath, string newPath)
        {
            oldPath = Normalize(oldPath);
            newPath = Normalize(newPath);
            lock (sync)
            {
                MediaObjectId oldId, newId;
                if (folderIds.ContainsKey(oldPath) || Directory.Exists(newPath))
                {
                    oldId = newId = new MediaObjectId(FolderIdOf(oldPath), string.Empty);
                    foreach (var folder in folderIds.Keys.Where(f => string.Equals(f, oldPath, PathComparison) || f.StartsWith(oldPath + Path.DirectorySeparatorChar, PathComparison)).ToList())
                    {
                        var id = folderIds[folder];
                        folderIds.Remove(folder);
                        folderIds[newPath + folder.Substring(oldPath.Length)] = id;
                        folderPaths[id] = newPath + folder.Substring(oldPath.Length);
                    }
                }
                else
                {
                    oldId = FileIdOf(oldPath);
                    newId = FileIdOf(newPath);
                }
                changes.Add(new Change(oldId, newId));
                return changes.Count;
            }
        }

        /// <summary>The id with its base name escaped as this mapper gives it, whichever way it was given.</summary>
        internal static MediaObjectId Canonical(MediaObjectId id)
        {
            return id == null ? null : new MediaObjectId(id.FolderId, MediaPath.EscapePath(Uri.UnescapeDataString(id.BaseName)));
        }

        static string Normalize(string path)
        {
            path = Path.GetFullPath(path);
            return path.Length > Path.GetPathRoot(path).Length ? path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : path;
        }

        MediaObjectId FileIdOf(string file)
        {
            return new MediaObjectId(FolderIdOf(Path.GetDirectoryName(file) ?? file), MediaPath.EscapePath(Path.GetFileName(file)));
        }

        long FolderIdOf(string folder)
        {
            long id;
            if (!folderIds.TryGetValue(folder, out id))
            {
                id = folderPaths.Count + 1;
                folderIds.Add(folder, id);
                folderPaths.Add(id, folder);
            }
            return id;
        }

        sealed class Change : IMediaObjectIdChange
        {
            public Change(MediaObjectId oldValue, MediaObjectId newValue)
            {
                OldValue = oldValue;
                NewValue = newValue;
            }

            public MediaObjectId OldValue { get; private set; }

            public MediaObjectId NewValue { get; set; }
        }
    }
}
