using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MelreTec.Services
{
    /// <summary>
    /// Provides extension methods for <see cref="IEnumerable{T}"/>.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Groups the elements of a sequence according to a specified key selector function.
        /// </summary>
        /// <typeparam name="T">The type of elements in the source sequence.</typeparam>
        /// <param name="source">The source sequence to order.</param>
        /// <param name="keySelector">A function to extract the key for each element.</param>
        /// <param name="toleranceDegree">The tolerance degree for grouping keys.</param>
        /// <returns>An IEnumerable of IGrouping where each group represents a cluster of items that fall within the tolerance degree of each other.</returns>
        public static IEnumerable<IGrouping<double, T>> GroupByWithTempTolerance<T>(
            this IEnumerable<T> source,
            Func<T, double> keySelector,
            double toleranceDegree)
        {
            // Keys are computed once per element and sorted, because grouping only compares each
            // item with the first key of the open group. OrderBy is stable, so equal keys keep
            // their source order.
            var sortedItems = source
                .Select(e => new { Key = keySelector(e), Value = e })
                .OrderBy(e => e.Key)
                .ToList();

            var enumerator = sortedItems.GetEnumerator();

            // An empty source yields no groups. Nothing here runs until enumeration starts, and
            // then keySelector runs for every element at once.
            if (!sortedItems.Any())
            {
                yield break;
            }

            enumerator.MoveNext();
            var currentGroup = new Group<double, T>(enumerator.Current.Key) { enumerator.Current.Value };
            var currentKey = enumerator.Current.Key;

            while (enumerator.MoveNext())
            {
                // The comparison is with the group's first and smallest key, not the previous
                // item, so a group never spans more than toleranceDegree. With a tolerance of 0.5,
                // keys 20, 20.4 and 20.8 give {20, 20.4} and {20.8}.
                if (Math.Abs(enumerator.Current.Key - currentKey) <= toleranceDegree)
                {
                    currentGroup.Add(enumerator.Current.Value);
                }
                else
                {
                    yield return currentGroup;
                    // Each group's Key is the smallest key in it.
                    currentGroup = new Group<double, T>(enumerator.Current.Key) { enumerator.Current.Value };
                    currentKey = enumerator.Current.Key;
                }
            }
            yield return currentGroup;
        }

        /// <summary>
        /// Groups the elements of a sequence according to a specified key selector function. 
        /// Elements are grouped if their keys are within a certain percentage of the minimum value in the group.
        /// </summary>
        /// <typeparam name="T">The type of elements in the source sequence.</typeparam>
        /// <param name="source">The source sequence to be grouped.</param>
        /// <param name="keySelector">A function to extract the key from each element.</param>
        /// <param name="tolerancePercent">The tolerance percentage to group elements (0-100).</param>
        /// <returns>An IEnumerable of IGrouping where each group contains elements whose keys are within the specified tolerance percentage.</returns>
        public static IEnumerable<IGrouping<double, T>> GroupByWithTolerance<T>(
            this IEnumerable<T> source,
            Func<T, double> keySelector,
            double tolerancePercent)
        {
            var sortedItems = source
                .Select(e => new { Key = keySelector(e), Value = e })
                .OrderBy(e => e.Key)
                .ToList();

            var enumerator = sortedItems.GetEnumerator();

            if (!sortedItems.Any())
            {
                yield break;
            }

            enumerator.MoveNext();
            var currentGroup = new Group<double, T>(enumerator.Current.Key) { enumerator.Current.Value };
            var minValue = enumerator.Current.Key;
            // The margin scales with the group's smallest key. With 10 percent and a first key of
            // 50, the margin is 5, so keys 50 to 55 join. A first key of zero gives a zero margin,
            // so only equal keys join.
            var toleranceMargin = minValue * (tolerancePercent / 100.0);
            var currentKey = enumerator.Current.Key;

            while (enumerator.MoveNext())
            {
                if (Math.Abs(enumerator.Current.Key - currentKey) <= toleranceMargin)
                {
                    currentGroup.Add(enumerator.Current.Value);
                }
                else
                {
                    yield return currentGroup;
                    currentGroup = new Group<double, T>(enumerator.Current.Key) { enumerator.Current.Value };
                    currentKey = enumerator.Current.Key;
                    // The margin is recomputed from the new group's first key, so later groups
                    // with larger keys get wider margins.
                    minValue = currentKey;
                    toleranceMargin = minValue * (tolerancePercent / 100.0);
                }
            }
            yield return currentGroup;
        }

        /// <summary>
        /// A list that also carries the fixed key it was created with, so it can be returned as an
        /// IGrouping.
        /// </summary>
        private class Group<TKey, TSource> : List<TSource>, IGrouping<TKey, TSource>
        {
            public Group(TKey key)
            {
                Key = key;
            }

            public TKey Key { get; }
        }
    }
}
