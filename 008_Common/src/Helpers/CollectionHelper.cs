/*
 * Stateless generic helpers for queues, lists, dictionaries and sequences; nothing is shared
 * between calls, so they can be used in any order. Most build and return a new list or lazy
 * sequence and leave their inputs as they were. The ones that change what they are given are
 * RemoveElementFromQueue, CleanQueue and DequeueMultiple, which take items out of the queue passed
 * in, EnqueueMultiple, which adds to it, and Merge, which overwrites slots of source. Several
 * helpers report positions in the input list alongside values so that callers can map results
 * back. ConvertListOfLists builds on ConvertList, and ElementsAfter builds on IndexOf.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Common.Helpers
{
    public static class CollectionHelper
    {
        /// <summary>
        /// Drains the given queue completely, so it is always empty afterwards, and returns a new
        /// queue holding, in their original order, every element for which compareElements(element,
        /// t) is false. All matches are removed, not just the first. For example, [1,2,1,3] with t
        /// = 1 gives [2,3].
        /// </summary>
        public static Queue<T> RemoveElementFromQueue<T>(Queue<T> queue, T t, Func<T, T, bool> compareElements)
        {
            var newQueue = new Queue<T>();
            while (queue.Any())
            {
                if (!compareElements(queue.Peek(), t))
                {
                    newQueue.Enqueue(queue.Dequeue());
                }
                else
                {
                    queue.Dequeue();
                }
            }

            return newQueue;
        }

        /// <summary>
        /// Dequeues until TryDequeue reports the queue empty. Items enqueued concurrently while it
        /// runs are also removed if they arrive before that point.
        /// </summary>
        public static void CleanQueue<T>(this ConcurrentQueue<T> queue)
        {
            while (queue.TryDequeue(out T _)) ;
        }

        /// <summary>
        /// Returns every integer between the two limits, both ends included, ordered from limit1
        /// towards limit2. For example, (2,5) gives 2,3,4,5 and (5,2) gives 5,4,3,2.
        /// </summary>
        public static IEnumerable<int> GetRange(int limit1, int limit2)
        {
            if (limit1 == limit2) return new List<int> { limit1 };

            var limitHigh = Math.Max(limit1, limit2);
            var limitLow = Math.Min(limit1, limit2);

            // The count limitHigh - limitLow + 1 is what makes the upper limit inclusive.
            var range = Enumerable.Range(limitLow, limitHigh - limitLow + 1);

            return (limit1 > limit2) ? range.Reverse() : range;
        }

        /// <summary>
        /// Joins two sequences into a new one based on elements from the sequences and a filter
        /// </summary>
        /// <typeparam name="T">Type of the elements of the source sequences</typeparam>
        /// <typeparam name="TKey">Type of the keys that will be used for the join</typeparam>
        /// <param name="first">source collection</param>
        /// <param name="second"> collection that will be joined</param>
        public static List<TRes> JoinByCondition<T, TKey, TRes>(IEnumerable<T> first, IEnumerable<T> second, Func<T, TKey> keySelector, Func<T, T, TRes> resultSelector)
        {
            // The counts must match, otherwise a plain Exception is thrown. Each Count() call
            // enumerates its sequence.
            if (first.Count() != second.Count())
            {
                throw new Exception(string.Format("Can not join sequences with diff number of elements. First: {0}. Second: {1}", first.Count(), second.Count()));
            }
            // This is an inner join on keySelector applied to both sides. Unmatched keys are
            // dropped, and a key that repeats on both sides yields every pairing, so the result
            // size can differ from the input count.
            return Enumerable.Join(first, second, keySelector, keySelector, resultSelector).ToList();
        }

        /// <summary>
        /// Produces a list of the same length and order, with converter applied to each element.
        /// </summary>
        public static List<TTo> ConvertList<TFrom, TTo>(List<TFrom> list, Func<TFrom, TTo> converter)
        {
            var newR = new List<TTo>();
            for (int i = 0; i < list.Count; i++)
            {
                newR.Add(converter(list[i]));
            }

            return newR;
        }

        /// <summary>
        /// Keeps the nested shape: each inner list is converted through ConvertList, in order.
        /// </summary>
        public static List<List<TTo>> ConvertListOfLists<TFrom, TTo>(List<List<TFrom>> collection, Func<TFrom, TTo> converter)
        {
            var newR = new List<List<TTo>>();
            for (int i = 0; i < collection.Count; i++)
            {
                newR.Add(ConvertList(collection[i], converter));
            }

            return newR;
        }

        /// <summary>
        /// Results follow the order of indices, and a repeated index repeats its element. An index
        /// outside the list makes the List indexer throw ArgumentOutOfRangeException.
        /// </summary>
        public static List<T> SelectByIndex<T>(this List<T> input, List<int> indices)
        {
            return indices.Select(index => input[index]).ToList();
        }

        /// <summary>
        /// LINQ Intersect returns distinct elements, so the result holds t at most once, and only
        /// if the sequence contains it.
        /// </summary>
        public static IEnumerable<T> Intersect<T>(this IEnumerable<T> sequence, T t)
        {
            return sequence.Intersect(new List<T> { t });
        }

        /// <summary>
        /// LINQ Except also removes duplicates. For example, [2,2,3] minus 1 gives [2,3], and
        /// [1,1,2] minus 1 gives [2].
        /// </summary>
        public static IEnumerable<T> Except<T>(this IEnumerable<T> sequence, T t)
        {
            return sequence.Except(new List<T> { t });
        }

        /// <summary>
        /// Keys absent from the dictionary are skipped silently, so the result can be shorter than
        /// keys. Its order follows keys.
        /// </summary>
        public static List<TElem> SelectByKeys<TKey, TElem>(this Dictionary<TKey, TElem> dict, IEnumerable<TKey> keys)
        {
            var result = new List<TElem>();
            foreach (var key in keys)
            {
                if (dict.ContainsKey(key))
                {
                    result.Add(dict[key]);
                }
            }

            return result;
        }

        /// <summary>
        /// Groups positions by element value, using comparer when one is given. duplicates gets the
        /// full index list of every value that occurs more than once, and distinct gets one index
        /// per value, which is the first occurrence. For example, [a,b,a,c,a] gives duplicates
        /// [[0,2,4]], and distinct contains 0, 1 and 3.
        /// </summary>
        public static void FindDuplicates<T>(this List<T> sequence, IEqualityComparer<T> comparer, out List<List<int>> duplicates, out List<int> distinct)
        {
            Dictionary<T, List<int>> elementsCounts = null;
            if (comparer == null)
            {
                elementsCounts = new Dictionary<T, List<int>>();
            }
            else
            {
                elementsCounts = new Dictionary<T, List<int>>(comparer);
            }

            for (int i = 0; i < sequence.Count; i++)
            {
                if (!elementsCounts.ContainsKey(sequence[i]))
                {
                    elementsCounts.Add(sequence[i], new List<int> { i });
                }
                else
                {
                    elementsCounts[sequence[i]].Add(i);
                }
            }

            duplicates = new List<List<int>>();
            distinct = new List<int>();

            foreach (var elem in elementsCounts)
            {
                if (elem.Value.Count > 1)
                {
                    duplicates.Add(elem.Value);
                    distinct.Add(elem.Value.First());
                }
                else
                {
                    distinct.AddRange(elem.Value);
                }
            }
        }

        /// <summary>
        /// Uses default equality through List.Contains. distinctCollection holds the first
        /// occurrences in input order, distinctIndices holds their positions, and
        /// nonDistinctIndices maps a value only to its later positions. For example, [x,y,x,x]
        /// gives [x,y], [0,1] and {x:[2,3]}.
        /// </summary>
        public static void FindDistinctIndices<T>(this List<T> sequence, out List<T> distinctCollection, out List<int> distinctIndices, out Dictionary<T, List<int>> nonDistinctIndices)
        {
            distinctCollection = new List<T>();
            distinctIndices = new List<int>();
            nonDistinctIndices = new Dictionary<T, List<int>>();

            for (int i = 0; i < sequence.Count; i++)
            {
                if (!distinctCollection.Contains(sequence[i]))
                {
                    distinctCollection.Add(sequence[i]);
                    distinctIndices.Add(i);
                    continue;
                }

                if (nonDistinctIndices.ContainsKey(sequence[i]))
                {
                    nonDistinctIndices[sequence[i]].Add(i);
                }
                else
                {
                    nonDistinctIndices.Add(sequence[i], new List<int> { i });
                }

            }
        }

        /// <summary>
        /// Returns distinct records from an IEnumerable
        /// </summary>
        /// <typeparam name="T">source record type</typeparam>
        /// <typeparam name="TKey">type of property used to perform distinct operation</typeparam>
        /// <param name="list">sequence to get distinct records from</param>
        /// <param name="selector">property of T to distinct by</param>
        public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> list, Func<T, TKey> selector)
        {
            // GroupBy keeps groups in order of each key's first appearance, so the first element
            // with each key wins. The result is evaluated lazily.
            return list.GroupBy(selector).Select(g => g.First());
        }

        /// <summary>
        /// Items are enqueued in the order col yields them.
        /// </summary>
        public static void EnqueueMultiple<T>(this Queue<T> s, IEnumerable<T> col)
        {
            foreach (var item in col)
            {
                s.Enqueue(item);
            }
        }

        /// <summary>
        /// Removes exactly count items in dequeue order. If the queue runs out first, Dequeue
        /// throws InvalidOperationException, and the items already taken are not put back.
        /// </summary>
        public static List<T> DequeueMultiple<T>(this Queue<T> s, int count)
        {
            var res = new List<T>(count);
            for (int i = 0; i < count; i++)
            {
                res.Add(s.Dequeue());
            }

            return res;
        }

        /// <summary>
        /// Flattens the inner collections eagerly into one array, keeping outer and inner order.
        /// Iterate does the same thing lazily.
        /// </summary>
        public static T[] ConcatCollections<T>(IEnumerable<IEnumerable<T>> concat)
        {
            var allBatches = new List<T>();
            foreach (var collection in concat)
            {
                allBatches.AddRange(collection);
            }

            return allBatches.ToArray();
        }

        /// <summary>
        /// Stable partition: each list keeps input order, and each index list lines up position by
        /// position with its value list.
        /// </summary>
        public static void SplitOnConditions<T>(this List<T> input, Predicate<T> predicate,
            out List<T> meetCondition, out List<T> doesNotMeet, out List<int> meetConditionIndeces, out List<int> doesNotMeetConditionIndeces)
        {
            meetCondition = new List<T>();
            doesNotMeet = new List<T>();
            meetConditionIndeces = new List<int>();
            doesNotMeetConditionIndeces = new List<int>();

            for (int i = 0; i < input.Count; i++)
            {
                if (predicate(input[i]))
                {
                    meetCondition.Add(input[i]);
                    meetConditionIndeces.Add(i);
                }
                else
                {
                    doesNotMeet.Add(input[i]);
                    doesNotMeetConditionIndeces.Add(i);
                }
            }
        }


        /// <param name="isGoodNextElement">To compare with the next item</param>
        /// <param name="keySelector">Selector to order the input collection based on T fields</param>
        public static List<List<T>> SplitOnSequentialParts<T, TKey>(List<T> input, Func<T, T, bool> isGoodNextElement, Func<T, TKey> keySelector)
        {
            var res = new List<List<T>>();
            // An empty input returns an empty list before input[0] is read.
            if (!input.Any())
            {
                return res;
            }

            // Reassigns only the local parameter, so the caller's list is not reordered.
            // Duplicates are removed using default equality, then the items are sorted by key. A
            // new group starts whenever isGoodNextElement(previous, current) is false. For
            // example, [5,1,2,3,2,7] with b == a + 1 becomes [1,2,3,5,7], which gives
            // [[1,2,3],[5],[7]].
            input = input.Distinct().OrderBy(keySelector).ToList();
            res.Add(new List<T> { input[0] });
            int currentIndex = 0;
            for (int i = 1; i < input.Count; i++)
            {
                if (isGoodNextElement(input[i - 1], input[i]))
                {
                    res[currentIndex].Add(input[i]);
                }
                else
                {
                    currentIndex++;
                    res.Add(new List<T>());
                    res[currentIndex].Add(input[i]);
                }
            }

            return res;
        }

        /// <summary>
        /// The mapping is deferred, so mapFunc runs only when the result is enumerated.
        /// </summary>
        public static IEnumerable<TTo> MapCollection<TFrom, TTo>(this IEnumerable<TFrom> from, Func<TFrom, TTo> mapFunc)
        {
            return from.Select((f) => mapFunc(f));
        }

        /// <summary>
        /// Equal counts are required first. Intersect then yields distinct items, so the check
        /// passes only when col1's distinct items all appear in col2 and col1 has no duplicates.
        /// For example, [1,2,3] against [3,2,1] is true, but [1,1,2] against [1,2,2] is false.
        /// </summary>
        public static bool CompareCollectionsNoOrdering<T>(IEnumerable<T> col1, IEnumerable<T> col2)
        {
            if (Enumerable.Count(col1) != Enumerable.Count(col2))
            {
                return false;
            }

            return Enumerable.Count(col1.Intersect(col2)) == Enumerable.Count(col1);
        }

        /// <summary>
        /// Compares the two sequences pairwise in order with comparator, after checking that their
        /// counts are equal.
        /// </summary>
        public static bool CompareCollections<T>(IEnumerable<T> col1, IEnumerable<T> col2, Func<T, T, bool> comparator)
        {
            if (Enumerable.Count(col1) != Enumerable.Count(col2))
            {
                return false;
            }

            using (IEnumerator<T> enumerator = col1.GetEnumerator())
            using (IEnumerator<T> enumerator2 = col2.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    if (!enumerator2.MoveNext() || !comparator(enumerator.Current, enumerator2.Current))
                    {
                        return false;
                    }
                }

                // This returns false if col2 still yields items after col1 has run out during this
                // pass.
                if (enumerator2.MoveNext())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each pair is a key and an available amount. Smaller amounts are used up whole until one
        /// entry can cover the remainder, and that entry contributes only the remainder. For
        /// example, requesting 10 from {A:4, B:3, C:8} sorts to B3, A4, C8 and returns [B:3, A:4,
        /// C:3].
        /// </summary>
        public static List<KeyValuePair<long, long>> SplitOnCollections(long requested, List<KeyValuePair<long, long>> available)
        {
            List<KeyValuePair<long, long>> res = new List<KeyValuePair<long, long>>();

            // Throws when the total available amount is less than the request, so the loop below
            // always reaches its break.
            if (available.Sum(p => p.Value) < requested)
            {
                throw new Exception("Requested amount is greater than available");
            }

            foreach (var item in Enumerable.OrderBy(available, p => p.Value))
            {
                if (item.Value >= requested)
                {
                    res.Add(new KeyValuePair<long, long>(item.Key, requested));
                    break;
                }

                res.Add(item);
                requested -= item.Value;
            }

            return res;
        }

        /// <summary>
        /// Overwrites source in place: each key is a target index in source and each value is a
        /// source index in mergeFrom. An index out of range makes the List indexer throw.
        /// </summary>
        public static void Merge<T>(List<T> source, List<T> mergeFrom, Dictionary<int, int> correlation)
        {
            foreach (var pair in correlation)
            {
                source[pair.Key] = mergeFrom[pair.Value];
            }
        }

        public static List<T> ElementsAfter<T>(this IEnumerable<T> collection, T elem)
        {
            // Uses the first occurrence of elem. When elem is absent, IndexOf returns -1 and
            // Skip(0) returns the whole collection.
            return collection.Skip(collection.IndexOf(elem) + 1).ToList();
        }

        public static int IndexOf<T>(this IEnumerable<T> obj, T value)
        {
            return obj.IndexOf(value, null);
        }

        /// <summary>
        /// A null comparer falls back to the default one. Anonymous objects pair each item with its
        /// position, so a null result from FirstOrDefault can only mean no match, which gives -1.
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> obj, T value, IEqualityComparer<T> comparer)
        {
            comparer = comparer ?? EqualityComparer<T>.Default;
            var found = obj.Select((a, i) => new { a, i }).FirstOrDefault(x => comparer.Equals(x.a, value));
            return found != null ? found.i : -1;
        }

        /// <summary>
        /// Every slot holds the same value; for reference types that means the same instance.
        /// </summary>
        public static List<T> GetInitializedList<T>(int count, T value)
        {
            var res = new List<T>(count);
            res.AddRange(Enumerable.Repeat(value, count));
            return res;
        }

        /// <summary>
        /// The generator receives 0-based indexes, from 0 up to itemsCount - 1.
        /// </summary>
        public static List<T> GenerateListOfItems<T>(int itemsCount, Func<int, T> generator)
        {
            var res = new List<T>();
            if (itemsCount != 0)
            {
                for (var i = 0; i < itemsCount; i++)
                {
                    res.Add(generator(i));
                }
            }

            return res;
        }

        /// <summary>
        /// Unlike GenerateListOfItems, names are generated for 1-based numbers. For example, a
        /// count of 3 calls generateName(1), generateName(2) and generateName(3).
        /// </summary>
        public static List<string> GenerateItemNames(int itemsCount, Func<int, string> generateName)
        {
            var res = new List<string>();
            if (itemsCount != 0)
            {
                for (var i = 1; i <= itemsCount; i++)
                {
                    res.Add(generateName(i));
                }
            }

            return res;
        }

        /// <summary>
        /// Chunks the source in order into lists of splitStep items, and a shorter final chunk
        /// keeps any leftovers. For example, 7 items with a step of 3 give sizes 3, 3 and 1.
        /// splitStep must be non-zero, because it is used as a modulo divisor.
        /// </summary>
        public static List<List<T>> SplitCollection<T>(this IEnumerable<T> source, int splitStep)
        {
            var res = new List<List<T>>();
            List<T> subCol = new List<T>();
            int itemCounter = 0;
            foreach (var item in source)
            {
                subCol.Add(item);
                itemCounter++;
                if (itemCounter % splitStep == 0)
                {
                    itemCounter = 0;
                    res.Add(subCol);
                    subCol = new List<T>();
                }
            }

            if (itemCounter % splitStep != 0)
            {
                res.Add(subCol);
            }

            return res;
        }

        /// <summary>
        /// The index passed to action is 0-based and counts in enumeration order.
        /// </summary>
        public static void ForEachWithIndex<T>(this IEnumerable<T> ie, Action<T, int> action)
        {
            var i = 0;
            foreach (var e in ie)
            {
                action(e, i++);
            }
        }

        /// <summary>
        /// The Stack constructor pushes items in order, so the last item ends up on top. For
        /// example, [1,2,3] pops 3 first.
        /// </summary>
        public static Stack<T> ToStack<T>(this IEnumerable<T> list)
        {
            return new Stack<T>(list);
        }

        /// <summary>
        /// When the counts differ, this returns false with an empty diff. Otherwise the diff
        /// collects the entries of dictTwo whose key is missing from dictOne or whose value differs
        /// under Equals. With equal counts, an empty diff means both dictionaries match.
        /// </summary>
        public static bool CompareDictionaries<T, TK>(Dictionary<T, TK> dictOne, Dictionary<T, TK> dictTwo, out Dictionary<T, TK> dictWithDiff)
        {
            dictWithDiff = new Dictionary<T, TK>();
            if (dictOne.Count == dictTwo.Count)
            {
                dictWithDiff = dictTwo.Where(entry => !dictOne.ContainsKey(entry.Key) || !dictOne[entry.Key].Equals(entry.Value))
               .ToDictionary(entry => entry.Key,
                             entry => entry.Value);
                return dictWithDiff.Count == 0;
            }

            return false;
        }

        /// <summary>
        /// Lazy flattening: inner items are yielded one at a time, in order, while the caller
        /// enumerates.
        /// </summary>
        public static IEnumerable<T> Iterate<T>(IEnumerable<IEnumerable<T>> list)
        {
            foreach (var elemList in list)
            {
                foreach (var elem in elemList)
                {
                    yield return elem;
                }
            }
        }
    }
}
