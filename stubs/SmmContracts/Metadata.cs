// Stand-in for the maker's framework (SmmContracts), not served by any registry: property keys
// and containers, metadata attributes and converters, written from their callers in src/.
using System;

namespace Ellemex.Framework.SmmContracts
{
    /// <summary>
    /// The well-known metadata properties. Where src names one property twice (the writer's name
    /// and the reader's name), the two names share one value.
    /// </summary>
    public enum PredefinedPropertyKey
    {
        GeneralTitle = 1,
        GeneralMediaClass,
        GeneralMimeType,
        GeneralMediaType,
        GeneralItemDate,
        GeneralDateCreated,
        GeneralDateModified,
        ContentProtected,
        Comment,
        Description,
        Keywords,
        RatingAsStar,
        MediaAuthor,
        MediaDateTaken,
        MediaFormat,
        MediaStreamCount,
        MediaYear,
        MediaObjectTakenTime,
        OriginalDateTime,
        DateTimeOriginal,
        MusicAlbumTitle,
        MusicArtist,
        MusicGenre,
        MusicTrackNumber,
        MusicPartOfSet,
        CameraModel,
        ImageFNumber,
        ImageOrientation,
        ImageIso1232Speed,
        ImageExposureTime,
        Duration,
        AudioAverageBitrate,
        AudioChannelCount,
        AudioSampleRate,
        AudioCompressedBitDepth,
        AudioOrVideoStream,
        AudioOrVideoStreamFormat,
        VideoFrameSize,
        VideoPixelAspectRatio,
        VideoFrameRate,
        VideoScanType,
        VideoBitDepth,
        VideoMaximumBitrate,
        VideoMinimumBitrate,
        LocationLatitude,
        LocationLatitudeRef,
        LocationLongitude,
        LocationLongitudeRef,
        THUMBNAIL,

        TITLE = GeneralTitle,
        RATING = RatingAsStar,
        General_Tags = Keywords,
        GPS_Latitude = LocationLatitude,
        GPS_LatitudeRef = LocationLatitudeRef,
        GPS_Longitude = LocationLongitude,
        GPS_LongitudeRef = LocationLongitudeRef,
    }

    /// <summary>
    /// Keys beyond the predefined set. They share the predefined keys' numbers (from 0x10000 on),
    /// so an extended key is used wherever a PredefinedPropertyKey is.
    /// </summary>
    public static class ExtendedPropertyKey
    {
        public const PredefinedPropertyKey MediaDateEncoded = (PredefinedPropertyKey)0x10001;
    }

    /// <summary>
    /// One metadata property (see PropertyKeyFactory).
    /// </summary>
    public interface IPropertyKey
    {
        PredefinedPropertyKey Key { get; }
    }

    /// <summary>
    /// A set of metadata values by key.
    /// </summary>
    public interface IPropertyContainer
    {
        bool HasProperty(IPropertyKey key);

        /// <summary>The value, or null when the key is not there.</summary>
        object TryGetObject(IPropertyKey key);

        string GetString(IPropertyKey key);

        DateTime GetTimestamp(IPropertyKey key);

        void SetString(IPropertyKey key, string value);

        void SetDouble(IPropertyKey key, double value);

        void SetBytes(IPropertyKey key, byte[] value);
    }

    /// <summary>
    /// The global metadata service's record of one media object.
    /// </summary>
    public interface IObjectMetadata
    {
        IPropertyContainer GeneralMetadata { get; }

        IObjectDatabaseInfo DatabaseInfo { get; }
    }

    public interface IObjectDatabaseInfo
    {
        bool IsDeleted { get; }
    }

    /// <summary>
    /// Where a [MetadataIdentifier] member takes its value from.
    /// </summary>
    public enum MetadataSource
    {
        General = 0,
        SetByReflection
    }

    /// <summary>
    /// Names the metadata properties whose values the metadata service writes into the marked
    /// property (or passes, with the key, to the marked method).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class MetadataIdentifierAttribute : Attribute
    {
        public MetadataIdentifierAttribute(params PredefinedPropertyKey[] keys)
        {
            Keys = keys ?? new PredefinedPropertyKey[0];
        }

        public PredefinedPropertyKey[] Keys { get; private set; }

        public MetadataSource Source { get; set; }

        /// <summary>An IMetadataValueConverter applied to the value before it is assigned.</summary>
        public Type ConverterType { get; set; }
    }

    public interface IMetadataValueConverter
    {
        object Convert(object value);
    }

    public interface IMetadataValueConverterWithKey : IMetadataValueConverter
    {
        object Convert(object value, IPropertyKey key);
    }

    /// <summary>
    /// A width and height in pixels (e.g. the value of VideoFrameSize).
    /// </summary>
    public struct Dimension
    {
        public Dimension(int width, int height)
            : this()
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }

        public int Height { get; private set; }
    }
}
