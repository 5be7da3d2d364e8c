using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Pribelio.Collections.Pooled
{
    /// <summary>
    /// Copies the source into a new list whose storage is rented from the shared pool, so the
    /// result should be disposed to give that storage back.
    /// </summary>
    public static class PooledListExtensions
    {
        public static PooledList<T> ToPooledList<T>(this IEnumerable<T> source) => new PooledList<T>(source);
    }

    /// <summary>
    /// Growable list whose backing array is rented from ArrayPool&lt;T&gt;.Shared. Rule: only the
    /// first size slots hold elements, and slots from size up to items.Length are kept at default
    /// by the removal paths so the array does not keep stale references. Call Dispose to return the
    /// array to the pool.
    /// </summary>
    [DebuggerDisplay("Count = {Count}")]
    public class PooledList<T> : IList<T>, IReadOnlyList<T>, ICollection, IDisposable
    {
        private const int MaxArrayLength = 0x7FEFFFFF;
        private const int GrowFactor = 2;
        private const int DefaultCapacity = 4;

        /// <summary>
        /// Shared zero-length array used whenever the list holds no storage, so an empty list needs
        /// no pooled array.
        /// </summary>
        private static readonly T[] emptyArray = new T[0];

        private T[] items;

        private int size;

        /// <summary>
        /// Bumped by operations that change the list. Enumerators capture it and throw if it
        /// differs on the next step.
        /// </summary>
        private int version;

        public T this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Casting to uint turns a negative index into a very large value, so this single
                // comparison rejects both index < 0 and index >= size.
                if ((uint)index >= (uint)size)
                    ThrowHelper.ThrowArgumentOutOfRangeException_IndexMustBeLowerThanCountAndPositive();
                return items[index];
            }
            // Unlike the IList<T> setter, this setter leaves version unchanged, so an enumeration
            // in progress keeps running after an element is replaced through it.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                if ((uint)index >= (uint)size)
                    ThrowHelper.ThrowArgumentOutOfRangeException_IndexMustBeLowerThanCountAndPositive();
                items[index] = value;
            }
        }

        T IList<T>.this[int index]
        {
            get
            {
                if ((uint)index >= (uint)size)
                    ThrowHelper.ThrowArgumentOutOfRangeException_IndexMustBeLowerThanCountAndPositive();
                return items[index];
            }
            set
            {
                if ((uint)index >= (uint)size)
                    ThrowHelper.ThrowArgumentOutOfRangeException_IndexMustBeLowerThanCountAndPositive();
                items[index] = value;
                // Replacing through the IList<T> view counts as a change and invalidates
                // enumerators in progress.
                version++;
            }
        }

        T IReadOnlyList<T>.this[int index]
        {
            get
            {
                if ((uint)index >= (uint)size)
                    ThrowHelper.ThrowArgumentOutOfRangeException_IndexMustBeLowerThanCountAndPositive();
                return items[index];
            }
        }

        public int Count => size;

        /// <summary>
        /// The getter reports the rented array's length, which can be larger than the value set,
        /// because the pool may hand out bigger arrays than requested.
        /// </summary>
        public int Capacity
        {
            get => items.Length;
            set
            {
                int s = size;
                if (value < s) ThrowHelper.ThrowArgumentOutOfRangeException_NewCapacityIsLowerThanCount();

                T[] array = items;
                if (value == array.Length) return;

                // Zero gives the array back to the pool and switches to the shared empty array
                // instead of renting a zero-length one.
                if (value == 0)
                {
                    ArrayPool<T>.Shared.Return(array);
                    items = emptyArray;
                }
                else SetCapacity(value);
            }
        }

        bool ICollection<T>.IsReadOnly => false;

        /// <summary>
        /// Returns the resulting capacity, which may exceed minCapacity. Growth doubles when
        /// possible. With a length of 4, minCapacity 5 gives 8, while minCapacity 20 gives 20
        /// because doubling is not enough. With a length of 0, the first step uses DefaultCapacity.
        /// </summary>
        public int EnsureCapacity(int minCapacity)
        {
            T[] array = items;
            if (array.Length < minCapacity)
            {
                int newCapacity = array.Length == 0 ? DefaultCapacity : array.Length * GrowFactor;
                // Allow the list to grow to maximum possible capacity (~2G elements) before encountering overflow.
                if ((uint)newCapacity > MaxArrayLength) newCapacity = MaxArrayLength;
                // Doubling alone may still be too small for a large request, so the request itself
                // wins.
                if (newCapacity < minCapacity) newCapacity = minCapacity;
                SetCapacity(newCapacity);
            }
            return items.Length;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void SetCapacity(int capacity)
        {
            T[] array = ArrayPool<T>.Shared.Rent(capacity);
            int s = size;
            T[] oldArray = items;
            if (s > 0) Array.Copy(oldArray, array, s);
            // Cleared so the pool's next renter neither sees nor keeps alive the moved elements.
            Array.Clear(oldArray, 0, s);
            ArrayPool<T>.Shared.Return(oldArray);
            items = array;
        }

        private void Grow()
        {
            T[] array = items;
            // Capacity rule works as following :
            // 1. If array is empty, use DefaultCapacity.
            // 2. Else, double its size.
            // 3. Avoid the list to grow bigger than maximum possible capacity.
            int newCapacity = array.Length == 0 ? DefaultCapacity : array.Length * GrowFactor;
            // The uint cast also catches a doubling that overflowed to a negative int, clamping it
            // to MaxArrayLength.
            if ((uint)newCapacity > MaxArrayLength) newCapacity = MaxArrayLength;
            SetCapacity(newCapacity);
        }

        /// <summary>
        /// Gets a value indicating whether  <see cref="PooledList{T}"/> is empty.
        /// </summary>
        public bool IsEmpty => size == 0;

        bool ICollection.IsSynchronized => false;

        object ICollection.SyncRoot => this;

        /// <summary>
        /// Initialize a new instance of the <see cref="PooledList{T}"/> class that is empty and has the default initial capacity.
        /// </summary>
        public PooledList() => items = emptyArray;

        /// <summary>
        /// Initialize a new instance of the <see cref="PooledList{T}"/> class that is empty and has the initial capacity.
        /// </summary>
        /// <param name="initialSize">Size of the initial array.</param>
        public PooledList(int initialSize)
        {
            if (initialSize < 0) ThrowHelper.ThrowArgumentOutOfRangeException_InitialSizeCannotBeNegative();
            // Rent may return an array longer than initialSize, so Capacity can start above the
            // requested value.
            items = ArrayPool<T>.Shared.Rent(initialSize);
        }

        /// <summary>
        /// Initialize a new instance of the <see cref="PooledList{T}"/> class with a initial array containing <paramref name="elements"/>.
        /// </summary>
        /// <param name="elements">Initial elements of the <see cref="PooledList{T}"/>.</param>
        public PooledList(ReadOnlySpan<T> elements)
        {
            // Rent may give more slots than elements.Length. size marks how many are real
            // elements.
            items = ArrayPool<T>.Shared.Rent(elements.Length);
            elements.CopyTo(items);
            size = elements.Length;
        }

        /// <summary>
        /// Initialize a new instance of the <see cref="PooledList{T}"/> class with a initial array containing <paramref name="elements"/>.
        /// </summary>
        /// <param name="elements">Initial elements of the <see cref="PooledList{T}"/>.</param>
        public PooledList(IEnumerable<T> elements)
        {
            if (elements == null) ThrowHelper.ThrowArgumentNullException_Elements();
            // The helper returns a pooled array that may be longer than the element count, so the
            // count comes back separately through size.
            items = EnumerableHelpers.ToArrayFromPool<IEnumerable<T>, T>(elements, out size);
        }

        /// <summary>
        /// Initialize a new instance of the <see cref="PooledList{T}"/> class with a initial array containing <paramref name="elements"/>.
        /// </summary>
        /// <param name="elements">Initial elements of the <see cref="PooledList{T}"/>.</param>
        /// <remarks>Dispose the <paramref name="elements"/> after finishing this method.</remarks>
        public PooledList(IEnumerator<T> elements)
        {
            if (elements == null) ThrowHelper.ThrowArgumentNullException_Elements();
            items = EnumerableHelpers.ToArrayFromPoolEnumerator<IEnumerator<T>, T>(elements, out size);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Add(T element)
        {
            version++;
            AddInner(element);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void AddInner(T element)
        {
            T[] array = items;
            int s = size;
            // The uint comparison also keeps a corrupted negative size out of the fast path. A
            // full array goes to AddWithResize.
            if ((uint)s < (uint)array.Length)
            {
                size = s + 1;
                array[s] = element;
            }
            else AddWithResize(element);
        }

        /// <summary>
        /// Kept out of line so the inlined Add path contains only the common case where there is
        /// room.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddWithResize(T element)
        {
            // size is read before Grow because Grow copies exactly size elements into the new
            // array.
            int s = size;
            Grow();
            size = s + 1;
            items[s] = element;
        }

        /// <summary>
        /// Add a range of <paramref name="elements"/> to the current <see cref="PooledList{T}"/>.
        /// </summary>
        /// <param name="elements">Elements to be added.</param>
        public void AddRange(params T[] elements)
        {
            if (elements == null) ThrowHelper.ThrowArgumentNullException_Elements();
            version++;
            // The capacity is reserved once for the whole array and filled with a single block
            // copy, instead of growing element by element.
            int requiredLength = size + elements.Length;
            EnsureCapacity(requiredLength);
            Array.Copy(elements, 0, items, size, elements.Length);
            size = requiredLength;
        }

        /// <summary>
        /// Add a collection of <paramref name="elements"/> to the current <see cref="PooledList{T}"/>.
        /// </summary>
        /// <param name="elements">Elements to be added.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddRange(IEnumerable<T> elements) => InsertRange(size, elements);

        /// <summary>
        /// Add a collection of <paramref name="elements"/> to the current <see cref="PooledList{T}"/>.
        /// </summary>
        /// <param name="elements">Elements to be added.</param>
        /// <remarks>Dispose the <paramref name="elements"/> after finishing this method.</remarks>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddRange<U>(U elements) where U : struct, IEnumerable<T> => InsertRange(size, elements);

        /// <summary>
        /// Add a collection of <paramref name="elements"/> to the current <see cref="PooledList{T}"/>.
        /// </summary>
        /// <param name="elements">Elements to be added.</param>
        /// <remarks>Dispose the <paramref name="elements"/> after finishing this method.</remarks>
        public void AddRangeEnumerator(IEnumerator<T> elements)
        {
            if (elements == null) ThrowHelper.ThrowArgumentNullException_Elements();
            // The enumerator is disposed here even if MoveNext or Current throws, so the caller
            // hands over ownership of it.
            using (IEnumerator<T> enumerator = elements)
                while (enumerator.MoveNext())
                    AddInner(enumerator.Current);
            // version changes only once, after all elements are added. Elements added before an
            // exception are kept.
            version++;
        }

        /// <summary>
        /// Add a collection of <paramref name="elements"/> to the current <see cref="PooledList{T}"/>.
        /// </summary>
        /// <param name="elements">Elements to be added.</param>
        /// <remarks>Dispose the <paramref name="elements"/> after finishing this method.</remarks>
        public void AddRangeEnumerator<U>(U elements) where U : IEnumerator<T>
        {
            using (U enumerator = elements)
                while (enumerator.MoveNext())
                    AddInner(enumerator.Current);
            version++;
        }

        /// <summary>
        /// Add a collection of <paramref name="elements"/> to the current <see cref="PooledList{T}"/>.
        /// </summary>
        /// <param name="elements">Elements to be added.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddRange(ReadOnlySpan<T> elements) => InsertRange(size, elements);

        /// <summary>
        /// Remove all elements of the <see cref="PooledList{T}"/>.
        /// </summary>
        public void Clear()
        {
            version++;
            // Only the used slots are cleared, so the pooled array drops its references. The
            // capacity is kept.
            Array.Clear(items, 0, size);
            size = 0;
        }

        /// <summary>
        /// Determines if <paramref name="item"/> is in the <see cref="PooledList{T}"/>.
        /// </summary>
        /// <param name="item">Element to check for.</param>
        /// <returns>Whenever if <paramref name="item"/> is in the <see cref="PooledList{T}"/>.</returns>
        public bool Contains(T item) => size != 0 && IndexOf(item) != -1;

        /// <summary>
        /// Copy the elements of the <see cref="PooledList{T}"/> to <paramref name="array"/>.
        /// </summary>
        /// <param name="array">The array where elements are copied.</param>
        public void CopyTo(T[] array) => CopyTo(array, 0);

        /// <summary>
        /// Copy the elements of the <see cref="PooledList{T}"/> to <paramref name="array"/>.
        /// </summary>
        /// <param name="array">The array where elements are copied.</param>
        /// <param name="startIndex">Writting start position in the <paramref name="array"/>.</param>
        public void CopyTo(T[] array, int startIndex) => Array.Copy(items, 0, array, startIndex, size);

        /// <summary>
        /// Copy the elements of the <see cref="PooledList{T}"/> to <paramref name="array"/>.
        /// </summary>
        /// <param name="index">Reading start index of the <see cref="PooledList{T}"/>.</param>
        /// <param name="array">The array where elements are copied.</param>
        /// <param name="startIndex">Writting start position in the <paramref name="array"/>.</param>
        /// <param name="count">How many elements has to be copied.</param>
        public void CopyTo(int index, T[] array, int startIndex, int count)
        {
            // Written as a subtraction so that index + count cannot overflow. For example, size 10
            // with index 7 allows count up to 3.
            if (size - index < count) ThrowHelper.ThrowArgumentOutOfRangeException_SumOfIndexAndCountMustBeLowerThanCount();
            Array.Copy(items, index, array, startIndex, count);
        }

        /// <summary>
        /// Copy the elements of the <see cref="PooledList{T}"/> to <paramref name="array"/>.
        /// </summary>
        /// <param name="array">The array where elements are copied.</param>
        /// <param name="arrayIndex">Writting start position in the <paramref name="array"/>.</param>
        public void CopyTo(Array array, int arrayIndex)
        {
            // A destination array of an incompatible element type is reported as ArgumentException
            // instead of ArrayTypeMismatchException, the exception ICollection callers expect.
            try { Array.Copy(items, 0, array, arrayIndex, size); }
            catch (ArrayTypeMismatchException) { ThrowHelper.ThrowArgumentException_ArrayTypeMismatch(); }
        }

        /// <summary>
        /// Searches a range of the elements for a particular element using a specified comparer.
        /// </summary>
        /// <param name="index">The range start.</param>
        /// <param name="count">Count of elements to check.</param>
        /// <param name="item">Element to look for.</param>
        /// <param name="comparer">The comparer used for comparation.</param>
        /// <returns>The index of <paramref name="item"/> if found or a negative value otherwise.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="index"/> / <paramref name="count"/> are negative or their sum are greater than the length of the currently <see cref="PooledList{T}"/>.</exception>
        /// <exception cref="ArgumentException">Thrown when <paramref name="comparer"/> is null, and default comparer mechanism for type <typeparamref name="T"/> can't work because it doesn't implement <see cref="IComparable{T}"/> interface.</exception>
        /// <exception cref="InvalidOperationException">Thrown when <paramref name="comparer"/> is null, and default comparer mechanism for type <typeparamref name="T"/> fails while comparing two elements using <see cref="IComparable{T}"/> interface.</exception>
        public int BinarySearch(int index, int count, T item, IComparer<T> comparer)
        {
            if (index < 0) ThrowHelper.ThrowArgumentOutOfRangeException_IndexCannotBeNegative();
            if (count < 0) ThrowHelper.ThrowArgumentOutOfRangeException_CountCannotBeNegative();
            // Written as a subtraction to avoid overflowing index + count.
            if (size - index < count) ThrowHelper.ThrowArgumentOutOfRangeException_SumOfIndexAndCountMustBeLowerThanCount();
            // The search is bounded to the range, so the unused pooled slots beyond size never
            // take part.
            return Array.BinarySearch(items, index, count, item, comparer);
        }

        /// <summary>
        /// Searches a range of the elements for a particular element using the default comparer.
        /// </summary>
        /// <param name="index">The range start.</param>
        /// <param name="count">Count of elements to check.</param>
        /// <param name="item">Element to look for.</param>
        /// <returns>The index of <paramref name="item"/> if found or a negative value otherwise.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="index"/> / <paramref name="count"/> are negative or their sum are greater than the length of the currently <see cref="PooledList{T}"/>.</exception>
        /// <exception cref="ArgumentException">Default comparer mechanism for type <typeparamref name="T"/> can't work because it doesn't implement <see cref="IComparable{T}"/> interface.</exception>
        /// <exception cref="InvalidOperationException">Default comparer mechanism for type <typeparamref name="T"/> fails while comparing two elements using <see cref="IComparable{T}"/> interface.</exception>
        public int BinarySearch(int index, int count, T item)
        {
            if (index < 0) ThrowHelper.ThrowArgumentOutOfRangeException_IndexCannotBeNegative();
            if (count < 0) ThrowHelper.ThrowArgumentOutOfRangeException_CountCannotBeNegative();
            if (size - index < count) ThrowHelper.ThrowArgumentOutOfRangeException_SumOfIndexAndCountMustBeLowerThanCount();
            return Array.BinarySearch(items, index, count, item);
        }

        /// <summary>
        /// Searches a the elements for a particular element using a specified comparer.
        /// </summary>
        /// <param name="item">Element to look for.</param>
        /// <param name="comparer">The comparer used for comparation.</param>
        /// <returns>The index of <paramref name="item"/> if found or a negative value otherwise.</returns>
        /// <exception cref="ArgumentException">Thrown when <paramref name="comparer"/> is null, and default comparer mechanism for type <typeparamref name="T"/> can't work because it doesn't implement <see cref="IComparable{T}"/> interface.</exception>
        /// <exception cref="InvalidOperationException">Thrown when <paramref name="comparer"/> is null, and default comparer mechanism for type <typeparamref name="T"/> fails while comparing two elements using <see cref="IComparable{T}"/> interface.</exception>
        public int BinarySearch(T item, IComparer<T> comparer) => Array.BinarySearch(items, 0, size, item, comparer);

        /// <summary>
        /// Searches a the elements for a particular element using the default comparer.
        /// </summary>
        /// <param name="item">Element to look for.</param>
        /// <returns>The index of <paramref name="item"/> if found or a negative value otherwise.</returns>
        /// <exception cref="ArgumentException">Default comparer mechanism for type <typeparamref name="T"/> can't work because it doesn't implement <see cref="IComparable{T}"/> interface.</exception>
        /// <exception cref="InvalidOperationException">Default comparer mechanism for type <typeparamref name="T"/> fails while comparing two elements using <see cref="IComparable{T}"/> interface.</exception>
        public int BinarySearch(T item) => Array.BinarySearch(items, 0, size, item);

        /// <summary>
        /// Searches for an element.
        /// </summary>
        /// <param name="item">Element to search.</param>
        /// <returns>Index of <paramref name="item"/> if found, -1 otherwise.</returns>
        public int IndexOf(T item) => Array.IndexOf(items, item, 0, size);

        /// <summary>
        /// Searches for an element in a range.
        /// </summary>
        /// <param name="item">Element to search.</param>
        /// <param name="index">Range start.</param>
        /// <returns>Index of <paramref name="item"/> if found, -1 otherwise.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="index"/> is greater than current length of <see cref="PooledList{T}"/>.</exception>
        public int IndexOf(T item, int index)
        {
            // index equal to size is allowed and searches zero elements, returning -1.
            if (index > size) ThrowHelper.ThrowArgumentOutOfRangeException_IndexMustBeLowerThanCount();
            return Array.IndexOf(items, item, index, size - index);
        }

        /// <summary>
        /// Searches for an element in a range.
        /// </summary>
        /// <param name="item">Element to search.</param>
        /// <param name="index">Range start.</param>
        /// <param name="count">Range length. Elements to check.</param>
        /// <returns>Index of <paramref name="item"/> if found, -1 otherwise.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="index"/> is greater than current length of <see cref="PooledList{T}"/>.</exception>
        public int IndexOf(T item, int index, int count)
        {
            if (index > size) ThrowHelper.ThrowArgumentOutOfRangeException_IndexMustBeLowerThanCount();
            if (count < 0) ThrowHelper.ThrowArgumentOutOfRangeException_CountCannotBeNegative();
            // Written as size - count to avoid overflowing index + count.
            if (index > size - count) ThrowHelper.ThrowArgumentOutOfRangeException_SumOfIndexAndCountMustBeLowerThanCount();
            return Array.IndexOf(items, item, index, count);
        }

        /// <summary>
        /// Index <paramref name="item"/> at <paramref name="index"/>.
        /// </summary>
        /// <param name="index">Index where <paramref name="item"/> should be indexed.</param>
        /// <param name="item">Element to index.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="index"/> is greater than currnet length of <see cref="PooledList{T}"/>.</exception>
        public void Insert(int index, T item)
        {
            if (index > size) ThrowHelper.ThrowArgumentOutOfRangeException_SumOfIndexAndCountMustBeLowerThanCount();
            // Growing must happen before the shift, because the shift writes one slot past the
            // current last element.
            if (size == items.Length) Grow();
            // Moves elements [index, size) one slot to the right to open a gap at index. When
            // appending at the end there is nothing to move.
            if (index < size) Array.Copy(items, index, items, index + 1, size - index);
            items[index] = item;
            size++;
            version++;
        }

        /// <summary>
        /// Inserts the <paramref name="elements"/>.
        /// </summary>
        /// <param name="index">Index where the <paramref name="elements"/> should be inserted.</param>
        /// <param name="elements">Elements to be inserted.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="index"/> is greater than currnet length of <see cref="PooledList{T}"/>.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="elements"/> is null.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void InsertRange(int index, params T[] elements)
        {
            if (elements == null) ThrowHelper.ThrowArgumentNullException_Elements();
            InsertRangeInner(index, elements);
        }

        /// <summary>
        /// Inserts the <paramref name="elements"/>.
        /// </summary>
        /// <param name="index">Index where the <paramref name="elements"/> should be inserted.</param>
        /// <param name="elements">Elements to be inserted.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="index"/> is greater than currnet length of <see cref="PooledList{T}"/>.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="elements"/> is null.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void InsertRange(int index, IEnumerable<T> elements)
        {
            if (elements == null) ThrowHelper.ThrowArgumentNullException_Elements();
            InsertRangeInner(index, elements);
        }

        /// <summary>
        /// Inserts the <paramref name="elements"/>.
        /// </summary>
        /// <param name="index">Index where the <paramref name="elements"/> should be inserted.</param>
        /// <param name="elements">Elements to be inserted.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="index"/> is greater than currnet length of <see cref="PooledList{T}"/>.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="elements"/> is null.</exception>
        /// <remarks>Dispose the <paramref name="elements"/> after finishing this method.</remarks>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void InsertRange<U>(int index, U elements) where U : struct, IEnumerable<T> => InsertRangeInner(index, elements);

        private void InsertRangeInner<U>(int index, U elements) where U : IEnumerable<T>
        {
            if (elements == null) ThrowHelper.ThrowArgumentNullException_Collection();
            if (index > size) ThrowHelper.ThrowArgumentOutOfRangeException_IndexMustBeLowerThanCount();

            // For a collection the count is known, so space is reserved once and the tail is
            // shifted once. Other sequences fall through to inserting one element at a time.
            if (elements is ICollection<T> collection)
            {
                int numberOfElementsInserting = collection.Count;
                if (numberOfElementsInserting > 0)
                {
                    EnsureCapacity(size + numberOfElementsInserting);
                    // Opens a gap of numberOfElementsInserting slots at index by moving the tail
                    // right.
                    if (index < size) Array.Copy(items, index, items, index + numberOfElementsInserting, size - index);
                    // The collection is this list's own backing array, which the shift above has
                    // already moved. The part before index is copied from where it still is, and
                    // the moved tail is copied from its new position at index +
                    // numberOfElementsInserting.
                    if (ReferenceEquals(items, collection))
                    {
                        Array.Copy(items, 0, items, index, index);
                        Array.Copy(items, index + numberOfElementsInserting, items, index * 2, size - index);
                    }
                    else collection.CopyTo(items, index);
                    size += numberOfElementsInserting;
                }
            }
            else using (IEnumerator<T> enumerator = elements.GetEnumerator())
                    while (enumerator.MoveNext())
                        Insert(index++, enumerator.Current);
            // Bumped even when nothing was inserted.
            version++;
        }

        /// <summary>
        /// Inserts the <paramref name="elements"/>.
        /// </summary>
        /// <param name="index">Index where the <paramref name="elements"/> should be inserted.</param>
        /// <param name="elements">Elements to be inserted.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="index"/> is greater than currnet length of <see cref="PooledList{T}"/>.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="elements"/> is null.</exception>
        public void InsertRange(int index, ReadOnlySpan<T> elements)
        {
            if (index > size) ThrowHelper.ThrowArgumentOutOfRangeException_IndexMustBeLowerThanCount();

            int numberOfElementsInserting = elements.Length;
            if (numberOfElementsInserting > 0)
            {
                EnsureCapacity(size + numberOfElementsInserting);
                if (index < size) Array.Copy(items, index, items, index + numberOfElementsInserting, size - index);

                // The gap opened above is exactly elements.Length long, so the copy fills it
                // without touching the shifted tail.
                elements.CopyTo(items.AsSpan(index));
                size += numberOfElementsInserting;
            }
            // Bumped even for an empty span.
            version++;
        }

        /// <summary>
        /// Remove an element from the <see cref="PooledList{T}"/>.
        /// </summary>
        /// <param name="element">Element to remove.</param>
        /// <returns>Wherever if <paramref name="element"/> is removed or not.</returns>
        public bool Remove(T element)
        {
            T[] array = items;
            int s = size;
            for (int i = 0; i < s; i++)
            {
                // Only the first match is removed. Equality uses EqualityComparer<T>.Default.
                if (EqualityComparer<T>.Default.Equals(element, array[i]))
                {
                    size = --s;
                    // Moves everything after i one slot left. When the last element is removed
                    // there is nothing to move.
                    if (i < s) Array.Copy(array, i + 1, array, i, s - i);
                    // The vacated last slot is reset so the pooled array keeps no reference to the
                    // removed value.
                    array[s] = default;
                    version++;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Remove the element at <paramref name="index"/> from the <see cref="PooledList{T}"/>.
        /// </summary>
        /// <param name="index">Index of the element to remove.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="index"/> is greater than currently <see cref="PooledList{T}"/>.</exception>
        public void RemoveAt(int index)
        {
            int s = size;
            // The element after index shifts into its slot, and the old last slot is reset to
            // default.
            if (index >= s) ThrowHelper.ThrowArgumentOutOfRangeException_IndexMustBeLowerThanCount();
            size = --s;
            if (index < s) Array.Copy(items, index + 1, items, index, s - index);
            items[s] = default;
            version++;
        }

        /// <summary>
        /// Remove an element from the <see cref="PooledList{T}"/>.
        /// </summary>
        /// <param name="index">Start index where the elements are removed.</param>
        /// <param name="count">Count of elements to remove.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="index"/> / <paramref name="count"/> are negative or the sum of both are greather than current length of <see cref="PooledList{T}"/>.</exception>
        public void RemoveRange(int index, int count)
        {
            if (index < 0) ThrowHelper.ThrowArgumentOutOfRangeException_IndexCannotBeNegative();
            if (count < 0) ThrowHelper.ThrowArgumentOutOfRangeException_CountCannotBeNegative();

            int s = size;
            // Example: size 10, index 2 and count 3 leave size 7. Elements 5..9 move to 2..6, and
            // slots 7..9 are cleared.
            if (s - index < count) ThrowHelper.ThrowArgumentOutOfRangeException_SumOfIndexAndCountMustBeLowerThanCount();
            if (count > 0)
            {
                s -= count;
                size = s;
                if (index < s) Array.Copy(items, index + count, items, index, s - index);
                Array.Clear(items, s, count);
            }
            // Bumped even when count is 0.
            version++;
        }

        /// <summary>
        /// Reverses the elements in the entire <see cref="PooledList{T}"/>.
        /// </summary>
        public void Reverse()
        {
            // Only the used part of the array is reversed, never the unused pooled slots.
            Array.Reverse(items, 0, size);
            version++;
        }

        /// <summary>
        /// Reverses the elements in a range of the <see cref="PooledList{T}"/>.
        /// </summary>
        /// <param name="index">A range start where elements are reversed.</param>
        /// <param name="count">Count of elements to reverse.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="index"/> / <paramref name="count"/> are negative or the sum of both are greather than current length of <see cref="PooledList{T}"/>.</exception>
        public void Reverse(int index, int count)
        {
            if (index < 0) ThrowHelper.ThrowArgumentOutOfRangeException_IndexCannotBeNegative();
            if (count < 0) ThrowHelper.ThrowArgumentOutOfRangeException_CountCannotBeNegative();
            if (size - index < count) ThrowHelper.ThrowArgumentOutOfRangeException_SumOfIndexAndCountMustBeLowerThanCount();
            // A range of 0 or 1 element is already in order, but version still changes.
            if (count > 1)
                Array.Reverse(items, index, count);
            version++;
        }

        /// <summary>
        /// Sorts the entire <see cref="PooledList{T}"/> using the default comparer.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">Default comparer mechanism for type <typeparamref name="T"/> can't work because it doesn't implement <see cref="IComparable{T}"/> interface.</exception>
        /// <exception cref="InvalidOperationException">Default comparer mechanism for type <typeparamref name="T"/> fails while comparing two elements using <see cref="IComparable{T}"/> interface.</exception>
        public void Sort() => Sort(0, Count, null);

        /// <summary>
        /// Sorts the entire <see cref="PooledList{T}"/> using a specific comparer.
        /// </summary>
        /// <param name="comparer">A comparer used for comparations.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="comparer"/> is null, and default comparer mechanism for type <typeparamref name="T"/> can't work because it doesn't implement <see cref="IComparable{T}"/> interface.</exception>
        /// <exception cref="InvalidOperationException">Thrown when <paramref name="comparer"/> is null, and default comparer mechanism for type <typeparamref name="T"/> fails while comparing two elements using <see cref="IComparable{T}"/> interface.</exception>
        public void Sort(IComparer<T> comparer) => Sort(0, Count, comparer);

        /// <summary>
        /// Sorts a range of elements in the <see cref="PooledList{T}"/> using a specific comparer.
        /// </summary>
        /// <param name="index">A range start where elements are sorted.</param>
        /// <param name="count">Count of elements to sort.</param>
        /// <param name="comparer">A comparer used for comparations.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="comparer"/> is null, and default comparer mechanism for type <typeparamref name="T"/> can't work because it doesn't implement <see cref="IComparable{T}"/> interface.</exception>
        /// <exception cref="InvalidOperationException">Thrown when <paramref name="comparer"/> is null, and default comparer mechanism for type <typeparamref name="T"/> fails while comparing two elements using <see cref="IComparable{T}"/> interface.</exception>
        public void Sort(int index, int count, IComparer<T> comparer)
        {
            if (index < 0) ThrowHelper.ThrowArgumentOutOfRangeException_IndexCannotBeNegative();
            if (count < 0) ThrowHelper.ThrowArgumentOutOfRangeException_CountCannotBeNegative();
            if (size - index < count) ThrowHelper.ThrowArgumentOutOfRangeException_SumOfIndexAndCountMustBeLowerThanCount();
            // A range of 0 or 1 element is already sorted, so Array.Sort is skipped, but version
            // still changes.
            if (count > 1)
                Array.Sort(items, index, count, comparer);
            version++;
        }

        /// <summary>
        /// Transform the <see cref="PooledList{T}"/> in an array.
        /// </summary>
        /// <returns>An array containing the elements of the  <see cref="PooledList{T}"/>.</returns>
        public T[] ToArray()
        {
            int s = size;
            // An empty list returns the shared empty array, so callers must not depend on getting
            // a distinct instance.
            if (s == 0) return emptyArray;
            // The result is a plain exact-size array, independent of the pooled storage, so it
            // stays valid after Dispose.
            T[] array = new T[s];
            Array.Copy(items, array, s);
            return array;
        }

        /// <summary>
        /// Remove the unecessary capacity from the internal array of the <see cref="PooledList{T}"/>.
        /// </summary>
        public void TrimExcess()
        {
            int s = size;
            T[] array = items;
            if (s != array.Length)
            {
                // With no elements the array goes back to the pool and the list switches to the
                // shared empty array.
                if (s == 0)
                {
                    ArrayPool<T>.Shared.Return(array);
                    items = emptyArray;
                }
                // Rented again from the pool, which may hand out a longer array, so Capacity can
                // stay above Count afterwards.
                else SetCapacity(s);
                version++;
            }
        }

        /// <summary>
        /// Gets a zero allocation enumerator for <see cref="PooledList{T}"/> for avoid many stuffs like aleatory indirects, prefeching and saves memory.
        /// </summary>
        /// <returns>A zero allocation <see cref="Enumerator"/> of <see cref="PooledList{T}"/>.</returns>
        public Enumerator GetEnumerator() => new Enumerator(this);

        /// <summary>
        /// The interface versions box the struct enumerator. Only the public GetEnumerator avoids
        /// that allocation.
        /// </summary>
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => new Enumerator(this);

        IEnumerator IEnumerable.GetEnumerator() => new Enumerator(this);

        /// <summary>
        /// Release the memory used for <see cref="PooledList{T}"/> and free memory for all its internal elements.
        /// <br/>
        /// Similar to <see cref="Clear"/>, but it also releases memory.
        /// </summary>
        public void Dispose()
        {
            // The fields are reset before the array is cleared and returned, so the list itself
            // never refers to an array it has handed back. Only the used slots need clearing,
            // because the removal paths keep the rest at default.
            T[] array = items;
            int s = size;
            size = 0;
            items = emptyArray;
            Array.Clear(array, 0, s);
            ArrayPool<T>.Shared.Return(array);
        }

        /// <summary>
        /// Struct enumerator that snapshots the list's version at creation. Any change bumping
        /// version makes the next MoveNext or Reset throw.
        /// </summary>
        public struct Enumerator : IEnumerator<T>
        {
            private readonly int version;

            private int index;

            private PooledList<T> list;

            private T current;

            /// <summary>
            /// True only for default(Enumerator), which was never bound to a list.
            /// </summary>
            public bool IsDefault => list == null;

            internal Enumerator(PooledList<T> list)
            {
                this.list = list;
                index = 0;
                version = list.version;
                current = default;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public bool MoveNext()
            {
                PooledList<T> localList = list;
                // The fast path needs an unchanged version and an index in range. The uint cast
                // folds the bounds check into one comparison. Anything else goes to MoveNextRare,
                // which tells a mutation apart from a normal end.
                if (version == localList.version && (uint)index < (uint)localList.size)
                {
                    current = localList.items[index++];
                    return true;
                }
                return MoveNextRare();
            }

            private bool MoveNextRare()
            {
                if (version != list.version) ThrowHelper.ThrowInvalidOperationException_EnumerationFailedVersion();
                // Parking index past size makes every later MoveNext fail the bounds check again,
                // and Current reads as default after the end.
                index = list.size + 1;
                current = default;
                return false;
            }

            public T Current => current;

            object IEnumerator.Current => Current;

            public void Reset()
            {
                // Reset also refuses to restart once the list has changed, since the snapshot
                // version would no longer match.
                if (version != list.version) ThrowHelper.ThrowInvalidOperationException_EnumerationFailedVersion();
                index = 0;
                current = default;
            }

            public void Dispose() { }
        }
    }
}
