/*
 * Provides string helpers that trim blank edge lines and strip triple-quote wrappers, an
 * order-sensitive comparer for lists, and shared constants and a lock object for the partial
 * Extensions class. The two string methods are independent, and each returns its input unchanged
 * when there is nothing to strip.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using GH_IO.Serialization;

using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Undo.Actions;
using Grasshopper.Kernel.Undo;

using DefinitionLibrary.Shared;
using DefinitionLibrary.Hierarchy;

using Rhino.Geometry;

namespace DefinitionLibrary
{
    public static partial class Extensions
    {
        #region Data

        #region Constants

        public static float PlacementOffset = 20;

        /// <summary>
        /// Unchanged takes the value 0 and UseOriginal takes 2, so no member has the value 1.
        /// </summary>
        public enum DocumentIdsAction { Unchanged, UseOriginal = 2 }

        private static readonly string HopsLibId = "82cb7266-a8bc-4d3e-99f6-b91504c7117f"; // constant guid from Hops assembly
        private static readonly string HopsComponentId = "c69bb52c-88ba-4640-b69f-188d111029e8"; // constant guid from Hops component

        #region Naming

        private static string DefinitionChunkName = "Definition";
        private static string DefinitionObjectsChunkName = "DefinitionObjects";
        private static string RemoteDefinitionLocationItemName = "RemoteDefinitionLocation";
        private static string ObjectCountItemName = "ObjectCount";
        private static string ObjectChunkName = "Object";
        private static string ContainerChunkName = "Container";
        private static string InstanceGuidItemName = "InstanceGuid";

        #endregion

        #endregion

        #region State

        private static object DocIdAssignLock = new object();

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Drops leading and trailing lines that are empty or whitespace only in one scan, keeping
        /// inner blank lines and inner line breaks. For example, "\n  \nab\n\ncd\n \n" has its
        /// first kept line start at index 4 and its last kept line end at 10, giving Substring(4,
        /// 6) = "ab\n\ncd".
        /// </summary>
        public static string TrimBlankLinesOnePass(this string input)
        {
            if (string.IsNullOrEmpty(input)) 
                return input;

            int n = input.Length;
            int firstKeeperStart = -1;
            int lastKeeperEnd = -1;
            int lineStart = 0;

            for (int i = 0; i < n; i++)
            {
                char c = input[i];
                // A line is judged only when its terminator is reached, by rescanning it from
                // lineStart.
                if (c == '\n' || c == '\r')
                {
                    bool hasNonWs = false;
                    for (int k = lineStart; k < i; k++)
                        if (!char.IsWhiteSpace(input[k])) { hasNonWs = true; break; }

                    if (hasNonWs)
                    {
                        if (firstKeeperStart == -1) firstKeeperStart = lineStart;
                        lastKeeperEnd = i; // end of this kept line
                    }

                    // "\r\n" counts as a single break, so no empty line is seen between the two
                    // characters.
                    if (c == '\r' && i + 1 < n && input[i + 1] == '\n') i++;
                    lineStart = i + 1; // start of next line
                }
            }

            // Final line (no trailing newline)
            if (lineStart < n)
            {
                bool hasNonWs = false;
                for (int k = lineStart; k < n; k++)
                    if (!char.IsWhiteSpace(input[k])) { hasNonWs = true; break; }

                if (hasNonWs)
                {
                    if (firstKeeperStart == -1) firstKeeperStart = lineStart;
                    lastKeeperEnd = n;
                }
            }

            // Input made only of blank lines yields an empty string, not the original input.
            if (firstKeeperStart == -1) return ""; // all lines were blank

            return input.Substring(firstKeeperStart, lastKeeperEnd - firstKeeperStart);
        }

        /// <summary>
        /// Strips one pair of """ or ''' from the trimmed text and trims what remains. The length
        /// check needs at least six characters, so a bare """ does not count as both opener and
        /// closer, while """""" becomes "".
        /// </summary>
        public static string RemoveTripleQuotes(this string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return input;

            // Remove any leading/trailing whitespace first
            string trimmed = input.Trim();

            // Define our quote markers
            string doubleQuotes = "\"\"\"";
            string singleQuotes = "'''";

            // Check if string is wrapped by either quote type
            if (trimmed.Length >= doubleQuotes.Length * 2 && trimmed.StartsWith(doubleQuotes) && trimmed.EndsWith(doubleQuotes))
            {
                // Remove the first and last 3 characters
                return trimmed.Substring(
                    doubleQuotes.Length,
                    trimmed.Length - (doubleQuotes.Length * 2)
                ).Trim();
            }

            if (trimmed.Length >= singleQuotes.Length * 2 && trimmed.StartsWith(singleQuotes) && trimmed.EndsWith(singleQuotes))
            {
                // Remove the first and last 3 characters
                return trimmed.Substring(
                    singleQuotes.Length,
                    trimmed.Length - (singleQuotes.Length * 2)
                ).Trim();
            }

            // When no wrapper matches, the original text is returned with its outer whitespace
            // intact.
            return input;
        }

        #endregion
    }

    /// <summary>
    /// Equality depends on order, but the XOR hash does not, so [a,b] and [b,a] hash alike; equal
    /// items cancel, so [a,a] hashes to 0.
    /// </summary>
    public class ListEqualityComparer<U> : IEqualityComparer<List<U>>
    {
        public bool Equals(List<U> x, List<U> y)
        {
            return x.SequenceEqual(y); // Elements must be in the same order
        }

        public int GetHashCode(List<U> obj)
        {
            return obj.Aggregate(0, (hash, item) => hash ^ (item != null ? item.GetHashCode() : 0));
        }
    }
}
