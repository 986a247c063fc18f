// Stand-in for the host's thumbnail stores: the thumbnail service (IGlobalStreamThumbnailProvider)
// and its older file-based store (IGlobalThumbnailProvider). The real ones are servers of the host
// program that cannot be had here. Both keep a thumbnail per media object and size, made for one
// file time; neither can extract thumbnails from media files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.Stubs.Services
{
    /// <summary>Keeps the thumbnails put, in memory.</summary>
    public class ThumbnailStore : IGlobalStreamThumbnailProvider
    {
        readonly IObjectIdPathMapper pathMapper;
        readonly Dictionary<Tuple<MediaObjectId, ThumbnailSize>, Tuple<DateTime, byte[]>> thumbnails = new Dictionary<Tuple<MediaObjectId, ThumbnailSize>, Tuple<DateTime, byte[]>>();

        public ThumbnailStore(IObjectIdPathMapper pathMapper)
        {
            if (pathMapper == null)
            {
                throw new ArgumentNullException("pathMapper");
            }
            this.pathMapper = pathMapper;
        }

        public bool IsThumbnailExisting(IMediaPath path, ThumbnailSize size, DateTime fileModificationTime)
        {
            return Find(pathMapper.GetObjectId(path), size, fileModificationTime) != null;
        }

        /// <summary>A read-only copy of the thumbnail made for the query's file time; null when there is none.</summary>
        public Stream GetThumbnailStream(ThumbnailQuery query)
        {
            var data = query == null ? null : Find(query.ObjectId, query.Size, query.FileModificationTime);
            return data == null ? null : new MemoryStream(data, false);
        }

        /// <summary>Keeps the rest of the stream as the object's thumbnail of that size, replacing an older one.</summary>
        public void PutThumbnail(MediaObjectId objectId, ThumbnailSize size, DateTime fileModificationTime, Stream thumbnail)
        {
            if (objectId == null || thumbnail == null)
            {
                throw new ArgumentNullException(objectId == null ? "objectId" : "thumbnail");
            }
            var copy = new MemoryStream();
            thumbnail.CopyTo(copy);
            lock (thumbnails)
            {
                thumbnails[Tuple.Create(ObjectIdPathMapper.Canonical(objectId), size)] = Tuple.Create(Utc(fileModificationTime), copy.ToArray());
            }
        }

        byte[] Find(MediaObjectId objectId, ThumbnailSize size, DateTime fileModificationTime)
        {
            Tuple<DateTime, byte[]> entry;
            lock (thumbnails)
            {
                return objectId != null && thumbnails.TryGetValue(Tuple.Create(ObjectIdPathMapper.Canonical(objectId), size), out entry)
                    && entry.Item1 == Utc(fileModificationTime) ? entry.Item2 : null;
            }
        }

        internal static DateTime Utc(DateTime time)
        {
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
        }
    }

    /// <summary>Keeps each thumbnail as a file in a folder.</summary>
    public class FileThumbnailStore : IGlobalThumbnailProvider
    {
        readonly string folder;
        readonly IObjectIdPathMapper pathMapper;

        public FileThumbnailStore(string folder, IObjectIdPathMapper pathMapper)
        {
            if (folder == null || pathMapper == null)
            {
                throw new ArgumentNullException(folder == null ? "folder" : "pathMapper");
            }
            this.folder = Directory.CreateDirectory(folder).FullName;
            this.pathMapper = pathMapper;
        }

        public bool IsThumbnailExisting(IMediaPath path, ThumbnailSize size, DateTime fileModificationTime)
        {
            var file = FileOf(pathMapper.GetObjectId(path), size, fileModificationTime);
            return file != null && System.IO.File.Exists(file);
        }

        public IMediaPath GetThumbnail(MediaObjectId objectId, ThumbnailSize size, DateTime fileModificationTime)
        {
            var file = FileOf(objectId, size, fileModificationTime);
            return file != null && System.IO.File.Exists(file) ? new MediaPath(new Uri(file)) : null;
        }

        /// <summary>Writes a thumbnail into the store (as the host's old store was filled) and returns its file.</summary>
        public string PutThumbnail(MediaObjectId objectId, ThumbnailSize size, DateTime fileModificationTime, byte[] thumbnail)
        {
            var file = FileOf(objectId, size, fileModificationTime);
            if (file == null || thumbnail == null)
            {
                throw new ArgumentNullException(file == null ? "objectId" : "thumbnail");
            }
            System.IO.File.WriteAllBytes(file, thumbnail);
            return file;
        }

        /// <summary>Folder id, base name (hex of its UTF-8 bytes), size and file time make the file name.</summary>
        string FileOf(MediaObjectId objectId, ThumbnailSize size, DateTime fileModificationTime)
        {
            if (objectId == null)
            {
                return null;
            }
            var name = Encoding.UTF8.GetBytes(Uri.UnescapeDataString(objectId.BaseName));
            return Path.Combine(folder, string.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2}-{3}.jpg", objectId.FolderId,
                string.Concat(name.Select(b => b.ToString("x2", CultureInfo.InvariantCulture))), size, ThumbnailStore.Utc(fileModificationTime).Ticks));
        }
    }
}
