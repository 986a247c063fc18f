using System;
using System.Collections;
using System.Collections.Generic;

namespace Ellemex.Framework.MediaLibrary.Extensions
{
    public static class EnumeratorExtensions
    {
        /// <summary>
        /// Advances the same enumerator in place and returns it; stops early without error when
        /// fewer items remain. Zero or a negative count leaves it untouched.
        /// </summary>
        public static IEnumerator Skip(this IEnumerator self, int numberOfItems) 
        {
            if (self == null)
            {
                throw new ArgumentNullException("self");
            }
            for (int i = 0; i < numberOfItems; i++)
            {
                if (!self.MoveNext())
                {
                    break;
                }
            }
            return self;
        }

        /// <summary>
        /// Retrieve the list of maximum specific number of items from the enumerator.
        /// </summary>
        /// <typeparam name="T">the type of items in result list</typeparam>
        /// <param name="self">the source enumerator to piece items from</param>
        /// <param name="numberOfItems">the maximum number of items</param>
        /// <returns>the list of pieced items from enumerator</returns>
        public static IList<T> Take<T>(this IEnumerator<T> self, int numberOfItems)
        {
            if (self == null)
            {
                throw new ArgumentNullException("self");
            }
            // A negative count throws here from the List constructor.
            var result = new List<T>(numberOfItems);
            // The enumerator is consumed, so a second call continues after the items taken; the
            // result holds fewer items when the source runs out.
            for (int i = 0; i < numberOfItems; i++)
            {
                if (!self.MoveNext())
                {
                    break;
                }
                result.Add(self.Current);
            }
            return result;
        }
    }
}
