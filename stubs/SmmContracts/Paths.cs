// Stand-in for the maker's framework (SmmContracts), not served by any registry: the path,
// volume and media item contracts, written from their callers in src/.
using System;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace Ellemex.Framework.SmmContracts
{
    /// <summary>
    /// Identifies the volume (mounted file system) a media path lives on.
    /// </summary>
    public interface IVolumeDescriptor
    {
        string VolumeLabel { get; }

        /// <summary>The string kept in Drive.VolumeId.</summary>
        string Serialize();

        /// <summary>How well another descriptor names the same volume; Invalid when not at all.</summary>
        MatchingScore CompareTo(IVolumeDescriptor other);

        /// <summary>A named property such as "NMDS.Vid.DriveType" or "NMDS.Vid.RootPath"; null when unknown.</summary>
        string GetPropertyValue(string name);
    }

    /// <summary>
    /// A file or folder given by its volume and its (escaped) path on that volume.
    /// </summary>
    public interface IMediaPath
    {
        IVolumeDescriptor Volume { get; }

        string PathOnVolume { get; }

        /// <summary>The location where the volume is mounted now; null when it is not.</summary>
        Uri FindUri();

        /// <summary>As FindUri, with the names spelt as they are on disk.</summary>
        Uri FindUriRealFileName();

        /// <summary>The last write time in UTC, DateTime.MinValue when it cannot be read.</summary>
        DateTime TryGetLastWriteTimeUtc();

        bool IsAncestorOf(IMediaPath other);
    }
}

namespace Ellemex.Framework.SmmContracts.MediaLibrary
{
    public interface IMediaItemBase
    {
        Uri Uri { get; }
    }

    /// <summary>
    /// A media file handed to the library by the host (MediaLibrary.AddFiles).
    /// </summary>
    public interface IMediaItem : IMediaItemBase
    {
        MediaKind MediaKind { get; }

        bool IsFileRemoved { get; }
    }
}
