using System;
using System.Collections.Generic;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Reports the tags added to and removed from smart albums; modified entries are not tracked.
    /// </summary>
    public class SmartAlbumTagsChangedEventArgs : EventArgs
    {
        internal SmartAlbumTagsChangedEventArgs(IEnumerable<SmartAlbumTag> addedSmartAlbumTags, IEnumerable<SmartAlbumTag> deletedSmartAlbumTags)
        {
            Added = addedSmartAlbumTags;
            Deleted = deletedSmartAlbumTags;
        }

        public IEnumerable<SmartAlbumTag> Added { get; private set; }
        public IEnumerable<SmartAlbumTag> Deleted { get; private set; }
    }
}
