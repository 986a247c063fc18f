/*
 * Bundles the smart albums added, modified and deleted by one change into an EventArgs payload.
 */
using System;
using System.Collections.Generic;

namespace Ellemex.Framework.MediaLibrary
{
    public class SmartAlbumsChangedEventArgs : EventArgs
    {
        internal SmartAlbumsChangedEventArgs(IEnumerable<SmartAlbum> addedSmartAlbums, IEnumerable<SmartAlbum> modifiedSmartAlbums, IEnumerable<SmartAlbum> deletedSmartAlbums)
        {
            Added = addedSmartAlbums;
            Modified = modifiedSmartAlbums;
            Deleted = deletedSmartAlbums;
        }

        public IEnumerable<SmartAlbum> Added { get; private set; }
        /// <summary>
        /// Unlike the share arguments, modified smart albums are plain SmartAlbum objects, not
        /// EntityWithModifications wrappers.
        /// </summary>
        public IEnumerable<SmartAlbum> Modified { get; private set; }
        public IEnumerable<SmartAlbum> Deleted { get; private set; }
    }
}
