/*
 * Keeps a set of long indexes in two stores: runs of consecutive indexes in a sorted map from
 * start to exclusive end, and isolated indexes in a sorted set. Add first tries to grow or join an
 * existing run, then merges neighbouring singles into a new run, and only otherwise stores a
 * single. Delete shrinks or splits a run, or drops a single. Every run lookup goes through a
 * linear scan that says where an index lies relative to the nearest runs. The set can be written
 * to and read back from text, listed as (start, end) pairs, or asked for its smallest index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>[Internal class]
    /// Represents a set of row indexes.
    /// </summary>
    internal class ChangeIndexSet
    {
        /// <summary>
        /// Where an index lies relative to the stored runs, each run being [start, end) with end
        /// exclusive. IndexIsAtFront means index + 1 starts a run, IndexIsAtBack means index equals
        /// a run's end so it would extend that run, and FrontAndBack means both, so adding the
        /// index would join two runs.
        /// </summary>
        private enum Adjacency
        {
            None = 0,
            IndexIsInside = 1,
            IndexIsAtFront = 2,
            IndexIsAtBack = 3,
            FrontAndBack = 4,
        }

        /// <summary>
        /// Result of GetAdjacency. startOfPairInFrontOfIndex is the key of the run that contains
        /// the index or ends right at it; startOfPairAtBackOfIndex is the key of the run that
        /// starts at index + 1. A field that no run matched keeps invalid.
        /// </summary>
        private class AdjacencyInfo
        {
            public Adjacency adjacency = Adjacency.None;
            public long startOfPairAtBackOfIndex = invalid;
            public long startOfPairInFrontOfIndex = invalid;
        }

        /// <summary>
        /// Runs of consecutive indexes keyed by start, with an exclusive end, so 2-5 holds 2, 3 and
        /// 4. Because the keys are sorted, Serialize, AddPairsToList and Minimum see the runs in
        /// ascending order.
        /// </summary>
        private class StartEndPairs
        {
            private SortedDictionary<long, long> startEnd = new SortedDictionary<long, long>();

            internal int Count
            {
                get
                {
                    return startEnd.Count;
                }
            }

            /// <summary>
            /// Only grows or joins existing runs and never creates one. It returns false for an
            /// index that touches no run, and true for an index already inside a run, which changes
            /// nothing.
            /// </summary>
            internal bool Add(long index)
            {
                AdjacencyInfo adjacencyInfo = GetAdjacency(index);
                bool isHandled = adjacencyInfo.adjacency != Adjacency.None;
                if (adjacencyInfo.adjacency != Adjacency.None && adjacencyInfo.adjacency != Adjacency.IndexIsInside)
                {
                    if (adjacencyInfo.adjacency == Adjacency.IndexIsAtFront)
                    {
                        // Re-keys the following run one lower: with run 6-9, adding 5 stores 5-9
                        // and removes key 6.
                        startEnd[index] = startEnd[adjacencyInfo.startOfPairAtBackOfIndex];
                        startEnd.Remove(adjacencyInfo.startOfPairAtBackOfIndex);
                    }
                    else if (adjacencyInfo.adjacency == Adjacency.IndexIsAtBack)
                    {
                        // Extends the run that ends at index by one, so 2-5 plus 5 gives 2-6.
                        startEnd[adjacencyInfo.startOfPairInFrontOfIndex] = startEnd[adjacencyInfo.startOfPairInFrontOfIndex] + 1;
                    }
                    else if (adjacencyInfo.adjacency == Adjacency.FrontAndBack)
                    {
                        // Bridges two runs: with 2-5 and 6-9, adding 5 makes the front run end at
                        // 9 and drops key 6.
                        startEnd[adjacencyInfo.startOfPairInFrontOfIndex] = startEnd[adjacencyInfo.startOfPairAtBackOfIndex];
                        startEnd.Remove(adjacencyInfo.startOfPairAtBackOfIndex);
                    }
                }
                return isHandled;
            }

            /// <summary>
            /// Changes nothing and returns false unless the index is inside a run, leaving singles
            /// to the caller.
            /// </summary>
            internal bool Delete(long index)
            {
                AdjacencyInfo adjacencyInfo = GetAdjacency(index);
                if (adjacencyInfo.adjacency == Adjacency.IndexIsInside)
                {
                    if (index == adjacencyInfo.startOfPairInFrontOfIndex)
                    {
                        // A one-element run such as 4-5 disappears entirely when its only index is
                        // deleted.
                        if (startEnd[index] == index + 1)
                        {
                            startEnd.Remove(adjacencyInfo.startOfPairInFrontOfIndex);
                        }
                        else
                        {
                            // Deleting the first index moves the run's key up by one: 2-9 minus 2
                            // becomes 3-9.
                            startEnd[index + 1] = startEnd[adjacencyInfo.startOfPairInFrontOfIndex];
                            startEnd.Remove(adjacencyInfo.startOfPairInFrontOfIndex);
                        }
                    }
                    else if (index == startEnd[adjacencyInfo.startOfPairInFrontOfIndex] - 1)
                    {
                        // Deleting the last index lowers the end in place: 2-9 minus 8 becomes
                        // 2-8.
                        startEnd[adjacencyInfo.startOfPairInFrontOfIndex] = index;
                    }
                    else
                    {
                        // Deleting from the middle splits the run: 2-9 minus 5 gives 2-5 and 6-9.
                        // A run left with one element stays in this map and is not moved to the
                        // singles.
                        startEnd[index + 1] = startEnd[adjacencyInfo.startOfPairInFrontOfIndex];
                        startEnd[adjacencyInfo.startOfPairInFrontOfIndex] = index;
                    }
                }
                return adjacencyInfo.adjacency == Adjacency.IndexIsInside;
            }

            internal bool Contains(long index)
            {
                return GetAdjacency(index).adjacency == Adjacency.IndexIsInside;
            }

            internal void Clear()
            {
                startEnd.Clear();
            }

            /// <summary>
            /// Writes each run as "start-end," in key order, for instance "2-5,6-9,".
            /// </summary>
            internal string Serialize()
            {
                StringBuilder sb = new StringBuilder();
                foreach (long key in startEnd.Keys)
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0}-{1},", key, startEnd[key]);
                }
                return sb.ToString();
            }

            /// <summary>
            /// Takes one "start-end" token that the caller has already split on commas, and stores
            /// it as is; an equal key is overwritten and nothing is merged.
            /// </summary>
            internal void DeserializePart(string s)
            {
                string[] parts = s.Split('-');
                long key = long.Parse(parts[0], CultureInfo.InvariantCulture);
                long value = long.Parse(parts[1], CultureInfo.InvariantCulture);
                startEnd[key] = value;
            }

            internal void AddPairsToList(List<Tuple<long, long>> pairs)
            {
                foreach (long key in startEnd.Keys)
                {
                    pairs.Add(new Tuple<long, long>(key, startEnd[key]));
                }
            }

            /// <summary>
            /// Builds the run [start, end) from singles and the newly added index, and merges it
            /// with a run that ends at start and with one that begins at end. The two lookups
            /// classify start and end - 1.
            /// </summary>
            internal void AddStartEndPairFromSingles(long start, long end)
            {
                AdjacencyInfo adjacencyInfoStart = GetAdjacency(start);
                // The last index of the new range is at the front of a range that begins at end.
                AdjacencyInfo adjacencyInfoEnd = GetAdjacency(end - 1);
                if (adjacencyInfoStart.adjacency == Adjacency.None && adjacencyInfoEnd.adjacency == Adjacency.None)
                {
                    startEnd[start] = end;
                }
                else if (adjacencyInfoStart.adjacency == Adjacency.IndexIsAtBack && adjacencyInfoEnd.adjacency == Adjacency.None)
                {
                    startEnd[adjacencyInfoStart.startOfPairInFrontOfIndex] = end;
                }
                else if (adjacencyInfoStart.adjacency == Adjacency.None && adjacencyInfoEnd.adjacency == Adjacency.IndexIsAtFront)
                {
                    startEnd[start] = startEnd[adjacencyInfoEnd.startOfPairAtBackOfIndex];
                    startEnd.Remove(adjacencyInfoEnd.startOfPairAtBackOfIndex);
                }
                else if (adjacencyInfoStart.adjacency == Adjacency.IndexIsAtBack && adjacencyInfoEnd.adjacency == Adjacency.IndexIsAtFront)
                {
                    startEnd[adjacencyInfoStart.startOfPairInFrontOfIndex] = startEnd[adjacencyInfoEnd.startOfPairAtBackOfIndex];
                    startEnd.Remove(adjacencyInfoEnd.startOfPairAtBackOfIndex);
                }
                else
                {
                    // Any other pairing of the two lookups is rejected with an exception named
                    // after this method.
                    throw new MediaLibraryException("AddStartEndPairFromSingles");
                }
            }

            /// <summary>
            /// Scans the runs in ascending order and records at most two matches: a run that
            /// contains or ends at index, and a run that begins at index + 1. The counter starts at
            /// 1, drops to 0 at the first match and stops the scan at the second. With runs 2-5 and
            /// 6-9 and index 5, the first run gives IndexIsAtBack, the second turns it into
            /// FrontAndBack, and the loop breaks. The cost is linear in the number of runs.
            /// </summary>
            private AdjacencyInfo GetAdjacency(long index)
            {
                int numberOfAdjacencies = 1;
                AdjacencyInfo adjacency = new AdjacencyInfo();
                foreach (KeyValuePair<long, long> item in startEnd)
                {
                    // Matches index in [start - 1, end]: one before the run, inside it, or at its
                    // exclusive end.
                    if (index >= item.Key - 1 && index < item.Value + 1)
                    {
                        if (index == item.Key - 1)
                        {
                            // Keys are ascending, so a run ending at index is seen before the run
                            // starting at index + 1, and this line upgrades that earlier match to
                            // FrontAndBack.
                            if (adjacency.adjacency == Adjacency.IndexIsAtBack)
                            {
                                adjacency.adjacency = Adjacency.FrontAndBack;
                            }
                            else
                            {
                                adjacency.adjacency = Adjacency.IndexIsAtFront;
                            }
                            adjacency.startOfPairAtBackOfIndex = item.Key;
                        }
                        else if (index == startEnd[item.Key])
                        {
                            adjacency.startOfPairInFrontOfIndex = item.Key;
                            adjacency.adjacency = Adjacency.IndexIsAtBack;
                        }
                        else
                        {
                            adjacency.startOfPairInFrontOfIndex = item.Key;
                            adjacency.adjacency = Adjacency.IndexIsInside;
                        }
                        if (numberOfAdjacencies == 1)
                        {
                            numberOfAdjacencies--;
                        }
                        else if (numberOfAdjacencies == 0)
                        {
                            break;
                        }
                    }
                }
                return adjacency;
            }

            internal bool Any()
            {
                return startEnd.Any();
            }

            /// <summary>
            /// Smallest start key, because the dictionary is sorted; null when there are no runs.
            /// </summary>
            internal long? Minimum
            {
                get
                {
                    if (!startEnd.Any())
                    {
                        return null;
                    }
                    return startEnd.First().Key;
                }
            }
        }

        /// <summary>
        /// Default for the run keys in AdjacencyInfo that no lookup has filled in.
        /// </summary>
        private const long invalid = -1;
        private const string startPairsChar = "P";
        private const string startSinglesChar = "S";
        /// <summary>
        /// Add moves singles into runs as soon as they touch an added index; Contains checks both
        /// stores.
        /// </summary>
        private StartEndPairs startEndPairs = new StartEndPairs();
        private SortedSet<long> singleIndexes = new SortedSet<long>();

        internal int CountOfPairs
        {
            get
            {
                return startEndPairs.Count;
            }
        }

        internal int CountOfSingles
        {
            get
            {
                return singleIndexes.Count;
            }
        }

        /// <summary>
        /// Runs are tried first; neighbouring singles are merged only when the index touches no
        /// run. With singles 4 and 6, adding 5 calls AddStartEndPairFromSingles(4, 7) and removes
        /// both singles, which gives run 4-7.
        /// </summary>
        public void Add(long index)
        {
            if (!startEndPairs.Add(index))
            {
                bool hasIndexForInsertionAtEnd = singleIndexes.Contains(index - 1);
                bool hasIndexForInsertionAtFront = singleIndexes.Contains(index + 1);
                if (hasIndexForInsertionAtFront && hasIndexForInsertionAtEnd)
                {
                    startEndPairs.AddStartEndPairFromSingles(index - 1, index + 2);
                    singleIndexes.Remove(index - 1);
                    singleIndexes.Remove(index + 1);
                }
                else if (hasIndexForInsertionAtEnd)
                {
                    // Single index - 1 together with index forms the two-element run [index - 1,
                    // index + 1).
                    startEndPairs.AddStartEndPairFromSingles(index - 1, index + 1);
                    singleIndexes.Remove(index - 1);
                }
                else if (hasIndexForInsertionAtFront)
                {
                    // Index together with single index + 1 forms [index, index + 2).
                    startEndPairs.AddStartEndPairFromSingles(index, index + 2);
                    singleIndexes.Remove(index + 1);
                }
                else
                {
                    // An index that touches neither a run nor a single is stored alone.
                    singleIndexes.Add(index);
                }
            }
            else
            {
                // A range grown by the index may now touch a single: range 5-7 and single 3 plus 4
                // become the range 3-7.
                if (singleIndexes.Remove(index - 1))
                {
                    startEndPairs.Add(index - 1);
                }
                if (singleIndexes.Remove(index + 1))
                {
                    startEndPairs.Add(index + 1);
                }
            }
        }

        public void Delete(long index)
        {
            // Runs are tried first; an index that is not inside a run is removed from the singles,
            // which does nothing if it is absent there.
            if (!startEndPairs.Delete(index))
            {
                singleIndexes.Remove(index);
            }
        }

        /// <summary>
        /// Deletes all indexes below a parameter _index_.
        /// </summary>
        /// <param name="index">The parameter index should be at minimum 1.</param>
        public void DeleteBelow(long index)
        {
            // Minimum is read once. The loop then calls Delete for each value from the smallest
            // stored index up to index - 1, gaps included, so the cost grows with the distance
            // between them. When index is at or below the minimum, nothing is deleted.
            if (Any())
            {
                for (long ix = Minimum.Value; ix < index; ix++)
                {
                    Delete(ix);
                }
            }
        }
        
        public void AddStartEndPair(long start, long end)
        {
            // Equal bounds are taken as the single index start.
            if (start == end)
            {
                Add(start);
                return;
            }
            // Bounds are accepted in either order and end stays exclusive, so (7, 3) adds 3, 4, 5
            // and 6 through repeated Add calls, which merge them into one run.
            SwapIfWrongOrder(ref start, ref end);
            for (long index = start; index < end; index++)
            {
                Add(index);
            }
        }

        /// <summary>
        /// Deletes a start-end range.
        /// </summary>
        /// <param name="start">Index of first item in range.</param>
        /// <param name="end">Index of the last item in the range + 1.</param>
        public void DeleteStartEndPair(long start, long end)
        {
            if (start == end)
            {
                Delete(start);
                return;
            }
            SwapIfWrongOrder(ref start, ref end);
            // Deleting from the top down means a run covered by the range shrinks through the
            // branch that lowers its end in place, instead of being re-keyed at each step.
            for (long index = end - 1; index >= start; index--)
            {
                Delete(index);
            }
        }

        public bool Contains(long index)
        {
            return startEndPairs.Contains(index) || singleIndexes.Contains(index);
        }

        public void Clear()
        {
            startEndPairs.Clear();
            singleIndexes.Clear();
        }

        public string Serialize()
        {
            // Produces "P:" followed by the runs and "S:" followed by the singles, so run 2-5 and
            // single 8 give "P:2-5,S:8,".
            return string.Concat(startPairsChar + ":", startEndPairs.Serialize(), startSinglesChar + ":", SerializeSingles());
        }

        public void Deserialize(string s)
        {
            Clear();
            // Splitting on commas and colons gives tokens such as "P", "2-5", "S", "8" and a
            // trailing empty string. The P and S markers switch which store receives the tokens
            // that follow, and pairs are assumed until a marker appears.
            string[] parts = s.Split(",:".ToCharArray());
            bool isStartPairs = true;
            foreach (string part in parts)
            {
                if (!string.IsNullOrWhiteSpace(part))
                {
                    if (part == startPairsChar)
                        isStartPairs = true;
                    else if (part == startSinglesChar)
                        isStartPairs = false;
                    else if (isStartPairs)
                        startEndPairs.DeserializePart(part);
                    else
                        singleIndexes.Add(long.Parse(part, CultureInfo.InvariantCulture));
                }
            }
        }

        public long? Minimum
        {
            get
            {
                // Both stores are sorted, so their first elements are the only candidates and the
                // smaller one wins; the result is null when the set is empty.
                long? result = null;
                if (singleIndexes.Any() && startEndPairs.Any())
                {
                    result = Math.Min(singleIndexes.First(), startEndPairs.Minimum.Value);
                }
                else if (singleIndexes.Any())
                {
                    result = singleIndexes.First();
                }
                else if (startEndPairs.Any())
                {
                    result = startEndPairs.Minimum;
                }
                return result;
            }
        }

        public bool Any()
        {
            return startEndPairs.Any() || singleIndexes.Any();
        }

        public IEnumerable<Tuple<long, long>> GetAsPairs()
        {
            // Runs come first in ascending order, then each single as (index, index + 1), so the
            // list as a whole is not sorted by start.
            List<Tuple<long, long>> pairs = new List<Tuple<long, long>>();
            startEndPairs.AddPairsToList(pairs);
            foreach (long index in singleIndexes)
            {
                pairs.Add(new Tuple<long, long>(index, index + 1));
            }
            return pairs;
        }

        public override string ToString()
        {
            return Serialize();
        }

        private static void SwapIfWrongOrder(ref long start, ref long end)
        {
            if (start > end)
            {
                long swap = start;
                start = end;
                end = swap;
            }
        }

        /// <summary>
        /// Writes each single followed by a comma, including a trailing one, which Deserialize
        /// skips as an empty token.
        /// </summary>
        private string SerializeSingles()
        {
            StringBuilder sb = new StringBuilder();
            foreach (long index in singleIndexes)
            {
                sb.Append(index.ToString(CultureInfo.InvariantCulture));
                sb.Append(',');
            }
            return sb.ToString();
        }
    }
}
