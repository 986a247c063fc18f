using System;
using System.Linq;
using System.Data;
using System.Data.Entity;
using System.Diagnostics.CodeAnalysis;
using System.Data.Entity.Core.Objects;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Defines an interface for a modification object.
    /// </summary>
    public interface IModifications
    {
        /// <summary>
        /// Indicates if this modification holds added, modified or deleted objects.
        /// </summary>
        bool Any { get; }

        /// <summary>
        /// Removes the specified object from the underlying modification collection, matching the specified entity state
        /// </summary>
        /// <param name="o">The IDbEntity to be removed from the underlying modification collection.</param>
        /// <param name="state">State of the entity</param>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "o")]
        void Remove(Object o, EntityState state);

        /// <summary>
        /// Reports the record changes since  
        /// </summary>
        /// <param name="lastUpdateOfMediaLibrary">the event of the last successful modification report, this report is all the modification about later than it</param>
        void ReportChanges(DateTime lastUpdateOfMediaLibrary);

        /// <summary>
        /// determines the underlying type of the current instance
        /// </summary>
        Type UnderlyingType { get; }
    }
}
