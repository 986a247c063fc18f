/*
 * Builds MetadataProvider instances in one of two ways: by reading an item's metadata through the
 * global metadata provider, or by copying an already loaded metadata object. Either way it then
 * runs PostAdjustments, which fills a missing creation date, swaps rotated resolutions and derives
 * an aspect ratio. When given a library adapter, it moves the global provider's pending change
 * indexes into the media library, saves them and clears them globally.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Threading;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.Framework.Toolkit;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// There is currently no thread-safety guaranteed for this class, so use with utter care!
    /// </summary>
    public partial class MetadataProvider : BasicMetadataProvider
    {
        /// <summary>
        /// For MetadataProvider(Uri)
        /// </summary>
        public MetadataProvider(Uri itemUri, bool isFileScan)
            : base(itemUri)
        {
            // Outside a file scan the media kind starts as UndefinedMedia; during a scan the value
            // set by the base constructor is kept.
            if (!isFileScan)
            {
                MediaKind = MediaKind.UndefinedMedia;
            }

            Latitude = double.NaN;
            Longitude = double.NaN;
        }


        /// <summary>
        /// For MetadataProvider(DateTime, Int64)
        /// </summary>
        private MetadataProvider(DateTime fileModificationTime, long fileSize)
            : base(fileModificationTime, fileSize)
        {
            Latitude = double.NaN;
            Longitude = double.NaN;
        }

        public static MetadataProvider Create(Uri itemUri)
        {
            // Immediate update, a plain MediaPath for file URIs, and no change index handling.
            return Create(itemUri, false);
        }

        public static MetadataProvider Create(Uri itemUri, bool lazyUpdate, bool forceBufferingMediaPath = false, LibraryAdapter libraryAdapter = null)
        {
            if (itemUri == null)
            {
                throw new System.ArgumentNullException("itemUri");
            }

            MetadataProvider newMetadataProvider = new MetadataProvider(itemUri, false);

            // File URIs get a plain MediaPath unless forced; every other URI gets a
            // BufferingMediaPath. That wrapper copies existence and modification time from the new
            // provider as it stands now, before any metadata has been read.
            MediaPath mediaPath =
                itemUri.IsFile && !forceBufferingMediaPath
                    ? new MediaPath(itemUri)
                    : new BufferingMediaPath(itemUri, newMetadataProvider);

            MediaLibrary.GlobalMetadataProvider.AdvancedGetMetadata(
                mediaPath,
                newMetadataProvider,
                mediaPath.TryGetLastWriteTimeUtc(),
                lazyUpdate ? GmdsUpdate.Lazy : GmdsUpdate.Immediate);

            // Must follow the metadata fetch, since its fallbacks test whether fetched values are
            // still unset.
            newMetadataProvider.PostAdjustments();

            if (libraryAdapter != null)
            {
               UpdateChangeIndexes(libraryAdapter);
            }

            return newMetadataProvider;
        }

        public static MetadataProvider Create(DateTime fileModificationTime, long fileSize, IObjectMetadata objectMetadata)
        {
            if (objectMetadata == null)
            {
                throw new System.ArgumentNullException("objectMetadata");
            }

            MetadataProvider newMetadataProvider = new MetadataProvider(fileModificationTime, fileSize);

            MediaLibrary.GlobalMetadataProvider.AssignMetadata(objectMetadata, newMetadataProvider);

            IPropertyKey fileCreationTimeKey = Ellemex.Framework.SmmBasics.PropertyKeyFactory.Create(PredefinedPropertyKey.GeneralDateCreated);
            IPropertyKey fileModificationTimeKey = Ellemex.Framework.SmmBasics.PropertyKeyFactory.Create(PredefinedPropertyKey.GeneralDateModified);

            // File times found in the general metadata override the constructor's values. They are
            // set before PostAdjustments so that its creation-date fallback compares them.
            if (objectMetadata.GeneralMetadata.HasProperty(fileCreationTimeKey))
            {
                newMetadataProvider.FileCreationTime = objectMetadata.GeneralMetadata.GetTimestamp(fileCreationTimeKey);
            }

            if (objectMetadata.GeneralMetadata.HasProperty(fileModificationTimeKey))
            {
                newMetadataProvider.FileModificationTime = objectMetadata.GeneralMetadata.GetTimestamp(fileModificationTimeKey);
            }

            newMetadataProvider.PostAdjustments();

            return newMetadataProvider;
        }

        private void PostAdjustments()
        {
            // mids may not included these specified properties in the result
            if (ItemCreationTime == DateTime.MinValue)
            {
                // Picks the earlier file time; when both are equal, the modification time and the
                // ModificationTime source are used.
                if (FileCreationTime < FileModificationTime)
                {
                    ItemCreationTime = FileCreationTime;
                    ItemCreateTimeSource = ItemCreateTimeSource.CreationTime;
                }
                else
                {
                    ItemCreationTime = FileModificationTime;
                    ItemCreateTimeSource = ItemCreateTimeSource.ModificationTime;
                }
            }

            // The swap runs before the ratio step, so a 1920x1080 frame with orientation 90
            // becomes 1080x1920 and gives 0.5625, not about 1.78.
            if (this.IsRotatedImage)
            {
                this.Resolution = new Size(this.Resolution.Height, this.Resolution.Width);
            }

            if (AspectRatio == 0)
            {
                // A zero height leaves the ratio at 0 instead of dividing by zero.
                if (Resolution.Height > 0)
                {
                    AspectRatio = (float)(Resolution.Width / Resolution.Height);
                }
            }
        }

        public static void ForceGmdsUpdate(LibraryAdapter libraryAdapter)
        {
            if (libraryAdapter == null)
            {
                throw new ArgumentNullException("libraryAdapter");
            }

            MediaLibrary.GlobalMetadataProvider.ForceGmdsUpdate();

            UpdateChangeIndexes(libraryAdapter);
        }

        /// <summary>
        /// Does nothing when no indexes are pending. Otherwise it hands the adapter, at Normal
        /// dispatcher priority, an action that appends each index to the library's collection and
        /// saves it, then clears the global list.
        /// </summary>
        private static void UpdateChangeIndexes(LibraryAdapter libraryAdapter)
        {
            var newIndexes = MediaLibrary.GlobalMetadataProvider.GetChangeIndexes();

            if (newIndexes.Any())
            {
                //save changeIndexes to db
                libraryAdapter.Invoke(
                    mediaLibrary =>
                    {
                        var existingIndexes = mediaLibrary.GetChangeIndexes();

                        foreach (long index in newIndexes)
                        {
                            existingIndexes.Add(index);
                        }

                        mediaLibrary.SaveChangeIndexes();
                    },
                    DispatcherPriority.Normal);

                MediaLibrary.GlobalMetadataProvider.ClearChangeIndexes();
            }
        }
    }
}
