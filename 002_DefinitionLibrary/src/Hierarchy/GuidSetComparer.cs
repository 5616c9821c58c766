/*
 * Compares Guid sets by their contents, so two sets holding the same Guids count as equal keys
 * whatever the instance or insertion order.
 */
using System.Collections.Generic;
using System.Linq;

namespace DefinitionLibrary.Hierarchy
{
    public class GuidSetComparer : IEqualityComparer<HashSet<System.Guid>>
    {
        public bool Equals(HashSet<System.Guid> x, HashSet<System.Guid> y)
        {
            return x.SetEquals(y);
        }

        public int GetHashCode(HashSet<System.Guid> obj)
        {
            unchecked
            {
                int hash = 17;
                // Sorting first makes the hash independent of the set's enumeration order, which
                // keeps it consistent with SetEquals.
                foreach (var item in obj.OrderBy(g => g))
                {
                    hash = hash * 23 + item.GetHashCode();
                }
                return hash;
            }
        }
    }
}
