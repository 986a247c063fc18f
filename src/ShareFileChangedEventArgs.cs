/*
 * Bundles the share files added, modified and deleted by one change into an EventArgs payload;
 * modified entries are EntityWithModifications<ShareFile> rather than plain files.
 */
using System;
using System.Collections.Generic;

namespace Ellemex.Framework.MediaLibrary
{
    public class ShareFileChangedEventArgs : EventArgs
    {
        internal ShareFileChangedEventArgs(IEnumerable<ShareFile> addedShareFiles, IEnumerable<EntityWithModifications<ShareFile>> modifiedShareFiles, IEnumerable<ShareFile> deletedShareFiles)
        {
            Added = addedShareFiles;
            Modified = modifiedShareFiles;
            Deleted = deletedShareFiles;
        }

        /// <summary>
        /// Setters are private, so after construction handlers can only read these sequences.
        /// </summary>
        public IEnumerable<ShareFile> Added { get; private set; }
        public IEnumerable<EntityWithModifications<ShareFile>> Modified { get; private set; }
        public IEnumerable<ShareFile> Deleted { get; private set; }
    }
}
