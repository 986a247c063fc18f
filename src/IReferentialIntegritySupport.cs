using System.Data.Entity.Core.Objects;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Defines an interface for entities that take care of their dependent entities in the context.
    /// </summary>
    internal interface IReferentialIntegritySupport
    {
        /// <summary>
        /// Removes the entities depending on the specified state entry from the context.
        /// </summary>
        /// <param name="stateEntry">The state entry whose dependent entities are removed.</param>
        void RemoveDependentEntitiesFromContext(ObjectStateEntry stateEntry);

        /// <summary>
        /// Removes this entity from the context.
        /// </summary>
        void RemoveFromContext();
    }
}
