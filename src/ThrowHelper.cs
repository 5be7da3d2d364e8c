using System;

namespace Pribelio.Collections
{
    /// <summary>
    /// Throw helpers for the range checks that reject a negative index or count, kept out of the
    /// calling methods in the same way as <see cref="ThrowHelper2"/>.
    /// </summary>
    internal static class ThrowHelper
    {
        public static void ThrowArgumentOutOfRangeException_IndexCannotBeNegative() => throw new ArgumentOutOfRangeException("index", "Can't be negative.");

        public static void ThrowArgumentOutOfRangeException_CountCannotBeNegative() => throw new ArgumentOutOfRangeException("count", "Can't be negative.");
    }
}
