/*
 * Checks the pooled list against the behaviour of a plain list: building it from arrays, spans,
 * collections, lazy sequences and enumerators, then adding, inserting, replacing, removing,
 * searching, reversing, sorting, copying and enumerating it. Expected contents are written out or
 * built by Range, and the lazy Sequence helper supplies sources with no known count. Other facts
 * pin the pooling: capacities follow ArrayPool.Shared's rounding, trimming and disposal hand
 * storage back, and the listed changes invalidate running enumerators while a replace through the
 * class indexer does not.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using Pribelio.Collections.Pooled;
using Xunit;

namespace Pribelio.Collections.Tests
{
    public class PooledListTests
    {
        /// <summary>
        /// A sequence that is not a collection, so its count is unknown until it is read.
        /// </summary>
        private static IEnumerable<int> Sequence(int start, int count)
        {
            for (int i = start; i < start + count; i++)
                yield return i;
        }

        /// <summary>
        /// Builds the expected values start through start+count-1 as a plain array, so Range(1, 13)
        /// is 1 to 13.
        /// </summary>
        private static int[] Range(int start, int count) => new List<int>(Sequence(start, count)).ToArray();

        [Fact]
        public void CreatesFromEachSource()
        {
            Assert.Empty(new PooledList<int>());
            PooledList<int> sized = new PooledList<int>(10);
            Assert.True(sized.IsEmpty);
            Assert.True(sized.Capacity >= 10);
            Assert.Equal(new[] { 1, 2, 3 }, new PooledList<int>(new[] { 1, 2, 3 }.AsSpan()));
            // A List is an ICollection, so its count is known before any element is copied.
            Assert.Equal(new[] { 1, 2, 3 }, new List<int> { 1, 2, 3 }.ToPooledList());
            // Longer than the first rented array, so the helper has to grow while it reads.
            PooledList<int> fromSequence = Sequence(0, 40).ToPooledList();
            PooledList<int> fromEnumerator = new PooledList<int>(Sequence(0, 40).GetEnumerator());
            Assert.Equal(Range(0, 40), fromSequence);
            Assert.Equal(Range(0, 40), fromEnumerator);
            Assert.Empty(Sequence(0, 0).ToPooledList());
        }

        [Fact]
        public void AddsInEachForm()
        {
            PooledList<int> list = new PooledList<int>();
            list.Add(1);
            list.AddRange(2, 3);
            list.AddRange(Sequence(4, 2));
            list.AddRange(new ArraySegment<int>(new[] { 6, 7 }));
            list.AddRange(new ReadOnlySpan<int>(new[] { 8, 9 }));
            list.AddRangeEnumerator(Sequence(10, 2).GetEnumerator());
            list.AddRangeEnumerator(new List<int> { 12, 13 }.GetEnumerator());
            // Each form appends in order, so these seven calls give 1 through 13 without gaps.
            Assert.Equal(Range(1, 13), list);
        }

        [Fact]
        public void ReadsAndReplacesByIndexThroughEachView()
        {
            PooledList<string> list = new PooledList<string>(new List<string> { "a", "b", "c" });
            IList<string> asList = list;
            IReadOnlyList<string> asReadOnly = list;
            // Writes go through the class indexer and through IList, and each shows up in the
            // other views.
            list[0] = "x";
            asList[1] = "y";
            Assert.Equal("x", asReadOnly[0]);
            Assert.Equal("y", list[1]);
            Assert.Equal("c", asList[2]);
            Assert.Equal(3, list.Count);
            Assert.False(list.IsEmpty);
            // Index 3 equals Count, so it is refused even though the pooled array behind it has
            // more slots.
            Assert.Throws<ArgumentOutOfRangeException>(() => list[3]);
            Assert.Throws<ArgumentOutOfRangeException>(() => list[-1] = "z");
            Assert.Throws<ArgumentOutOfRangeException>(() => asList[3]);
            Assert.Throws<ArgumentOutOfRangeException>(() => asList[-1] = "z");
            Assert.Throws<ArgumentOutOfRangeException>(() => asReadOnly[-1]);
        }

        [Fact]
        public void InsertsOneOrARange()
        {
            PooledList<int> list = new PooledList<int>(new List<int> { 2, 9 });
            list.Insert(0, 1);
            // Trace: 2, 9 becomes 1, 2, 9, then 1, 2, 3, 4, 9, and the next three ranges fill 5 to
            // 8 before the 9.
            list.InsertRange(2, 3, 4);
            list.InsertRange(4, Sequence(5, 2));
            list.InsertRange(6, new ArraySegment<int>(new[] { 7 }));
            list.InsertRange(7, new ReadOnlySpan<int>(new[] { 8 }));
            Assert.Equal(Range(1, 9), list);

            PooledList<int> self = new PooledList<int>(new List<int> { 1, 2, 3 });
            // Inserting the list into itself at 1 yields 1, then the old 1, 2, 3, then the shifted
            // 2, 3, so the source has to be read as it was before the shift.
            self.InsertRange(1, self);
            Assert.Equal(new[] { 1, 1, 2, 3, 2, 3 }, self);
        }

        [Fact]
        public void RemovesAnElementAnIndexARangeOrAll()
        {
            PooledList<int> list = new PooledList<int>(Range(0, 8));
            Assert.True(list.Remove(3));
            Assert.False(list.Remove(42));
            list.RemoveAt(0);
            // After removing 3 and index 0 the list is 1, 2, 4, 5, 6, 7; removing two from index 1
            // drops 2 and 4.
            list.RemoveRange(1, 2);
            Assert.Equal(new[] { 1, 5, 6, 7 }, list);
            list.RemoveAt(3);
            Assert.Equal(new[] { 1, 5, 6 }, list);
            list.Clear();
            Assert.Empty(list);
        }

        [Fact]
        public void Searches()
        {
            PooledList<int> list = new PooledList<int>(new List<int> { 1, 3, 5, 7, 9 });
            Assert.True(list.Contains(7));
            Assert.False(list.Contains(0));
            // Whatever the unused rented slots hold, Contains looks only at the first Count
            // elements, so an empty list never finds 0.
            Assert.False(new PooledList<int>(4).Contains(0));
            Assert.Equal(2, list.IndexOf(5));
            // Starts at index 3, so only 7 and 9 are looked at.
            Assert.Equal(-1, list.IndexOf(5, 3));
            // Index 1 with count 3 covers 3, 5, 7; the 9 at index 4 lies outside, hence -1 on the
            // next line.
            Assert.Equal(3, list.IndexOf(7, 1, 3));
            Assert.Equal(-1, list.IndexOf(9, 1, 3));
            Assert.Equal(3, list.BinarySearch(7));
            // A miss returns the complement of the insertion point: 4 belongs before 5 at index 2,
            // so ~2.
            Assert.Equal(~2, list.BinarySearch(4, Comparer<int>.Default));
            // Past the last element, not into the unused pooled slots.
            Assert.Equal(~5, list.BinarySearch(10));
            // The range 3, 5 holds no 6, which would go at index 3 of the whole list.
            Assert.Equal(~3, list.BinarySearch(1, 2, 6));
            Assert.Equal(1, list.BinarySearch(0, 2, 3, Comparer<int>.Default));
        }

        [Fact]
        public void ReversesAndSortsWholeOrRange()
        {
            IComparer<int> descending = Comparer<int>.Create((x, y) => y.CompareTo(x));
            PooledList<int> list = new PooledList<int>(new List<int> { 1, 2, 3, 4, 5 });
            list.Reverse();
            Assert.Equal(new[] { 5, 4, 3, 2, 1 }, list);
            // Reverses only indices 1 to 3, turning 4, 3, 2 into 2, 3, 4.
            list.Reverse(1, 3);
            Assert.Equal(new[] { 5, 2, 3, 4, 1 }, list);
            list.Sort();
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, list);
            list.Sort(descending);
            Assert.Equal(new[] { 5, 4, 3, 2, 1 }, list);
            // A null comparer sorts indices 1 to 3 ascending by default, leaving 5 and 1 at the
            // ends.
            list.Sort(1, 3, null);
            Assert.Equal(new[] { 5, 2, 3, 4, 1 }, list);
        }

        [Fact]
        public void CopiesOut()
        {
            PooledList<int> list = new PooledList<int>(new List<int> { 1, 2, 3 });
            int[] whole = new int[3];
            list.CopyTo(whole);
            Assert.Equal(new[] { 1, 2, 3 }, whole);
            int[] offset = new int[4];
            list.CopyTo(offset, 1);
            // With an offset the copy starts at index 1, leaving the first slot at 0.
            Assert.Equal(new[] { 0, 1, 2, 3 }, offset);
            int[] range = new int[2];
            list.CopyTo(1, range, 0, 2);
            Assert.Equal(new[] { 2, 3 }, range);
            object[] untyped = new object[3];
            ((ICollection)list).CopyTo(untyped, 0);
            Assert.Equal(new object[] { 1, 2, 3 }, untyped);
            ArgumentException mismatch = Assert.Throws<ArgumentException>(() => ((ICollection)list).CopyTo(new string[3], 0));
            Assert.Equal("array", mismatch.ParamName);
            int[] copy = list.ToArray();
            list.Dispose();
            // ToArray gives a separate array, so it keeps its values after Dispose has given the
            // list's storage back.
            Assert.Equal(new[] { 1, 2, 3 }, copy);
            Assert.Empty(list.ToArray());
        }

        [Fact]
        public void ManagesCapacityAndGoesOnAfterwards()
        {
            PooledList<int> list = new PooledList<int>(new[] { 1, 2, 3, 4, 5 });
            // Trimming can leave storage with no free slot, so the next Add has to grow it without
            // losing elements.
            list.TrimExcess();
            list.Add(6);
            Assert.Equal(Range(1, 6), list);
            list.Capacity = 100;
            Assert.True(list.Capacity >= 100);
            // Count is 6 here, so a capacity of 5 would cut off elements and is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => list.Capacity = 5);
            list.Add(7);
            Assert.Equal(Range(1, 7), list);
            list.Dispose();

            PooledList<int> empty = new PooledList<int>(20);
            // With no elements the storage can be dropped entirely, not just shrunk.
            empty.Capacity = 0;
            Assert.Equal(0, empty.Capacity);
            // The pool hands back first the array last returned on this thread, so the list's next
            // storage is known, and trimming it away must return it.
            int[] pooled = ArrayPool<int>.Shared.Rent(4);
            ArrayPool<int>.Shared.Return(pooled);
            // This Add rents from the same 16-slot bucket as the Rent(4) above, so it takes that
            // very array.
            empty.Add(1);
            empty.Clear();
            empty.TrimExcess();
            Assert.Equal(0, empty.Capacity);
            Assert.Same(pooled, ArrayPool<int>.Shared.Rent(4));
        }

        [Fact]
        public void GrowsToFourFirstThenDoublesUnlessTheRequestIsLarger()
        {
            PooledList<int> list = new PooledList<int>();
            Assert.Equal(0, list.Capacity);
            // The pool rounds every request up to its own sizes, 16 at the least.
            list.Add(0);
            // The first growth asks for 4, which the pool serves with its 16-slot size.
            Assert.Equal(16, list.Capacity);
            for (int i = 1; i < 17; i++)
                list.Add(i);
            // The seventeenth element finds all 16 slots full, so capacity doubles to 32.
            Assert.Equal(32, list.Capacity);
            // EnsureCapacity returns the current capacity when it is already enough: 32 covers 20.
            Assert.Equal(32, list.EnsureCapacity(20));
            // Doubling 32 gives only 64, below 100, so 100 is requested and the pool rounds it to
            // 128.
            Assert.Equal(128, list.EnsureCapacity(100));
            Assert.Equal(Range(0, 17), list);
        }

        [Fact]
        public void EnumeratesThroughEachForm()
        {
            PooledList<int> list = new PooledList<int>(new List<int> { 1, 2, 3 });
            List<int> seen = new List<int>();
            foreach (int item in list)
                seen.Add(item);
            Assert.Equal(new[] { 1, 2, 3 }, seen);
            IEnumerator untyped = ((IEnumerable)list).GetEnumerator();
            Assert.True(untyped.MoveNext());
            Assert.Equal(1, untyped.Current);
            IEnumerator<int> enumerator = ((IEnumerable<int>)list).GetEnumerator();
            while (enumerator.MoveNext()) { }
            Assert.False(enumerator.MoveNext());
            // Reset goes back to before the first element while the list is unchanged.
            enumerator.Reset();
            Assert.True(enumerator.MoveNext());
            Assert.Equal(1, enumerator.Current);
            list.Add(4);
            // After Add the list's version differs from the one the enumerator started with, so
            // both MoveNext and Reset throw.
            Assert.Throws<InvalidOperationException>(() => enumerator.MoveNext());
            Assert.Throws<InvalidOperationException>(() => enumerator.Reset());
        }

        [Fact]
        public void VersionChangesInvalidateEnumeratorsButThePublicIndexerDoesNot()
        {
            // Each change counts even when it moves nothing: empty ranges, zero-length removals,
            // TrimExcess and a write through IList all invalidate the enumerator.
            Action<PooledList<int>>[] changes =
            {
                l => l.Add(9), l => l.AddRange(9), l => l.AddRange(Sequence(0, 0)), l => l.AddRange(ReadOnlySpan<int>.Empty),
                l => l.AddRangeEnumerator(Sequence(0, 0).GetEnumerator()), l => l.Insert(0, 9), l => l.InsertRange(0, new int[0]),
                l => l.Remove(1), l => l.RemoveAt(0), l => l.RemoveRange(0, 0), l => l.Clear(), l => l.Reverse(), l => l.Reverse(0, 1),
                l => l.Sort(), l => l.TrimExcess(), l => ((IList<int>)l)[0] = 9,
            };
            foreach (Action<PooledList<int>> change in changes)
            {
                PooledList<int> list = new PooledList<int>(new List<int> { 1, 2, 3 });
                IEnumerator<int> enumerator = ((IEnumerable<int>)list).GetEnumerator();
                change(list);
                Assert.Throws<InvalidOperationException>(() => enumerator.MoveNext());
            }

            PooledList<int> replaced = new PooledList<int>(new List<int> { 1, 2, 3 });
            // By contrast, a running enumerator survives a replace through the class indexer and
            // sees the new value.
            PooledList<int>.Enumerator running = replaced.GetEnumerator();
            Assert.True(running.MoveNext());
            replaced[1] = 20;
            Assert.True(running.MoveNext());
            Assert.Equal(20, running.Current);
            // A Remove that finds nothing changes nothing, so the enumerator still moves on.
            Assert.False(replaced.Remove(42));
            Assert.True(running.MoveNext());
        }

        [Fact]
        public void RangeChecksRejectNegativesAndASumPastCount()
        {
            PooledList<int> list = new PooledList<int>(new List<int> { 1, 2, 3 });
            // Every call takes an index and a count into the three-element list.
            Action<int, int>[] ranged =
            {
                (index, count) => list.BinarySearch(index, count, 1), (index, count) => list.BinarySearch(index, count, 1, null),
                (index, count) => list.IndexOf(1, index, count), (index, count) => list.RemoveRange(index, count),
                (index, count) => list.Reverse(index, count), (index, count) => list.Sort(index, count, null),
                (index, count) => list.CopyTo(index, new int[10], 0, count),
            };
            foreach (Action<int, int> call in ranged)
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => call(-1, 1));
                Assert.Throws<ArgumentOutOfRangeException>(() => call(0, -1));
                // Index 1 with count 3 ends at 4, past Count 3, so it fails even though neither
                // number is negative.
                Assert.Throws<ArgumentOutOfRangeException>(() => call(1, 3));
            }
            Assert.Equal("index", Assert.Throws<ArgumentOutOfRangeException>(() => list.Sort(-1, 1, null)).ParamName);
            Assert.Equal("count", Assert.Throws<ArgumentOutOfRangeException>(() => list.RemoveRange(0, -1)).ParamName);
            // Insert accepts an index up to Count itself, 3, to append; 4 is past that.
            Assert.Throws<ArgumentOutOfRangeException>(() => list.Insert(4, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => list.InsertRange(4, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => list.RemoveAt(3));
            Assert.Throws<ArgumentOutOfRangeException>(() => list.IndexOf(1, 4));
            Assert.Throws<ArgumentOutOfRangeException>(() => new PooledList<int>(-1));
            Assert.Equal(new[] { 1, 2, 3 }, list);
        }

        [Fact]
        public void DisposeGivesEveryStorageBackAndEmptiesTheList()
        {
            // The pool refuses an array that it did not hand out, so each Dispose below would
            // throw if that storage came from elsewhere.
            PooledList<int> grown = new PooledList<int>();
            grown.AddRange(Range(0, 40));
            PooledList<int> trimmed = new PooledList<int>(Range(0, 5));
            trimmed.TrimExcess();
            PooledList<int> resized = new PooledList<int>(3);
            resized.Capacity = 50;
            PooledList<int>[] lists =
            {
                grown, trimmed, resized, new PooledList<int>(), new PooledList<int>(7), new PooledList<int>(Range(0, 5).AsSpan()),
                new PooledList<int>(Range(0, 5)), Sequence(0, 40).ToPooledList(), new PooledList<int>(Sequence(0, 40).GetEnumerator()),
            };
            foreach (PooledList<int> list in lists)
            {
                list.Dispose();
                Assert.Empty(list);
                Assert.True(list.IsEmpty);
                // Dispose empties the list and drops its storage, so Capacity reads 0 as well as
                // Count.
                Assert.Equal(0, list.Capacity);
            }
        }
    }
}
