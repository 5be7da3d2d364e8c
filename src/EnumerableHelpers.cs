using System;
using System.Buffers;
using System.Collections.Generic;

namespace Pribelio.Collections
{
    /// <summary>
    /// Copies a sequence into an array rented from ArrayPool&lt;T&gt;.Shared, so the caller can
    /// keep it as pooled storage and later return it. The array may be longer than the element
    /// count, which comes back through size.
    /// </summary>
    internal static class EnumerableHelpers
    {
        public static T[] ToArrayFromPool<TEnumerable, T>(TEnumerable source, out int size) where TEnumerable : IEnumerable<T>
        {
            // A collection knows its count, so one array is rented and filled with a single copy.
            if (source is ICollection<T> collection)
            {
                size = collection.Count;
                T[] array = ArrayPool<T>.Shared.Rent(size);
                collection.CopyTo(array, 0);
                return array;
            }
            return ToArrayFromPoolEnumerator<IEnumerator<T>, T>(source.GetEnumerator(), out size);
        }

        /// <summary>
        /// Reads the enumerator to its end and disposes it. A full array is replaced by a larger
        /// rented one, and the smaller one goes back to the pool.
        /// </summary>
        public static T[] ToArrayFromPoolEnumerator<TEnumerator, T>(TEnumerator source, out int size) where TEnumerator : IEnumerator<T>
        {
            T[] array = Array.Empty<T>();
            int count = 0;
            using (TEnumerator enumerator = source)
                while (enumerator.MoveNext())
                {
                    if (count == array.Length)
                    {
                        T[] newArray = ArrayPool<T>.Shared.Rent(count == 0 ? 4 : count * 2);
                        Array.Copy(array, newArray, count);
                        Array.Clear(array, 0, count);
                        ArrayPool<T>.Shared.Return(array);
                        array = newArray;
                    }
                    array[count++] = enumerator.Current;
                }
            size = count;
            return array;
        }
    }
}
