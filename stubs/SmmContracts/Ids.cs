// Stand-in for the maker's framework (SmmContracts), not served by any registry: media object
// ids and thumbnail queries, written from their callers in src/.
using System;

namespace Ellemex.Framework.SmmContracts
{
    /// <summary>
    /// Names a media object by the path mapper's id of its folder and its (escaped) base name;
    /// a folder's own id has an empty base name.
    /// </summary>
    public interface IMediaObjectId
    {
        long FolderId { get; }

        string BaseName { get; }
    }

    /// <summary>
    /// One entry of the path mapper's change log: an object that moved or was renamed.
    /// </summary>
    public interface IMediaObjectIdChange
    {
        MediaObjectId OldValue { get; }

        MediaObjectId NewValue { get; set; }
    }

    public sealed class MediaObjectId : IMediaObjectId, IEquatable<MediaObjectId>
    {
        public MediaObjectId(long folderId, string baseName)
        {
            FolderId = folderId;
            BaseName = baseName ?? string.Empty;
        }

        public long FolderId { get; private set; }

        public string BaseName { get; private set; }

        public bool Equals(MediaObjectId other)
        {
            return other != null && other.FolderId == FolderId && string.Equals(other.BaseName, BaseName, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MediaObjectId);
        }

        public override int GetHashCode()
        {
            return FolderId.GetHashCode() ^ StringComparer.Ordinal.GetHashCode(BaseName);
        }

        public override string ToString()
        {
            return FolderId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + BaseName;
        }
    }

    /// <summary>
    /// Asks the thumbnail service for one thumbnail of a media object as it was at a given
    /// modification time.
    /// </summary>
    public class ThumbnailQuery
    {
        public ThumbnailQuery(MediaObjectId objectId, DateTime fileModificationTime, ThumbnailSize size, GmdsUpdate update, ThumbnailExtraction extraction)
        {
            ObjectId = objectId;
            FileModificationTime = fileModificationTime;
            Size = size;
            Update = update;
            Extraction = extraction;
        }

        public MediaObjectId ObjectId { get; private set; }

        public DateTime FileModificationTime { get; private set; }

        public ThumbnailSize Size { get; private set; }

        public GmdsUpdate Update { get; private set; }

        public ThumbnailExtraction Extraction { get; private set; }
    }
}
