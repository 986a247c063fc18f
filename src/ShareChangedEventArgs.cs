/*
 * Bundles the shares added, modified and deleted by one change into an EventArgs payload, with
 * modified shares wrapped in EntityWithModifications.
 */
using System;
using System.Collections.Generic;

namespace Ellemex.Framework.MediaLibrary
{
    public class ShareChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Internal, so only this assembly can build it; the three sequences are stored as passed,
        /// with no null checks.
        /// </summary>
        internal ShareChangedEventArgs(IEnumerable<Share> addedShares, IEnumerable<EntityWithModifications<Share>> modifiedShares, IEnumerable<Share> deletedShares)
        {
            Added = addedShares;
            Modified = modifiedShares;
            Deleted = deletedShares;
        }

        public IEnumerable<Share> Added { get; private set; }
        public IEnumerable<EntityWithModifications<Share>> Modified { get; private set; }
        public IEnumerable<Share> Deleted { get; private set; }
    }
}
