namespace Ellemex.Framework.MediaLibrary
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq.Expressions;

    /// <summary>
    ///     Provides data for tag change notifications.
    /// </summary>
    public class TagsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Only the library constructs these arguments; the three collections are stored as given,
        /// so a lazy sequence is enumerated each time a handler reads it.
        /// </summary>
        internal TagsChangedEventArgs(IEnumerable<Tag> addedTags, IEnumerable<Tag> deletedTags,
            IEnumerable<EntityWithModifications<Tag>> modifiedTags)
        {
            Added = addedTags;
            Deleted = deletedTags;
            Modified = modifiedTags;
        }

        /// <summary>
        ///     Gets a collection containing the recently added tags.
        /// </summary>
        /// <value>
        ///     The collection containing the recently added tags.
        /// </value>
        public IEnumerable<Tag> Added { get; private set; }

        /// <summary>
        ///     Gets a collection containing the recently deleted tags.
        /// </summary>
        /// <value>
        ///     The collection containing the recently deleted tags.
        /// </value>
        public IEnumerable<Tag> Deleted { get; private set; }

        /// <summary>
        ///     Gets a collection containing the recently modified tags.
        /// </summary>
        /// <value>
        ///     The collection containing the recently modified tags.
        /// </value>
        public IEnumerable<EntityWithModifications<Tag>> Modified { get; private set; }
    }

    /// <summary>
    /// Carries one change to the tag key list for subscribers.
    /// </summary>
    public class TagKeyListChangedEventArgs : EventArgs
    {
        internal TagKeyListChangedEventArgs(SortedList<int, int[]> changedEntry)
        {
            ChangedEntry = changedEntry;
        }

        /// <summary>
        /// The list is the caller's instance, not a copy, so later edits by the library are visible
        /// to handlers that keep it.
        /// </summary>
        public SortedList<int, int[]> ChangedEntry { get; private set; }
    }
}
