/*
 * Compares lists by content and order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DefinitionLibrary.Shared
{
    public class ListEqualityComparer<U> : IEqualityComparer<List<U>>
    {
        public bool Equals(List<U> x, List<U> y)
        {
            return x.SequenceEqual(y);
        }

        public int GetHashCode(List<U> obj)
        {
            // XOR ignores order and null items add 0; equal sequences always hash equal.
            return obj.Aggregate(0, (hash, item) => hash ^ (item?.GetHashCode() ?? 0));
        }
    }
}
