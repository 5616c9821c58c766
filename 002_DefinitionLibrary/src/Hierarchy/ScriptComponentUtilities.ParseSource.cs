/*
 * Turns the source text of a user's C# or Python script into the pieces a script component needs,
 * and turns annotated comments into component parameters. For C#, the r7 path cuts the text at the
 * Script_Instance class line and hands the rest to SplitScriptCode_r7. That method uses
 * FindMatchingBrace to carve out the RunScript body, extra class code and a header of comments and
 * usings, all returned through out parameters. The r8 path instead rebuilds one whole source text.
 * Parameter parsing reads signature specs and @GHInput/@GHOutput comments through
 * ExtractParamSpecs and merges them, then either builds Param_ScriptVariable objects directly (r7)
 * or configures copies of template parameters looked up by component type (r8).
 */
using DefinitionLibrary.Shared;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.FileIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Extensions = DefinitionLibrary.Shared.Extensions;

namespace DefinitionLibrary.Hierarchy
{
	public static partial class ScriptComponentUtilities
	{
		/// <summary>
		/// All three outputs start null and stay null on failure; the tuple's bool reports success
		/// and its string holds the error message, or null on success. Any exception, such as one
		/// from a null csCode, is caught and returned as the message. When the header holds neither
		/// comments nor extra usings, usingsCode stays null even on success.
		/// </summary>
		public static Tuple<bool, string> PrepareCSharpSourceCodeForScriptComponent_r7(this string csCode, out string scriptCode, out string additionalCode, out string usingsCode)
		{
			scriptCode = null;
			additionalCode = null;
			usingsCode = null;

			try
			{
				// Remove leading empty lines from the source code
				string[] lines = csCode.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).SkipWhile(line => string.IsNullOrWhiteSpace(line)).ToArray();

				// Remove component input/output lines
				lines = lines.Where(
					line => !line.TrimStart().StartsWith("// @GHInput:")
						 && !line.TrimStart().StartsWith("//@GHInput:")
						 && !line.TrimStart().StartsWith("// @GHOutput:")
						 && !line.TrimStart().StartsWith("//@GHOutput:"))
						 .ToArray();

				// Only lines before the class declaration are scanned, and the comments, package
				// lines and extra usings found there form the header returned in usingsCode.
				var comments = new List<string>();
				// Using lines that equal an entry of standardUsings under Extensions.Eq are
				// dropped, so only extra imports are kept.
				var startingUsingStatements = new List<string>();
				int classDeclarationLineIndex = -1;

				for (int i = 0; i < lines.Length; i++)
				{
					string trimmed = lines[i].Trim();

					// A line starting with // always counts as a comment first. Lines starting
					// with #r, #wheel or #requirements are kept by prefixing // so they stay valid
					// C#. Lines that match no branch, such as namespace or blank lines, are
					// discarded.
					if (trimmed.StartsWith("//"))
					{
						// Preserve comment lines
						comments.Add(trimmed);
					}
					else if (trimmed.StartsWith("# r ") || trimmed.StartsWith("#r ")
						                             || trimmed.StartsWith("# wheel") || trimmed.StartsWith("#wheel")
						                             || trimmed.StartsWith("# requirements") || trimmed.StartsWith("#requirements"))
					{
						// Include package and dependency lines as comments
						// as well
						comments.Add("// " + trimmed);
					}
					else if (trimmed.StartsWith("using ") && !standardUsings.Any(su => Shared.Extensions.Eq(su, trimmed)))
					{
						// Collect using statements that aren't already in the standard using statements
						startingUsingStatements.Add(trimmed);
					}
					else if (trimmed.StartsWith("public class Script_Instance"))
					{
						// Found the class declaration line
						classDeclarationLineIndex = i;
						// Breaking here leaves every later line, including later usings or
						// comments, to the class split below.
						break;
					}
				}

				if (classDeclarationLineIndex == -1)
				{
					// If we didn't find 'public class Script_Instance', it might be the user removed it or it's unconventional
					// In that scenario, we can't cleanly split the code
					return Tuple.Create(false, "Could not find Script_Instance class declaration");
				}

				// Construct code from the class declaration onwards
				string remainingCode = string.Join(Environment.NewLine, lines.Skip(classDeclarationLineIndex));

				// Parse the remaining code into the script, additional body, and usings sections
				var splitResult = SplitScriptCode_r7(remainingCode, out scriptCode, out string classOtherContent, out string outsideClassContent);
				if (!splitResult.Item1)
				{
					scriptCode = null;
					return Tuple.Create(false, splitResult.Item2);
				}

				// Combine the additional code sections. Keep them separate in case we need them
				// as distinct pieces to jam into the standard template later.
				if (string.IsNullOrEmpty(classOtherContent) && !string.IsNullOrEmpty(outsideClassContent))
				{
					// Because remainingCode starts at the class line, the before-class part of the
					// split is empty, so outsideClassContent carries only code after the class's
					// closing brace.
					additionalCode = outsideClassContent;
				}
				else if (!string.IsNullOrEmpty(classOtherContent) && string.IsNullOrEmpty(outsideClassContent))
				{
					additionalCode = classOtherContent;
				}
				else if (!string.IsNullOrEmpty(classOtherContent) && !string.IsNullOrEmpty(outsideClassContent))
				{
					// With both parts present, class members come first and one blank line
					// separates them; with neither, additionalCode stays null.
					additionalCode = string.Join(Environment.NewLine + Environment.NewLine, classOtherContent, outsideClassContent);
				}

				// Process the using code.
				if ((comments == null || !comments.Any()) && (startingUsingStatements != null && startingUsingStatements.Any()))
				{
					// If there are no comments, but there are using statements, the usings code is just the using statements
					usingsCode = string.Join(Environment.NewLine, startingUsingStatements);
				}
				else if ((comments != null && comments.Any()) && (startingUsingStatements == null || !startingUsingStatements.Any()))
				{
					// If there are comments, but no using statements, the usings code is just the comments
					usingsCode = string.Join(Environment.NewLine, comments);
				}
				else if ((comments != null && comments.Any()) && (startingUsingStatements != null && startingUsingStatements.Any()))
				{
					// In this scenario, the comments are followed by the using statements
					usingsCode = string.Join(Environment.NewLine, comments.Concat(startingUsingStatements));
				}


				// Return code sections successfully parsed
				return Tuple.Create(true, (string)null);
			}
			catch (Exception ex)
			{
				// In case an exception occurs, return the error message
				return Tuple.Create(false, ex.Message);
			}
		}

		/// <summary>
		/// Outputs start as empty strings, not null, and any output not yet filled stays empty when
		/// a later step fails; the tuple reports success and a message. Example: for "public class
		/// Script_Instance { int a; public void RunScript(int x) { Print(x); } }", runScriptCode is
		/// "Print(x);", classOtherContent is "int a;" and outsideClassContent is empty.
		/// </summary>
		public static Tuple<bool, string> SplitScriptCode_r7(
			string source,
			out string runScriptCode,
			out string classOtherContent,
			out string outsideClassContent)
		{
			// Initialize outputs
			runScriptCode = "";
			classOtherContent = "";
			outsideClassContent = "";

			// The entire code sections we will eventually extract
			string classBlock;
			string classHeader = "public class Script_Instance";

			// Find the Script_Instance class
			int classStart = source.IndexOf(classHeader);
			if (classStart < 0)
			{
				return new Tuple<bool, string>(false, "Script_Instance class not found.");
			}

			// Find the class's opening brace
			int classBodyStart = source.IndexOf('{', classStart);
			if (classBodyStart < 0)
			{
				return new Tuple<bool, string>(false, "Opening brace for Script_Instance class not found.");
			}

			// Find the class's closing brace
			int classBodyEnd = FindMatchingBrace(source, classBodyStart);
			// FindMatchingBrace returns -1 when the braces never balance, for example when the
			// final class brace is absent.
			if (classBodyEnd < 0)
			{
				return new Tuple<bool, string>(false, "Matching closing brace for Script_Instance class not found.");
			}

			// Extract the Script_Instance class body
			classBlock = source.Substring(classBodyStart + 1, classBodyEnd - classBodyStart - 1);

			// Capture code before the class (usings, namespace, etc.)
			string codeBeforeClass = source.Substring(0, classStart).Trim();

			// Capture code after the class
			string codeAfterClass = source.Substring(classBodyEnd + 1).Trim();

			// outsideClassContent gets before+after class
			outsideClassContent = (codeBeforeClass + Environment.NewLine + codeAfterClass).Trim();

			// Now find an RunScript definitifon in the class body.
			// We'll find the RunScript method:
			//   public void RunScript(...)
			string methodHeader = "public void RunScript(";
			// The search runs inside classBlock, so a RunScript outside the class is ignored. The
			// indices below are relative to classBlock, not to source.
			int methodNameStart = classBlock.IndexOf(methodHeader);
			if (methodNameStart < 0)
			{
				return new Tuple<bool, string>(false, "RunScript method not found in Script_Instance class.");
			}

			// The first '{' after the method header is taken as the start of the body.
			int methodBodyStart = classBlock.IndexOf('{', methodNameStart);
			if (methodBodyStart < 0)
			{
				return new Tuple<bool, string>(false, "Opening brace for RunScript not found.");
			}
			int methodBodyEnd = FindMatchingBrace(classBlock, methodBodyStart);
			if (methodBodyEnd < 0)
			{
				return new Tuple<bool, string>(false, "Matching closing brace for RunScript not found.");
			}

			// Extract RunScript code
			runScriptCode = classBlock.Substring(methodBodyStart + 1, methodBodyEnd - methodBodyStart - 1).Trim();

			// classOtherContent = content inside the class that isn't RunScript
			// This includes:
			//   - Everything before the RunScript method
			//   - Everything after the RunScript method
			string beforeRunScript = classBlock.Substring(0, methodNameStart).Trim();
			// This is the text after the method's closing brace up to the class's closing brace;
			// together with the text before the header it forms classOtherContent.
			string afterRunScript = classBlock.Substring(methodBodyEnd + 1).Trim();

			classOtherContent = beforeRunScript;

			// The blank-line separator is added only when both parts have text, so a lone part
			// carries no extra newlines.
			if (!string.IsNullOrEmpty(classOtherContent) && !string.IsNullOrEmpty(afterRunScript))
			{
				classOtherContent += Environment.NewLine + Environment.NewLine;
			}

			classOtherContent += afterRunScript;

			// Successfully split
			return new Tuple<bool, string>(true, null);
		}

		/// <summary>
		/// Scans forward from an opening brace, raising the level on every '{' and lowering it on
		/// every '}', and returns the index where the level drops back to zero. Example: in
		/// "{a{b}c}" from index 0 the levels go 1, 2, 1, 0, so it returns 6. It throws
		/// ArgumentException when startIndex is out of range or not on '{', and returns -1 if the
		/// text ends first. Braces count wherever they appear.
		/// </summary>
		private static int FindMatchingBrace(string s, int startIndex)
		{
			if (startIndex < 0 || startIndex >= s.Length || s[startIndex] != '{')
				throw new ArgumentException("startIndex must point to an opening brace '{'.");

			int level = 0;
			for (int i = startIndex; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '{') level++;
				else if (c == '}')
				{
					level--;
					if (level == 0)
					{
						return i; // i is the index of the matched closing brace
					}
				}
			}

			return -1; // no match found
		}

		public static Tuple<bool, string> PreparePythonSourceCodeForScriptComponent(this string pyCode, out string scriptCode)
		{
			scriptCode = string.Empty;

			string[] pyCodeLines = pyCode.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None).Where(line => !line.TrimStart().StartsWith("# @GHInput:") && !line.TrimStart().StartsWith("# @GHOutput:")).ToArray();

			pyCodeLines = pyCodeLines.SkipWhile(l => string.IsNullOrEmpty(l)).ToArray();
			string remainingCode = String.Join(Environment.NewLine, pyCodeLines);
			scriptCode = remainingCode;

			return Tuple.Create(true, (string)null);
		}

		// An r8 method fails if there is no GHInput or GHOutput input comments. This method
		// converts to a Script_Instance : GH_ScriptInstance type of class, after discarding
		// all code bfefore the Script_Instance declaration except commented lines starting
		// with the @GH input or output.
		public static Tuple<bool, string, string> PrepareCSharpSourceCodeForScriptComponent_r8(this string csCode)
		{
			// The third tuple item holds the rebuilt source; it is null on failure, with the
			// second item carrying the message.
			try
			{
				// Remove leading empty lines from the source code
				string[] lines = csCode.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).SkipWhile(line => string.IsNullOrWhiteSpace(line)).ToArray();

				// Remove ghinput and output comments noting they will be commented out in the UI:
				lines = lines.Where(line => !line.TrimStart().StartsWith("// @GHInput:") && !line.TrimStart().StartsWith("//@GHInput:") && !line.TrimStart().StartsWith("// @GHOutput:") && !line.TrimStart().StartsWith("//@GHOutput:")).ToArray();

				var comments = new List<string>();
				var packagingLines = new List<string>();
				// The header starts from every standardUsings entry. An extra using line is
				// appended only if no exact string match is already present, so standard imports
				// are never repeated.
				List<string> startingUsingStatements = standardUsings.ToList();
				int classDeclarationLineIndex = -1;
				for (int i = 0; i < lines.Length; i++)
				{
					// The commented-package checks come before the plain // test, otherwise such
					// lines would land in comments. "// # r x" loses three characters to become "#
					// r x", while "//#r x" loses two to become "#r x", so both return to directive
					// form.
					string trimmed = lines[i].Trim();

					// // # r matching da & pre-commented out #r version:
					if (trimmed.StartsWith("// # r ") || trimmed.StartsWith("// #r ")
						|| trimmed.StartsWith("// # wheel") || trimmed.StartsWith("// #wheel")
						|| trimmed.StartsWith("// # requirements") || trimmed.StartsWith("// #requirements"))
					{
						// Strip away the comments so they are included with a proper #r packaging format
						packagingLines.Add(trimmed.Substring(3));
					}
					// //# r matching non commented version #r version:
					else if (trimmed.StartsWith("//# r ") || trimmed.StartsWith("//#r ")
								|| trimmed.StartsWith("//# wheel") || trimmed.StartsWith("//#wheel")
								|| trimmed.StartsWith("//# requirements") || trimmed.StartsWith("//#requirements"))
					{
						// Strip away 1 slash so they are included with a proper #r packaging format
						packagingLines.Add(trimmed.Substring(2));
					}
					else if (trimmed.StartsWith("//"))
					{
						// Preserve all comment lines
						comments.Add(trimmed);
					}
					else if (trimmed.StartsWith("using ") && !startingUsingStatements.Contains(trimmed))
					{
						// Check if the using statement is not already in the list
						startingUsingStatements.Add(trimmed);
					}
					else if (trimmed.StartsWith("public class Script_Instance"))
					{
						// Parse this line such that "Script_Instance" becomes "Script_Instance : GH_ScriptInstance"
						lines[i] = Regex.Replace(trimmed, @"^public class Script_Instance\b(\s*:\s*GH_ScriptInstance\b)?", "public class Script_Instance : GH_ScriptInstance");

						// Found the class declaration line
						classDeclarationLineIndex = i;
						// Only lines before the class line are classified. Later lines pass
						// through unchanged apart from the RunScript edit below, and the class
						// line itself now always derives from GH_ScriptInstance.
						break;
					}
				}

				if (classDeclarationLineIndex == -1)
				{
					// If we didn't find 'public class Script_Instance', it might be the user removed it or it's unconventional
					// In that scenario, we can't cleanly split the code
					return Tuple.Create(false, "Could not find Script_Instance class declaration", (string)null);
				}

				// Parse lines to make the RunScript method non-public
				for (int i = classDeclarationLineIndex + 1; i < lines.Length; i++)
				{
					// Only the first line after the class line containing this text is rewritten;
					// later occurrences stay as they are.
					if (lines[i].Contains("public void RunScript"))
					{
						lines[i] = lines[i].Replace("public void RunScript", "private void RunScript");
						break;
					}
				}

				// Construct code from the class declaration onwards
				string remainingCode = string.Join(Environment.NewLine, lines.Skip(classDeclarationLineIndex));
				// The output is laid out as packaging lines, a blank line, the collected comments,
				// a blank line, then the usings wrapped in #region Usings and #endregion, a blank
				// line, and finally the trimmed class and everything after it. A section with no
				// lines is left out together with its blank line.
				StringBuilder preClassContent = new StringBuilder();

				if (packagingLines != null && packagingLines.Any())
				{
					// Add packaging lines at the top
					foreach (var packagingLine in packagingLines)
					{
						preClassContent.AppendLine(packagingLine);
					}
					// Add an additional blank line after packaging statements
					preClassContent.AppendLine();
				}

				// Add comments above
				if (comments != null && comments.Any())
				{
					foreach (var comment in comments)
					{
						preClassContent.AppendLine(comment);
					}
					// Add an additional blank line after comments
					preClassContent.AppendLine();
				}

				// Add boilerplate usings statements above
				if (startingUsingStatements != null && startingUsingStatements.Any())
				{
					preClassContent.AppendLine("#region Usings");
					foreach (var usingStatement in startingUsingStatements)
					{
						preClassContent.AppendLine(usingStatement);
					}
					// Add an additional blank line after using statements
					preClassContent.AppendLine("#endregion");
					preClassContent.AppendLine();
				}

				// Add class & any other code unblockedas-is below
				preClassContent.AppendLine(remainingCode.Trim());

				// Return code sections successfully parsed
				return Tuple.Create(true, (string)null, preClassContent.ToString());
			}
			catch (Exception ex)
			{
				// In case an exception occurs, return the error message
				return Tuple.Create(false, ex.Message, (string)null);
			}
		}

		private static List<ParamSpec> ExtractInputParamSpecs(string code, List<ParamSpec> sigParamSpecs, bool isPython)
		{
			// Match lines like:
			// // @GHInput: Vectors(Point3d)[2,3,4:{0;0;0|1;0;0|0;1;0|0;0;1}]
			// # @GHInput: Vectors(Point3d)[2,3,4:{0;0;0|1;0;0|0;1;0|0;0;1}]
			// with optional type in parentheses
			string regexPattern = isPython ?
				@"^#\s*@GHInput:\s*(\w+)(?:\s*\(\s*([^)]+)\s*\))?(?:\s*\[(.+)\])?\s*$" :
				@"^//\s*@GHInput:\s*(\w+)(?:\s*\(\s*([^)]+)\s*\))?(?:\s*\[(.+)\])?\s*$";

			List<ParamSpec> inputCommentSpecs = ExtractParamSpecs(code, sigParamSpecs, regexPattern, true, isPython);
			return inputCommentSpecs;
		}

		private static List<ParamSpec> ExtractOutputParamSpecs(string code, List<ParamSpec> sigParamSpecs, bool isPython)
		{
			// Match lines like:
			// // @GHOutput: Points(Point3d)[...]
			// // @GHOutput: Vectors(Vector3d)
			// # @GHOutput: Vectors(Vector3d)
			// with optional type in parentheses
			string regexPattern = isPython ? 
				@"^#\s*@GHOutput:\s*(\w+)(?:\s*\(\s*([^)]+)\s*\))?\s*(?:\[(.+)\])?\s*$" :
				@"^//\s*@GHOutput:\s*(\w+)(?:\s*\(\s*([^)]+)\s*\))?\s*(?:\[(.+)\])?\s*$";

			List<ParamSpec> outputCommentSpecs = ExtractParamSpecs(code, sigParamSpecs, regexPattern, false, isPython);
			return outputCommentSpecs;
		}

		private static List<ParamSpec> ExtractParamSpecs(string code, List<ParamSpec> sigParamSpecs, string regexPattern, bool isInput, bool isPython)
		{
			var paramSpecs = new List<ParamSpec>();

			var regex = new Regex(regexPattern, RegexOptions.Multiline);

			var matches = regex.Matches(code);

			foreach (Match match in matches)
			{
				// Defaults
				GH_ParamAccess access = GH_ParamAccess.item;
				bool reverse = false;
				bool simplify = false;
				bool flatten = false;
				bool graft = false;

				// Get the parameter name.
				string paramName = match.Groups[1].Value;

				// The signature match uses Extensions.Eq on the name. Without a match, type comes
				// only from the comment and access starts as item.
				ParamSpec sigParamSpec = sigParamSpecs != null ?
												sigParamSpecs.FirstOrDefault(sp => Shared.Extensions.Eq(sp.Name, paramName)) :
												null;

				// These may get a default value if missing from the comments that are only there to
				// indicate default values; these values take precedence over inferred defaults.
				string paramType = null;
				GH_ParamAccess? paramAccess = null;
				if (sigParamSpec != null)
				{
					if (!string.IsNullOrEmpty(sigParamSpec.ParamType))
					{
						paramType = sigParamSpec.ParamType;
					}

					GH_ParamAccess? paramA = sigParamSpec.ParamAccess;
					if (paramA.HasValue)
					{
						paramAccess = sigParamSpec.ParamAccess;
						access = paramAccess.Value;
					}
				}

				// Check if type is provided. If a parameter type is found in the comment
				// indicating an @GHInput or @GHOutput parameter, that value always takes
				// precedence over sigParamSpec-level defaults value.
				if (match.Groups[match.Groups.Count - 2].Success)
				{
					// Groups.Count is four (the whole match plus three captures), so Count-2 is
					// the type capture and Count-1 the bracketed options.
					paramType = match.Groups[match.Groups.Count - 2].Value.Trim();
				}

				// Parse options in [ ... ]
				string defaultValues = null;
				if (match.Groups[match.Groups.Count - 1].Success)
				{
					// Options split on ';', then each piece splits at its first '=' into key and
					// value, with keys compared ignoring case; a key without '=' gets an empty
					// value. Example: "Access=list; Default=1,2,3" gives Access mapped to list and
					// Default mapped to 1,2,3.
					string options = match.Groups[match.Groups.Count - 1].Value.Trim();

					// Split by semicolons to get key=value pairs
					var optionMap = options.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
						.Select(p => p.Trim())
						.Select(p =>
						{
							var kv = p.Split(new[] { '=' }, 2);
							return new
							{
								Key = kv[0].Trim(),
								Value = (kv.Length > 1) ? kv[1].Trim() : string.Empty
							};
						})
						.ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);

					// Access setting:
					if (optionMap.ContainsKey("Access"))
					{
						// Any value other than tree or list, ignoring case, gives item access, and
						// this overrides the signature access.
						var accessValue = optionMap["Access"].ToLower();
						access = (accessValue == "tree") ? GH_ParamAccess.tree :
								 (accessValue == "list") ? GH_ParamAccess.list :
								 GH_ParamAccess.item;
					}

					// Each flag is true only when its key is present and its value equals "true"
					// under Extensions.Eq.
					reverse = optionMap.ContainsKey("Reverse") && Shared.Extensions.Eq(optionMap["Reverse"], "true");
					simplify = optionMap.ContainsKey("Simplify") && Shared.Extensions.Eq(optionMap["Simplify"], "true");
					flatten = optionMap.ContainsKey("Flatten") && Shared.Extensions.Eq(optionMap["Flatten"], "true");
					graft = optionMap.ContainsKey("Graft") && Shared.Extensions.Eq(optionMap["Graft"], "true");
					defaultValues = (optionMap.ContainsKey("Default")) ? optionMap["Default"] : "<none>";
				}

				// Create persistent data container
				var GH_Data = new GH_Structure<IGH_Goo>();

				// Tree form is chosen by tree access or the word Branch, list form by list access
				// or any '[', and otherwise the value is a single item. Every value text goes
				// through ConvertValue with the resolved type.
				if (isInput && !string.IsNullOrEmpty(defaultValues) && !defaultValues.Equals("<none>", StringComparison.OrdinalIgnoreCase))
				{
					// Parse default values according to param access type
					if (access == GH_ParamAccess.tree || defaultValues.Contains("Branch"))
					{
						// Handle tree format (Branch{0}:[0,0,0]|Branch{1}:[1,0,0])
						var branchRegex = new Regex(@"Branch\{?(\d+)\}?:\[(?<values>[^\]]+)\]", RegexOptions.IgnoreCase);
						// Example: "Branch{0}:[0,0,0]|Branch{1}:[1,0,0]" splits on '|' into two
						// pieces. The first yields index 0 and three "0" values appended at path
						// {0}, and the second yields three values at {1}. The braces around the
						// index are optional, and pieces that don't fit the pattern are skipped.
						var branches = defaultValues.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

						var tempStructure = new GH_Structure<IGH_Goo>();

						foreach (var branch in branches)
						{
							var branchMatch = branchRegex.Match(branch.Trim());
							if (branchMatch.Success)
							{
								int branchIndex = int.Parse(branchMatch.Groups[1].Value);
								string[] values = branchMatch.Groups["values"].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
									.Select(v => v.Trim()).ToArray();

								var branchPath = new GH_Path(branchIndex);
								foreach (var value in values)
								{
									// Convert value based on type
									IGH_Goo goo = ConvertValue(value, paramType);
									tempStructure.Append(goo, branchPath);
								}
							}
						}

						// Now copy the paths from tempStructure into GH_Data
						foreach (var path in tempStructure.Paths)
						{
							// Copying branch by branch keeps each value under the same path in
							// GH_Data.
							foreach (var goo in tempStructure.get_Branch(path))
							{
								GH_Data.Append(goo, path);
							}
						}
					}
					else if (access == GH_ParamAccess.list || defaultValues.Contains("["))
					{
						// Clean the input by trimming whitespace
						var cleanInput = defaultValues.Trim();

						// Remove enclosing brackets if present
						if (cleanInput.StartsWith("[") && cleanInput.EndsWith("]"))
						{
							// Only one enclosing pair is removed: "[1, 2,3]" becomes "1, 2,3",
							// which splits and trims to 1, 2 and 3, while empty pieces from ",,"
							// are dropped.
							cleanInput = cleanInput.Substring(1, cleanInput.Length - 2);
						}

						// Split values, trim whitespace, and remove empty entries
						var values = cleanInput.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
							.Select(v => v.Trim())
							.ToArray();

						// Convert and add each value
						foreach (var value in values)
						{
							var convertedObj = ConvertValue(value, paramType);
							GH_Data.Append(convertedObj);
						}
					}
					else
					{
						// Single item
						IGH_Goo obj = ConvertValue(defaultValues, paramType);
						// The whole default text is converted as one value, commas included.
						GH_Data.Append(obj);
					}
				}

				// Create and configure the parameter
				ParamSpec paramSpec = new ParamSpec()
				{
					ParamAccess = access,
					Name = paramName,
					ParamType = paramType,
					Reverse = reverse,
					Simplify = simplify,
					Flatten = flatten,
					Graft = graft,
					PersistentData = GH_Data
				};

				// Add this ParamSpec
				paramSpecs.Add(paramSpec);
			}
			return paramSpecs;
		}

		public static List<IGH_Param> ParseInputs_r7(this string code, bool isPython = false)
		{
			// Extract parameters from function signature and comments
			var sigParamSpecs = ExtractSignatureParamSpecs(code, isPython)
								.Where(s => !s.IsOutput).ToList();

			List<ParamSpec> inputCommentSpecs = ExtractInputParamSpecs(code, sigParamSpecs, isPython); // for Python3API
			List<ParamSpec> mergedParamSpecs = MergeSignatureAndCommentSpecs(sigParamSpecs, inputCommentSpecs);

			var gHParams = new List<IGH_Param>();

			foreach (var paramSpec in mergedParamSpecs)
			{
				var param = new Param_ScriptVariable
				{
					Name = paramSpec.Name,
					NickName = paramSpec.Name,
					Access = paramSpec.ParamAccess.GetValueOrDefault(),
					Reverse = paramSpec.Reverse,
					Simplify = paramSpec.Simplify,
				};

				// Flatten or Graft replaces DataMapping; Graft is kept when both are requested.
				if (paramSpec.Flatten)
				{
					param.DataMapping = GH_DataMapping.Flatten;
				}
				if (paramSpec.Graft)
				{
					param.DataMapping = GH_DataMapping.Graft;
				}

				// The type hint is applied only when GetTypeHint returns one; otherwise the
				// parameter keeps the hint it was created with.
				IGH_TypeHint hint = GetTypeHint(paramSpec.ParamType, isPython);
				if(hint != null) 
				{
					param.TypeHint = hint;
				}

				if (paramSpec.PersistentData != null)
				{
					param.SetPersistentData(paramSpec.PersistentData);
				}

				gHParams.Add(param);
			}

			return gHParams;
		}

		/// <summary>
		/// Looks up a template parameter for each input type in templateInputs under componentType,
		/// then renames and configures copies of the matches. Returns null when either template
		/// table lacks componentType, when no type matches, or when an exception occurs, which is
		/// logged only if a logger is given.
		/// </summary>
		public static List<IGH_Param> ParseInputs_r8(this string code, string componentType, IFileLogger logger)
		{
			try
			{
				List<IGH_Param> gHParams = new List<IGH_Param>();

				PopulateFromTemplateIfNecessary(logger);

				if (!templateInputs.ContainsKey(componentType) || !templateOutputs.ContainsKey(componentType)) return null;

				// Python is recognised only by the componentType suffix; every other component
				// type parses as C#.
				bool isPython = componentType.EndsWith("IronPython2Component") || componentType.EndsWith("Python3Component");

				// Extract parameters from function signature and comments
				var sigParamSpecs = ExtractSignatureParamSpecs(code, isPython).Where(s => !s.IsOutput).ToList();
				List<ParamSpec> inputCommentSpecs = ExtractInputParamSpecs(code, sigParamSpecs, isPython); // for Python3API
				List<ParamSpec> mergedParamSpecs = MergeSignatureAndCommentSpecs(sigParamSpecs, inputCommentSpecs);

				var parsedSigParamTypes = new List<string>();
				var keptParamSpecs = new List<ParamSpec>();

				foreach (var sigParamSpec in mergedParamSpecs)
				{
					// An empty type or "object" maps to "System.Object" before ToPascalCase forms
					// the lookup key, and a spec whose key has no template entry adds no
					// parameter.
					string importParamTypeName = (String.IsNullOrEmpty(sigParamSpec.ParamType) || Shared.Extensions.Eq(sigParamSpec.ParamType, "object")) ? "System.Object" : sigParamSpec.ParamType;
					string parsedSigParamType = importParamTypeName.ToPascalCase();
					if (templateInputs[componentType].ContainsKey(parsedSigParamType))
					{
						parsedSigParamTypes.Add(parsedSigParamType);
						keptParamSpecs.Add(sigParamSpec);
						IGH_Param importParam = templateInputs[componentType][parsedSigParamType];
						gHParams.Add(importParam);
					}
				}
				// Only the kept specs stay, so mergedParamSpecs[i] lines up with the clones below.
				mergedParamSpecs = keptParamSpecs;

				if (gHParams != null && gHParams.Any())
				{
					// The template parameters are copied, and the copies are what get configured and returned.
					var newParams = CloneEachTemplateParam(gHParams, logger);
					for (int i = 0; i < newParams.Count; i++)
					{
						// A fresh instance id keeps each copy distinct from its template and from
						// other copies of the same template.
						newParams[i].NewInstanceGuid();
						newParams[i].Name = mergedParamSpecs[i].Name;
						newParams[i].NickName = mergedParamSpecs[i].Name;
						newParams[i].Simplify = mergedParamSpecs[i].Simplify;
						newParams[i].Reverse = mergedParamSpecs[i].Reverse;
						newParams[i].Access = mergedParamSpecs[i].ParamAccess.GetValueOrDefault();

						// Apply flatten/graft data mapping based on flags
						if (mergedParamSpecs[i].Flatten)
						{
							newParams[i].DataMapping = GH_DataMapping.Flatten;
						}
						if (mergedParamSpecs[i].Graft)
						{
							newParams[i].DataMapping = GH_DataMapping.Graft;
						}
						newParams[i].Name = mergedParamSpecs[i].Name;
						// The call below uses dynamic so that SetPersistentData is resolved on the
						// copy's runtime type, since IGH_Param does not declare it.
						if (mergedParamSpecs[i].PersistentData != null)
						{
							((dynamic)newParams[i]).SetPersistentData(mergedParamSpecs[i].PersistentData);
						}
					}

					return newParams;
				}
			}
			catch(Exception ex)
			{
				if(logger != null)
				{
					logger.Log("Error in ParseInputs_r8", ex, "ComponentType", componentType);
				}
			}
			return null;
		}

		/// <summary>
		/// Copies each template parameter through Extensions.CloneGhObjects on its own, in order, as
		/// two params of one type share a template and CloneGhObjects takes each object once.
		/// </summary>
		static List<IGH_Param> CloneEachTemplateParam(List<IGH_Param> templateParams, IFileLogger logger) =>
			templateParams.Select(p => { Extensions.CloneGhObjects(new[] { p }, logger, out _, out List<IGH_DocumentObject> copies, out _); return (IGH_Param)copies.Single(); }).ToList();

		public static List<IGH_Param> ParseOutputs_r7(this string code, bool isPython)
		{
			// Extract parameters from function signature and comments
			var sigParamSpecs = ExtractSignatureParamSpecs(code, isPython)
								.Where(s => s.IsOutput).ToList();

			List<ParamSpec> outputCommentSpecs = ExtractOutputParamSpecs(code, sigParamSpecs, isPython);
			List<ParamSpec> mergedParamSpecs = MergeSignatureAndCommentSpecs(sigParamSpecs, outputCommentSpecs);

			var gHParams = new List<IGH_Param>();

			foreach (var paramSpec in mergedParamSpecs)
			{
				var param = new Param_ScriptVariable
				{
					Name = paramSpec.Name,
					NickName = paramSpec.Name,
					Access = GH_ParamAccess.item,
				};

				param.Reverse = paramSpec.Reverse;

				if (paramSpec.Flatten)
				{
					param.DataMapping = GH_DataMapping.Flatten;
				}
				if (paramSpec.Graft)
				{
					param.DataMapping = GH_DataMapping.Graft;
				}

				// Set Simplify as defined by the user
				param.Simplify = paramSpec.Simplify;

				gHParams.Add(param);
			}

			return gHParams;
		}
	}
}
