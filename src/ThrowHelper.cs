/*
 * Raises each argument, range and state error that the collections report through one small method
 * per error, each with a fixed parameter name and message. Every method throws and none returns,
 * so a call can stand in the branch where a check fails and keep that branch short. Tests match on
 * the exception type and, for index, count and array, on the parameter name given here.
 */
using System;
using System.Buffers;
using System.Collections.Generic;

namespace Pribelio.Collections
{
    internal static class ThrowHelper
    {
        public static void ThrowArgumentNullException_Collection() => throw new ArgumentNullException("collection");

        public static void ThrowArgumentNullException_Elements() => throw new ArgumentNullException("elements");

        /// <summary>
        /// The names index and count used here are the ones tests read back from ParamName for a
        /// negative index or count.
        /// </summary>
        public static void ThrowArgumentOutOfRangeException_IndexCannotBeNegative() => throw new ArgumentOutOfRangeException("index", "Can't be negative.");

        public static void ThrowArgumentOutOfRangeException_CountCannotBeNegative() => throw new ArgumentOutOfRangeException("count", "Can't be negative.");

        public static void ThrowArgumentOutOfRangeException_InitialSizeCannotBeNegative() => throw new ArgumentOutOfRangeException("initialSize", "Can't be negative.");

        public static void ThrowArgumentOutOfRangeException_CountMustBeLowerThanArrayLength() => throw new ArgumentOutOfRangeException("count", "Must be lower than array.Length.");

        public static void ThrowArgumentOutOfRangeException_IndexMustBeLowerThanCount() => throw new ArgumentOutOfRangeException("index", "Must be lower than Count.");

        public static void ThrowArgumentOutOfRangeException_IndexMustBeLowerThanCountAndPositive() => throw new ArgumentOutOfRangeException("index", "Must be lower than Count and positive.");

        public static void ThrowArgumentOutOfRangeException_InsufficientArraySpace() => throw new ArgumentOutOfRangeException("array", "The specified space of the array is not large enough to contain the elements.");

        /// <summary>
        /// Uses value, the name C# gives the implicit parameter of a property setter.
        /// </summary>
        public static void ThrowArgumentOutOfRangeException_NewCapacityIsLowerThanCount() => throw new ArgumentOutOfRangeException("value", "New capacity can't be smaller than Count.");

        /// <summary>
        /// Passes an empty parameter name, so ParamName does not tell index from count for this
        /// error.
        /// </summary>
        public static void ThrowArgumentOutOfRangeException_SumOfIndexAndCountMustBeLowerThanCount() => throw new ArgumentOutOfRangeException("", "The sum of index and count must be lower than Count.");

        public static void ThrowArgumentOutOfRangeException_StartIndexMustBeFrom0ToArrayLength() => throw new ArgumentOutOfRangeException("startIndex", "Must be between 0 and array length.");

        /// <summary>
        /// An ArgumentException rather than the range type, named array, which tests check for a
        /// mismatched untyped CopyTo target.
        /// </summary>
        public static void ThrowArgumentException_ArrayTypeMismatch() => throw new ArgumentException("The type of the array mistmaches.", "array");

        public static void ThrowInvalidOperationException_EnumerationFailedVersion() => throw new InvalidOperationException("Collection was mutated during enumeration.");

        public static void ThrowInvalidOperationException_QueueIsEmpty() => throw new InvalidOperationException("Queue is empty.");

        public static void ThrowInvalidOperationException_StackIsEmpty() => throw new InvalidOperationException("Stack is empty.");
    }
}
