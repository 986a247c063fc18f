/*
 * Wraps a media URI together with an existence flag and a last-write time captured once at
 * construction, so IsExisting and TryGetLastWriteTimeUtc answer from stored values instead of
 * querying the path again.
 */
using System;
using Ellemex.Framework.SmmBasics;

namespace Ellemex.Framework.MediaLibrary
{
    public class BufferingMediaPath : MediaPath
    {
        private bool isExisting;
        private DateTime fileModificationTimeUtc;

        public BufferingMediaPath(Uri uri, BasicMetadataProvider basicMetadata, bool isDirectory = false)
            : base(uri, isDirectory)
        {
            // Only this overload checks for null; the provider's values are copied here, so later
            // changes to the provider are not seen.
            if (basicMetadata == null)
            {
                throw new System.ArgumentNullException("basicMetadata");
            }

            isExisting = basicMetadata.IsExisting;
            fileModificationTimeUtc = basicMetadata.FileModificationTime;
        }

        public BufferingMediaPath(Uri uri, bool isExisting, DateTime fileModificationTimeUtc, bool isDirectory = false)
            : base(uri, isDirectory)
        {
            this.isExisting = isExisting;
            this.fileModificationTimeUtc = fileModificationTimeUtc;
        }

        public override bool IsExisting()
        {
            return this.isExisting;
        }

        public override DateTime TryGetLastWriteTimeUtc()
        {
            return this.fileModificationTimeUtc;
        }
    }
}
