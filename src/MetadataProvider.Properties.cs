/*
 * Declares the values a MetadataProvider exposes, binding each one through MetadataIdentifier
 * attributes to one or more property keys, and where needed to a source or a converter type from
 * Converters.cs. Most setters are private, and the string accessors turn null into empty text.
 * Stream formats come in through AddStream, which files each one as audio or video by a
 * StreamFormats lookup. IsRotatedImage feeds the step in MetadataProvider.cs that swaps the
 * resolution of quarter-turned images.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.Framework.Toolkit;


/// <summary>
/// This file contains metadata properties
/// </summary>
/// 
namespace Ellemex.Framework.MediaLibrary
{
    public partial class MetadataProvider
    {
        /// <summary>
        /// These backing fields start as empty text; the Album, Artist, AlbumArtist and Title
        /// getters also map a later null back to empty, so callers get no null from them.
        /// </summary>
        private string album = string.Empty;

        private string artist = string.Empty;

        private string albumArtist = string.Empty;

        private string title = string.Empty;

        private string genre = string.Empty;

        /// <summary>
        /// AddStream appends to these lists; VideoStreams and AudioStreams expose them read-only.
        /// </summary>
        private List<string> videoStreams = new List<string>();

        private List<string> audioStreams = new List<string>();

        #region UPnP relevant properties

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Upnp")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.GeneralMediaClass)]
        public string UpnpMediaClass { get; private set;}

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.GeneralMimeType)]
        public string MimeType { get; private set; }

        [MetadataIdentifier(PredefinedPropertyKey.GeneralMediaType)]
        public string MediaType { get; private set; }

        /// <summary>
        /// Nullable, so it stays null until a value is assigned, which keeps "unknown" apart from
        /// an explicit false.
        /// </summary>
        [MetadataIdentifier(PredefinedPropertyKey.ContentProtected)]
        public bool? IsProtectedContent { get; private set; }

        /// <summary>
        /// Bound to three date keys; ItemCreateTimeSource below uses the same keys with a converter
        /// that records which key supplied the date. If nothing is assigned it stays
        /// DateTime.MinValue, and PostAdjustments then fills it from a file time.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.GeneralItemDate, PredefinedPropertyKey.MediaDateTaken, ExtendedPropertyKey.MediaDateEncoded)]
        public DateTime ItemCreationTime { get; private set; }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.MusicAlbumTitle)]
        public string Album
        {
            get { return album ?? string.Empty; }
            private set { album = value; }
        }

        /// <summary>
        /// MediaAuthor is listed here and on AlbumArtist, so that one key can feed both; Artist can
        /// also take MusicArtist.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.MusicArtist, PredefinedPropertyKey.MediaAuthor)]
        public string Artist
        {
            get { return artist ?? string.Empty; }
            private set { artist = value; }
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.MediaAuthor)]
        public string AlbumArtist
        {
            get { return albumArtist ?? string.Empty; }
            private set { albumArtist = value; }
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.Comment)]
        public string Comment { get; private set; }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.GeneralTitle)]
        public string Title
        {
            get { return title ?? string.Empty; }
            private set { title = value; }
        }

        [MetadataIdentifier(PredefinedPropertyKey.RatingAsStar, Source = MetadataSource.General)]
        public int Rating { get; private set;}

        /// <summary>
        /// Keywords pass through TagNamesConvert before they land here.
        /// </summary>
        [MetadataIdentifier(PredefinedPropertyKey.Keywords, Source = MetadataSource.General, ConverterType = typeof(TagNamesConvert))]
        public IEnumerable<string> Tags { get; private set; }

        /// <summary>
        /// A Dimension value becomes a Size through DimensionToSizeConverter; PostAdjustments may
        /// swap its width and height for rotated images and derive AspectRatio from it.
        /// </summary>
        [MetadataIdentifier(PredefinedPropertyKey.VideoFrameSize, Source = MetadataSource.SetByReflection, ConverterType = typeof(DimensionToSizeConverter))]
        public Size Resolution { get; private set; }

        /// <summary>
        /// Left at 0 when no ratio is supplied, in which case PostAdjustments computes width
        /// divided by height from Resolution.
        /// </summary>
        [MetadataIdentifier(PredefinedPropertyKey.VideoPixelAspectRatio, Source = MetadataSource.SetByReflection)]
        public float AspectRatio { get; private set; }

        [MetadataIdentifier(PredefinedPropertyKey.ImageFNumber, Source = MetadataSource.General)]
        public double ExifFNumber { get; private set; }

        /// <summary>
        /// Unlike the other values, this setter is public, so outside code can change the
        /// orientation that IsRotatedImage tests.
        /// </summary>
        [MetadataIdentifier(PredefinedPropertyKey.ImageOrientation)]
        public int ImageRotation { get; set; }

        /// <summary>
        /// Compares exact values, so 0, 180 and any other number, such as -90, count as not rotated
        /// and keep width and height as read.
        /// </summary>
        private bool IsRotatedImage
        {
            get { return ImageRotation == 90 || ImageRotation == 270; }
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.Duration)]
        public double DurationEstimated { get; private set; }

        /// <summary>
        /// Returns the stored estimate; the uri argument plays no part in the result.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "uri")]
        public double GetDuration(Uri uri)
        {
            return DurationEstimated;
        }

        /// <summary>
        /// Unlike the other string properties, Genre maps null to empty in the setter, so the field
        /// holds empty text rather than null and the getter returns it directly.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.MusicGenre)]
        public string Genre
        {
            get { return genre; }
            private set { genre = value ?? string.Empty; }
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.MusicTrackNumber)]
        public int TrackNumber { get; private set; }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.MediaYear)]
        public int ProductionYear { get; private set; }

        /// <summary>
        /// The disc number can arrive as text such as "7/9"; DiskNumberConverter reduces it to its
        /// first number, or to 0 when none can be parsed.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.MusicPartOfSet, ConverterType = typeof(DiskNumberConverter))]
        public int DiskNumber { get; private set; }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.CameraModel)]
        public string CameraModel { get; private set; }

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Iso")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.ImageIso1232Speed)]
        public string Iso12232Speed { get; private set; }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.AudioAverageBitrate)]
        public int Bitrate { get; private set; }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.AudioChannelCount, Source = MetadataSource.SetByReflection)]
        public int ChannelCount { get; private set; }

        /// <summary>
        /// These private file times are bound to general date keys, but PostAdjustments reads
        /// FileCreationTime and FileModificationTime, not these.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.GeneralDateModified)]
        private DateTime ModificationTime { get; set; }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.GeneralDateCreated)]
        private DateTime CreationTime { get; set; }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.ImageExposureTime)]
        private double ExposureTime { get; set; }


        // No predefined key which would be relevant for UPnP
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.AudioOrVideoStreamFormat, Source = MetadataSource.SetByReflection)]
        private string StreamType { get; set; }

        // No predefined key which would be relevant for UPnP
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.VideoFrameRate, Source = MetadataSource.SetByReflection)]
        private double FrameRate { get; set; }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Set by reflection")]
        [MetadataIdentifier(PredefinedPropertyKey.AudioSampleRate, Source = MetadataSource.SetByReflection)]
        private int SamplingRate { get; set; }

        // No predefined key which would be relevant for UPnP
        [MetadataIdentifier(PredefinedPropertyKey.Description)]
        private string Summary { get; set; }

        // No predefined key which would be relevant for UPnP
        [MetadataIdentifier(PredefinedPropertyKey.MediaFormat)]
        private string ContainerFormat { get; set; }

        // No predefined key which would be relevant for UPnP
        [MetadataIdentifier(PredefinedPropertyKey.MediaStreamCount)]
        private int NumberOfStreams { get; set; }

        // No predefined key which would be relevant for UPnP
        [MetadataIdentifier(PredefinedPropertyKey.VideoScanType, Source = MetadataSource.SetByReflection)]
        private string Interlaced { get; set; }

        // No predefined key which would be relevant for UPnP
        [MetadataIdentifier(PredefinedPropertyKey.VideoBitDepth, Source = MetadataSource.SetByReflection)]
        private int ColorDepth { get; set; }

        // No predefined key which would be relevant for UPnP
        [MetadataIdentifier(PredefinedPropertyKey.AudioCompressedBitDepth, Source = MetadataSource.SetByReflection)]
        private int SampleSize { get; set; }

        // No predefined key which would be relevant for UPnP
        [MetadataIdentifier(PredefinedPropertyKey.VideoMaximumBitrate, Source = MetadataSource.SetByReflection)]
        private int MaxBitrate { get; set; }

        // No predefined key which would be relevant for UPnP
        [MetadataIdentifier(PredefinedPropertyKey.VideoMinimumBitrate, Source = MetadataSource.SetByReflection)]
        private int MinBitrate { get; set; }

        /// <summary>
        /// Each read returns a new read-only wrapper over the live list, so the wrapper shows
        /// streams added later but cannot be used to change the list.
        /// </summary>
        public ReadOnlyCollection<string> VideoStreams
        {
            get { return new ReadOnlyCollection<string>(videoStreams); }
        }

        public ReadOnlyCollection<string> AudioStreams
        {
            get { return new ReadOnlyCollection<string>(audioStreams); }
        }

        /// <summary>
        /// Shares its three keys with ItemCreationTime. TakenTimeSourceConverter turns the
        /// supplying key into a source: GeneralItemDate gives ExifDateTimeOriginal, MediaDateTaken
        /// gives ExifDateTime and MediaDateEncoded gives MP4CreationTime. PostAdjustments
        /// overwrites it when it falls back to a file time.
        /// </summary>
        [MetadataIdentifier(PredefinedPropertyKey.GeneralItemDate, PredefinedPropertyKey.MediaDateTaken, ExtendedPropertyKey.MediaDateEncoded, ConverterType = typeof(TakenTimeSourceConverter))]
        public ItemCreateTimeSource ItemCreateTimeSource { get; private set; }

        /// <summary>
        /// Both constructors set the coordinates to NaN, so a missing location stays NaN instead of
        /// reading as 0,0; the Ref strings are bound to their own keys.
        /// </summary>
        [MetadataIdentifier(PredefinedPropertyKey.LocationLatitude)]
        public double Latitude { get; private set; }

        [MetadataIdentifier(PredefinedPropertyKey.LocationLongitude)]
        public double Longitude { get; private set; }

        [MetadataIdentifier(PredefinedPropertyKey.LocationLatitudeRef)]
        public string LatitudeRef { get; private set; }

        [MetadataIdentifier(PredefinedPropertyKey.LocationLongitudeRef)]
        public string LongitudeRef { get; private set; }

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "key", Justification = "Parameter key enforce by interface definition")]
        [MetadataIdentifier(PredefinedPropertyKey.AudioOrVideoStream, Source = MetadataSource.SetByReflection)]
        public void AddStream(IPropertyKey key, string streamFormat)
        {
            // Audio is checked first, and a format found in neither list is dropped; the key
            // argument is not used. For example "AAC" goes to audio, "VP9" to video, "H264"
            // nowhere (only "MPEG4_H264" is listed), and "UNKNOWN" counts as audio because it sits
            // in the audio list.
            if (StreamFormats.IsAudioStream(streamFormat))
            {
                audioStreams.Add(streamFormat);
            }
            else if( StreamFormats.IsVideoStream(streamFormat))
            {
                videoStreams.Add(streamFormat);
            }
        }
        #endregion
    }
}
