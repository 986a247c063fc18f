using System;
using System.Collections.Generic;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Orders tags by name, compared ordinally as the database compares them, then by tag type.
    /// Null sorts first.
    /// </summary>
    internal class TagComparer : IComparer<Tag>
    {
        public static readonly TagComparer Instance = new TagComparer();

        private TagComparer()
        {
        }

        public int Compare(Tag x, Tag y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x == null)
            {
                return -1;
            }

            if (y == null)
            {
                return 1;
            }

            var result = string.CompareOrdinal(x.TagName, y.TagName);
            return result != 0 ? result : x.TagType.CompareTo(y.TagType);
        }
    }
}
