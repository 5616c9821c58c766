/*
 * Static string extensions that treat the top of Python source as a header: optional blank lines,
 * one leading docstring opened with triple double or single quotes, then __author__ and
 * __version__ lines. Each method splits on \r\n or \n, scans forward until the first line that
 * fits none of these, and rejoins with Environment.NewLine, so output line endings follow the
 * platform. The writers use the same header rules as the readers, so a value set by
 * InsertConnectionString or InsertMarkdown is found again by ReadConnectionString or
 * ReadInitialMarkdown.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DefinitionLibrary.Hierarchy
{
    public static class PythonHeaderUtils
    {
        #region Functions for reading and writing headers in python code

        /// <summary>
        /// Returns the quoted value of the first __version__ = "..." line in the header, or null
        /// when code is null or empty or no such line comes before real code; for __version__ =
        /// "2.1" it returns 2.1. Only double-quoted values match the pattern.
        /// </summary>
        public static string ReadConnectionString(this string code) {
            if (string.IsNullOrEmpty(code)) { return null; }

            // Lines are trimmed up front so indentation doesn't affect the prefix and suffix
            // checks below.
            var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(s => s.Trim());
            bool parsingImportantComment = false;
            const string tripleDoubleQuote = "\"\"\"";

            foreach (var line in lines) {

                if (string.IsNullOrWhiteSpace(line)) { continue; }
                if (!parsingImportantComment && (line.StartsWith(tripleDoubleQuote) || line.StartsWith("'''"))) {
                    parsingImportantComment = true;
                    // An opening line shorter than six characters, such as a bare """, can't also
                    // close the docstring, so it is skipped; a longer one such as """Title"""
                    // falls through and is closed on the same line by the suffix check.
                    if (line.Length < 6) { continue; }
                }

                if (parsingImportantComment) {
                    // A __version__ line inside the docstring is still honoured, matching
                    // InsertConnectionString, which rewrites version lines anywhere in the header
                    // range.
                    var m = Regex.Match(line, "^__version__\\s*=\\s*\"(.*)\"$");
                    if (m.Success) { return m.Groups[1].Value; }
                    if (line.EndsWith("\"\"\"") || line.EndsWith("'''")) { parsingImportantComment = false; }
                } else {

                    if (line.StartsWith("__version__")) {
                        var m = Regex.Match(line, "^__version__\\s*=\\s*\"(.*)\"$");
                        if (m.Success) { return m.Groups[1].Value; }
                    }

                    // __author__ lines, and __version__ lines whose value fails the pattern, are
                    // passed over; the first other non-blank line ends the header and the search.
                    if (!line.StartsWith("__author__") && !line.StartsWith("__version__")) {
                        break;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the leading docstring after RemoveTripleQuotes, or an empty string when code is
        /// empty, when the first non-blank line doesn't open a docstring, or when the docstring is
        /// never closed.
        /// </summary>
        public static string ReadInitialMarkdown(this string code) {
            if (string.IsNullOrEmpty(code)) { return ""; }
            var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            int startIndex = -1;
            int endIndex = -1;
            const string tripleDoubleQuote = "\"\"\"";

            for (int i = 0; i < lines.Length; i++) {
                if (string.IsNullOrWhiteSpace(lines[i])) { continue; }
                var first = lines[i].Trim();
                if (!first.StartsWith(tripleDoubleQuote) && !first.StartsWith("'''")) { break; }

                startIndex = i;
                for (int j = i; j < lines.Length; j++) {
                    var candidate = lines[j].Trim();
                    // Same six-character rule as ReadConnectionString: only a short opening line
                    // is skipped when looking for the closing quotes.
                    if (j == i && candidate.Length < 6) { continue; }
                    if (candidate.EndsWith(tripleDoubleQuote) || candidate.EndsWith("'''")) {
                        endIndex = j;
                        break;
                    }
                }
                break;
            }

            if (startIndex >= 0 && endIndex >= startIndex) {
                // The untrimmed lines are joined, so indentation inside the docstring is kept.
                var mdText = string.Join(Environment.NewLine, lines, startIndex, endIndex - startIndex + 1);
                return mdText?.RemoveTripleQuotes();
            }

            return "";
        }

        /// <summary>
        /// Sets, replaces or removes the __version__ line in three passes: find the end of the
        /// header, rewrite existing version lines within it, then insert a new line if none
        /// existed.
        /// </summary>
        public static string InsertConnectionString(this string code, string connectionString) {
            var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
            // Index just past the last header line; blank lines count, so blank lines after the
            // header fall inside the range.
            int veryLastGood = 0;
            bool parsingImportantComment = false;
            const string tripleDoubleQuote = "\"\"\"";
            const string tripleSingleQuote = "'''";
            bool headerLinesFound = false;
            for (int i = 0; i < lines.Count; i++) {
                var line = lines[i].Trim();
                if (string.IsNullOrEmpty(line)) { veryLastGood = i + 1; continue; }

                if (!parsingImportantComment) {
                    if (line.StartsWith(tripleDoubleQuote) || line.StartsWith(tripleSingleQuote)) {
                        parsingImportantComment = true;
                        // A docstring that opens and closes on one line falls through, so the
                        // block below records it and leaves docstring mode at once.
                        if (line.Length >= 6 && (line.EndsWith(tripleDoubleQuote) || line.EndsWith(tripleSingleQuote))) {
                            // finish comment
                        } else {
                            // The opening line of a multi-line docstring doesn't advance
                            // veryLastGood; the docstring lines after it do.
                            continue;
                        }
                    }
                }

                if (parsingImportantComment) {
                    veryLastGood = i + 1;
                    if (line.EndsWith(tripleDoubleQuote) || line.EndsWith(tripleSingleQuote)) {
                        parsingImportantComment = false;
                    }
                } else if (line.StartsWith("__author__") || line.StartsWith("__version__")) {
                    veryLastGood = i + 1;
                    headerLinesFound = true;
                } else {
                    break;
                }
            }

            bool versionLinePresent = false;
            for (int i = 0; i < veryLastGood; i++) {
                if (lines[i].Trim().StartsWith("__version__")) {
                    versionLinePresent = true;
                    // A null or empty value removes every version line in the header; stepping i
                    // and veryLastGood back keeps the scan on the line that moved into this slot.
                    if (string.IsNullOrEmpty(connectionString)) {
                        lines.RemoveAt(i);
                        veryLastGood--;
                        i--;
                    } else {
                        lines[i] = $"__version__ = \"{connectionString}\"";
                    }
                }
            }

            if (!versionLinePresent && !string.IsNullOrEmpty(connectionString)) {
                var newVersionLine = $"__version__ = \"{connectionString}\"";
                int insertionIndex = 0;

                // The new line goes first in the file unless the first non-blank line opens a docstring, in which
                // case it goes after the whole header range, trailing blank lines included. For
                // """Doc""", a blank line and import x, veryLastGood is 2, so the version line
                // lands at index 2, just before import x.
                if (veryLastGood > 0) {
                    var firstLine = lines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim() ?? "";
                    if (firstLine.StartsWith(tripleDoubleQuote) || firstLine.StartsWith(tripleSingleQuote)) {
                        insertionIndex = veryLastGood; // behind the initial docstring
                    }
                }

                // When there were no author or version lines, a blank line is added between the
                // docstring and the version line if one isn't already there.
                if (!headerLinesFound && insertionIndex > 0 && !string.IsNullOrWhiteSpace(lines[insertionIndex - 1])) {
                    lines.Insert(insertionIndex++, "");
                }

                lines.Insert(insertionIndex, newVersionLine);
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Replaces the leading docstring with a single """markdown""" line, or prepends one
        /// followed by a blank line; an empty markdown returns code unchanged.
        /// </summary>
        public static string InsertMarkdown(this string code, string markdown) {
            if (string.IsNullOrEmpty(markdown)) { return code; }

            List<string> lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
            var startInQuotes = lines.FindIndex(l => !string.IsNullOrWhiteSpace(l));

            const string tripleDoubleQuote = "\"\"\"";

            if (startInQuotes >= 0 && (lines[startInQuotes].Trim().StartsWith(tripleDoubleQuote) || lines[startInQuotes].Trim().StartsWith("'''"))) {
                // starts inside a doc string already... replace the old value
                int endInValue = -1;
                for (int i = startInQuotes; i < lines.Count; i++) {
                    var line = lines[i].Trim();
                    if (i == startInQuotes && line.Length < 6) { continue; }
                    if (line.EndsWith(tripleDoubleQuote) || line.EndsWith("'''")) {
                        endInValue = i;
                        break;
                    }
                }

                // When the opening docstring is never closed, nothing is replaced, though the code
                // is still rejoined with Environment.NewLine.
                if (endInValue >= startInQuotes) {
                    // remove original docstring
                    lines.RemoveRange(startInQuotes, endInValue - startInQuotes + 1);
                    // The new docstring always uses double quotes, whatever the old one used;
                    // multi-line markdown stays in one list element and keeps its own line breaks.
                    lines.Insert(startInQuotes, tripleDoubleQuote + markdown + tripleDoubleQuote);
                }

                return string.Join(Environment.NewLine, lines);

            } else {
                const string stylisticNewline = "";

                lines.InsertRange(0, new List<string> { tripleDoubleQuote + markdown + tripleDoubleQuote, stylisticNewline /* empty line for style */ });

                return string.Join(Environment.NewLine, lines);
            }
        }

        /// <summary>
        /// Strips the leading docstring, __version__ lines and blank lines from the header, keeps
        /// __author__ lines as written, and stops at the first other line, copying everything from
        /// there on unchanged.
        /// </summary>
        public static string RemoveHeader(this string code) {
            List<string> lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();

            List<string> headerLines = new List<string>();
            bool insideDocstring = false;
            const string tripleDoubleQuote = "\"\"\"";
            const string tripleSingleQuote = "'''";

            int line = 0;
            for (; line < lines.Count; line++) {
                string rawLine = lines[line];
                string trimmed = rawLine.Trim();

                // Blank header lines are dropped: """Doc""", __author__ = "a", __version__ = "1",
                // a blank line and import x become just the author line followed by import x.
                if (string.IsNullOrEmpty(trimmed)) continue;

                // Check for start of docstring
                if (!insideDocstring && (trimmed.StartsWith(tripleDoubleQuote) || trimmed.StartsWith(tripleSingleQuote))) {
                    // Single-line docstring
                    if (trimmed.Length >= 6 && (trimmed.EndsWith(tripleDoubleQuote) || trimmed.EndsWith(tripleSingleQuote))) {
                        continue; // skip docstring only
                    } else {
                        insideDocstring = true;
                        continue; // start multi-line docstring (skip)
                    }
                }

                if (insideDocstring) {
                    // Check for end of multi-line docstring
                    if (trimmed.EndsWith(tripleDoubleQuote) || trimmed.EndsWith(tripleSingleQuote)) {
                        insideDocstring = false;
                    }
                    continue; // skip docstring lines
                }

                // Check for version and author lines
                if (trimmed.StartsWith("__version__")) continue;
                if (trimmed.StartsWith("__author__")) {
                    headerLines.Add(rawLine);
                    continue;
                }

                // Once actual code begins, stop scanning
                break;
            }

            // Append rest of content unchanged
            while (line < lines.Count) {
                headerLines.Add(lines[line]);
                line++;
            }

            return string.Join(Environment.NewLine, headerLines);
        }

        #endregion
    }
}
