using System;
using System.Diagnostics.CodeAnalysis;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Describes Types of modifications in the Medialibrary (None, Added, Modified, Deleted)
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames")]
    [Flags]
    public enum ModificationType
    {
        /// <summary>
        /// Added
        /// </summary>
        Added = 0x01,

        /// <summary>
        /// Modified
        /// </summary>
        Modified = 0x02,

        /// <summary>
        /// Deleted
        /// </summary>
        Deleted = 0x04,

        /// <summary>
        /// With Modifications
        /// </summary>
        WithModifications = 0x08,

        /// <summary>
        /// AddedDeleted
        /// </summary>
        AddedDeleted = 0x05,

        /// <summary>
        /// All - Added, Modified and Deleted
        /// </summary>
        All = 0x07,

        /// <summary>
        /// All With Modifications
        /// </summary>
        AllWithModifications = 0x0F,
    }
}
