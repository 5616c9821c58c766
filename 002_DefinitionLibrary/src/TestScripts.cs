/*
 * Drives manual tests that create, update and republish Rhino 8 script components (IronPython 2,
 * Python 3 and C#) in Grasshopper documents, then check that the code the library publishes
 * matches the source it was given. Each language family has three embedded source versions, and
 * the tests move components from version 1 to 2 to 3. Step1, Step2 and Step3 share the active
 * canvas document and must run in that order: Step1 places components with fixed nicknames, and
 * Step2 and Step3 find those components by nickname to update them. Run_Python_r8 and
 * Run_CSharp_r8 repeat the create-update-verify cycle in a fresh document and save it to disk. In
 * every check, spaces and line breaks are stripped before comparing, and any mismatch is only
 * logged.
 */
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DefinitionLibrary
{
    /// <summary>
    /// Static holder for the test entry points; all state lives in static fields or in the
    /// Grasshopper document that each method works on.
    /// </summary>
    internal class TestScripts
    {
        /// <summary>
        /// Boolean value of whether the new functionality is available in the loaded Library.
        /// </summary>
        static bool isUpdatedLib => Helper.NewRhinoCodePluginFunctionality;

        /// <summary>
        /// RunPython_All saves its combined document here after all four Run_Python_r8 batches have
        /// been added.
        /// </summary>
        static string outputPath = @"C:\Temp\ScriptComponents_r8_Output.gh";

        /// <summary>
        /// Folder holding the .gh fixture that OpenPythonVariants opens; it is combined with the
        /// file name and normalised through Path.GetFullPath.
        /// </summary>
        static string testDataDir = @"C:\_Workspace\Repo\definition-library\src\GrasshopperTests\TestData";

        /// <summary>
        /// C# script source whose header comment lines declare each input as name (type)
        /// [attributes] and each output as name (type). Access is Tree, List or Item, and a tree
        /// default uses the Branch{path}:[values] form separated by |. For example, x gets branch
        /// {0} with 10 and 20 and branch {1} with 30.
        /// </summary>
        static string cs_TEST = @"
// @GHInput: x (int) [Access=Tree; Default=Branch{0}:[10,20]|Branch{1}:[30]]
// @GHInput: y (double) [Access=List; Reverse=true; Default=[40,50]]
// @GHInput: z (string) [Access=Item]
// @GHOutput: A (System.Object)
// @GHOutput: B (System.Object)
#region Usings
using System;
using System.Collections;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System.Linq;
#endregion

public class Script_Instance : GH_ScriptInstance
{
    private void RunScript(
        DataTree<int> x, 
        List<double> y, 
        string z, 
        ref object A, 
        ref object B)
    {
        // For demonstration, simply pass x and y to A and B, respectively
        A = x;
        B = y;
    }
}
";

        /// <summary>
        /// Version 1 of a C# script: x is a tree, y is a reversed list, and z is an item, with
        /// outputs A and B. Unlike cs_TEST, the outputs have no type, there is no usings region,
        /// and the #r reference lines are commented out.
        /// </summary>
        static string cs_v1 = @"
// @GHInput: x (int) [Access=Tree; Default=Branch{0}:[10,20]|Branch{1}:[30]]
// @GHInput: y (double) [Access=List; Reverse=true; Default=[40,50]]
// @GHInput: z (string) [Access=Item]
// @GHOutput: A
// @GHOutput: B

// #r ""nuget: Microsoft.Extensions.Http""
// #r ""C:\_Workspace\Repo\definition-library\src\DefinitionLibrary\bin\Release\net48\Newtonsoft.Json.dll""

using System.Linq;

public class Script_Instance : GH_ScriptInstance
{
    private void RunScript(
        DataTree<int> x, 
        List<double> y, 
        string z, 
        ref object A, 
        ref object B)
    {
        // For demonstration, simply pass x and y to A and B, respectively
        A = x;
        B = y;
    }
}

void MethodOne(int u)
{
    u = 1;
}

void MethodTwo()
{
    // Some other code here
}
";

        /// <summary>
        /// Version 2 of the C# script removes input x and output B, so the RunScript signature
        /// shrinks to y, z and A.
        /// </summary>
        static string cs_v2 = @"
// @GHInput: y (double) [Access=List]
// @GHInput: z (string) [Access=Item]
// @GHOutput: A

public class Script_Instance : GH_ScriptInstance
{
    private void RunScript(
        List<double> y, 
        string z, 
        ref object A)
    {
        // For demonstration, simply pass y to A
        A = y;
    }
}

void MethodOne(int u)
{
  u = 1;
}
";

        /// <summary>
        /// Version 3 of the C# script brings back x as an Item with default 5 and y as a reversed
        /// list with decimal defaults, together with outputs A and B.
        /// </summary>
        static string cs_v3 = @"
// @GHInput: x (int) [Access=Item; Default=5]
// @GHInput: y (double) [Access=List; Reverse=true; Default=[40.5,50.5]]
// @GHInput: z (string) [Access=Item]
// @GHOutput: A
// @GHOutput: B

// #r ""nuget: Microsoft.Extensions.Http""

using System.Linq;

public class Script_Instance : GH_ScriptInstance
{
    private void RunScript(
        int x, List<double> y, 
        string z, 
        ref object A, 
        ref object B)
    {
        // For demonstration, simply pass x and y to A and B, respectively
        A = x;
        B = y;
    }
}

void MethodOne(int u)
{
  u = 1;
}

void MethodTwo()
{
    // Some other code here
}
";

        /// <summary>
        /// Version 1 of the plain (non-class) Python script; its header uses # comments and Python
        /// type names (int, float, str). The body reads x as a tree and y as a list and sets a and
        /// b directly as globals.
        /// </summary>
        static string py_v1 = @"
# @GHInput: x (int) [Access=Tree; Default=Branch{0}:[13,23]|Branch{1}:[33]]
# @GHInput: y (float) [Access=List; Reverse=true; Default=[100,101]]
# @GHInput: z (str) [Access=Item; Default=Yes Z]
# @GHOutput: a (float)
# @GHOutput: b (object)

""""""Grasshopper Script""""""
import Grasshopper.Kernel as gh
# r ""nuget: six"" 
import six
print(six.PY2)

# Access Tree data (x)
x_values = []
for path in x.Paths:
    x_values.extend(x.Branch(path))

# Access List data (y)
y_values = y

# Perform operations
a = [x + y for x, y in zip(x_values, y_values)]

# Convert z to string (assuming z is a variable)
b = ""Output with "" + str(z)

# Print results
print(a)
";

        /// <summary>
        /// Version 2 of the plain Python script: x is grafted with a single-branch default, z
        /// changes from Item to List access, y is removed, and a third output c is added.
        /// </summary>
        static string py_v2 = @"
# @GHInput: x (int) [Access=Tree; Graft=true; Default=Branch{0}:[109]]
# @GHInput: z (str) [Access=List; Default=[Yes Z]]
# @GHOutput: a (object)
# @GHOutput: b (str)
# @GHOutput: c (object)

import Grasshopper.Kernel as gh

# Access Tree data (x)
x_values = []
for path in x.Paths:
    x_values.extend(x.Branch(path))

# Perform operations
a = [x + 1000 for x in x_values]

b = ""Version 2 output with "" + str(z)
c = ""Never mind""

print(a)
";

        /// <summary>
        /// Version 3 of the plain Python script: x gets Simplify=true, y loses Reverse, and only
        /// output a remains, computed as x squared plus y cubed.
        /// </summary>
        static string py_v3 = @"
# @GHInput: x (int) [Access=Tree; Simplify=true; Default=Branch{0}:[13,23]|Branch{1}:[33]]
# @GHInput: y (float) [Access=List; Default=[100,101]]
# @GHInput: z (str) [Access=Item; Default=Yes Z]
# @GHOutput: a (float)

import Grasshopper.Kernel as gh
# r ""nuget: six"" 
import six
print(six.PY2)

# Access Tree data (x)
x_values = []
for path in x.Paths:
    x_values.extend(x.Branch(path))

# Access List data (y)
y_values = y

# Perform operations
a = []
for x, y in zip(x_values, y_values):
    a.append(x**2 + y**3)

print(a)
";

        /// <summary>
        /// Version 1 of the SDK-style Python 2 script: the same header as py_v1, but the logic sits
        /// in a GH_ScriptInstance subclass whose RunScript returns the outputs as a list in header
        /// order [a, b].
        /// </summary>
        static string py2_sdk_v1 = @"
# @GHInput: x (int) [Access=Tree; Default=Branch{0}:[13,23]|Branch{1}:[33]]
# @GHInput: y (float) [Access=List; Reverse=true; Default=[100,101]]
# @GHInput: z (str) [Access=Item; Default=Yes Z]
# @GHOutput: a (float)
# @GHOutput: b (object)

""""""Grasshopper Script""""""
import System
import Rhino
import Grasshopper

import rhinoscriptsyntax as rs
import Grasshopper.Kernel as gh
# requirements: six
import six

class MyComponent(Grasshopper.Kernel.GH_ScriptInstance):
    def RunScript(self, x, y, z):
        print(six.PY2)

        # Access Tree data (x)
        x_values = []
        for path in x.Paths:
            x_values.extend(x.Branch(path))
        
        # Access List data (y)
        y_values = y
        
        # Perform operations
        a = [x + y for x, y in zip(x_values, y_values)]
        
        # Convert z to string (assuming z is a variable)
        b = ""Output with "" + str(z)
        
        # Print results
        print(a)
        return [a, b]
";

        /// <summary>
        /// Version 2 of the SDK-style Python 2 script: RunScript takes only x and z and returns
        /// three values to match the three declared outputs a, b and c.
        /// </summary>
        static string py2_sdk_v2 = @"
# @GHInput: x (int) [Access=Tree; Graft=true; Default=Branch{0}:[109]]
# @GHInput: z (str) [Access=List; Default=[Yes Z]]
# @GHOutput: a (float)
# @GHOutput: b (str)
# @GHOutput: c (object)

""""""Grasshopper Script Instance""""""
import System
import Rhino
import Grasshopper

import rhinoscriptsyntax as rs
import Grasshopper.Kernel as gh


class MyComponent(Grasshopper.Kernel.GH_ScriptInstance):
    def RunScript(self, x, z):
        # Access Tree data (x)
        x_values = []
        for path in x.Paths:
            x_values.extend(x.Branch(path))
        
        # Perform operations
        a = [x + 1000 for x in x_values]
        
        b = ""Version 2 output with "" + str(z)
        c = ""Never mind""
        
        print(a)
        return [a, b, c]
";

        /// <summary>
        /// Version 3 of the SDK-style Python 2 script declares one output a, and RunScript returns
        /// that single value rather than a list.
        /// </summary>
        static string py2_sdk_v3 = @"
# @GHInput: x (int) [Access=Tree; Simplify=true; Default=Branch{0}:[13,23]|Branch{1}:[33]]
# @GHInput: y (float) [Access=List; Default=[100,101]]
# @GHInput: z (str) [Access=Item; Default=Yes Z]
# @GHOutput: a (float)

""""""Grasshopper Script Instance""""""
import System
import Rhino
import Grasshopper

import rhinoscriptsyntax as rs
import Grasshopper.Kernel as gh
# requirements: six
import six

class MyComponent(Grasshopper.Kernel.GH_ScriptInstance):
    def RunScript(self, x, y, z):
        print(six.PY2)

        # Access Tree data (x)
        x_values = []
        for path in x.Paths:
            x_values.extend(x.Branch(path))
        
        # Access List data (y)
        y_values = y
        
        # Perform operations
        a = []
        for x, y in zip(x_values, y_values):
            a.append(x**2 + y**3)
        
        print(a)
        return a
";

        /// <summary>
        /// Version 1 of the SDK-style Python 3 script: the header lines give no type or Access,
        /// only attributes such as Default and Reverse. The input types appear instead as
        /// annotations on RunScript (DataTree[int], List[float], str), and z has no header line at
        /// all.
        /// </summary>
        static string py3_sdk_v1 = @"
# @GHInput: x [Default=Branch{0}:[13,23]|Branch{1}:[33]]
# @GHInput: y [Reverse=true; Default=[100,101]]
# @GHOutput: a (float)
# @GHOutput: b (object)

""""""Grasshopper Script""""""
import System
import Rhino
import Grasshopper

import rhinoscriptsyntax as rs
import Grasshopper.Kernel as gh
# requirements: six
import six

class MyComponent(Grasshopper.Kernel.GH_ScriptInstance):
    def RunScript(self,
            x: Grasshopper.DataTree[int],
            y: System.Collections.Generic.List[float],
            z: str):
        print(six.PY2)

        # Access Tree data (x)
        x_values = []
        for path in x.Paths:
            x_values.extend(x.Branch(path))
        
        # Access List data (y)
        y_values = y
        
        # Perform operations
        a = [x + y for x, y in zip(x_values, y_values)]
        
        # Convert z to string (assuming z is a variable)
        b = ""Output with "" + str(z)
        
        # Print results
        print(a)
        return [a, b]
";

        /// <summary>
        /// Version 2 of the SDK-style Python 3 script: x is grafted with default 777, z gets a text
        /// default, and there are three outputs.
        /// </summary>
        static string py3_sdk_v2 = @"
# @GHInput: x [Graft=true; Default=Branch{0}:[777]]
# @GHInput: z [Default=Yes Z for Py3]
# @GHOutput: a (float)
# @GHOutput: b (str)
# @GHOutput: c (object)

""""""Grasshopper Script Instance""""""
import System
import Rhino
import Grasshopper

import rhinoscriptsyntax as rs
import Grasshopper.Kernel as gh


class MyComponent(Grasshopper.Kernel.GH_ScriptInstance):
    def RunScript(self, x: Grasshopper.DataTree[int], z: str):
        # Access Tree data (x)
        x_values = []
        for path in x.Paths:
            x_values.extend(x.Branch(path))
        
        # Perform operations
        a = [x + 1000 for x in x_values]
        
        b = ""Version 2 output with "" + str(z)
        c = ""Never mind""
        
        print(a)
        return [a, b, c]
";

        /// <summary>
        /// Version 3 of the SDK-style Python 3 script: x is simplified, y has a plain list default,
        /// and a is the only output.
        /// </summary>
        static string py3_sdk_v3 = @"
# @GHInput: x [Simplify=true; Default=Branch{0}:[13,23]|Branch{1}:[33]]
# @GHInput: y [Default=[100,101]]
# @GHOutput: a (float)

""""""Grasshopper Script Instance""""""
import System
import Rhino
import Grasshopper

import rhinoscriptsyntax as rs
import Grasshopper.Kernel as gh
# requirements: six
import six

class MyComponent(Grasshopper.Kernel.GH_ScriptInstance):
    def RunScript(self,
            x: Grasshopper.DataTree[int],
            y: System.Collections.Generic.List[float],
            z: str):
        print(six.PY2)

        # Access Tree data (x)
        x_values = []
        for path in x.Paths:
            x_values.extend(x.Branch(path))
        
        # Access List data (y)
        y_values = y
        
        # Perform operations
        a = []
        for x, y in zip(x_values, y_values):
            a.append(x**2 + y**3)
        
        print(a)
        return a
";

        /// <summary>
        /// Full type name of the IronPython 2 component. It is passed when creating components, and
        /// Run_Python_r8 compares its compName argument against it to choose
        /// ContentFormat.IronPython over Python3.
        /// </summary>
        static string py2CompName = "RhinoCodePluginGH.Components.IronPython2Component";

        /// <summary>
        /// Full type name of the Python 3 component, used in the same places as py2CompName.
        /// </summary>
        static string py3CompName = "RhinoCodePluginGH.Components.Python3Component";

        /// <summary>
        /// The array index is the version number minus one. The steps use index 0 to create, 1 to
        /// update to version 2, and 2 to update to version 3.
        /// </summary>
        static string[] py_simple_CodeVersions = new[] { py_v1, py_v2, py_v3 };

        /// <summary>
        /// The SDK-style Python 2 versions, in the same index order.
        /// </summary>
        static string[] py2_sdk_CodeVersions = new[] { py2_sdk_v1, py2_sdk_v2, py2_sdk_v3 };

        /// <summary>
        /// The SDK-style Python 3 versions, in the same index order.
        /// </summary>
        static string[] py3_sdk_CodeVersions = new[] { py3_sdk_v1, py3_sdk_v2, py3_sdk_v3 };

        /// <summary>
        /// Opens the Rh8PythonVariants.gh fixture and, for each of its first components, extracts
        /// the stored code and builds the code the library would publish. The results are collected
        /// into two parallel lists for inspection.
        /// </summary>
        public static void OpenPythonVariants(IFileLogger logger)
        {
            // Returns early if the Rhino code plugin cannot be loaded; Item1 of the returned tuple
            // is null in that case.
            if (Extensions.EnsureGrasshopperPluginLoaded("RhinoCodePluginGH", logger).Item1 == null) { return; }

            string testOpenFilePath = Path.GetFullPath(Path.Combine(testDataDir, "Rh8PythonVariants.gh"));

            // The GhPython plugin must also load, presumably because the fixture mixes both kinds
            // of Python component; the method returns early if it does not.
            if (Extensions.EnsureGrasshopperPluginLoaded("GhPython", logger).Item1 == null) { return; }

            // Open the document as a GH_DocumentIO object
            GH_DocumentIO docIO = new GH_DocumentIO();
            // Loads the file into docIO.Document without adding it to the canvas.
            docIO.Open(testOpenFilePath);

            // Take(12) yields fewer items if the document has fewer objects. Cast<GH_Component>
            // throws InvalidCastException as soon as it meets an object that is not a component,
            // such as a plain parameter.
            var args = docIO.Document.Objects.Take(12).Cast<GH_Component>().ToList();

            List<string> actualPySourceCodeList = new List<string>();
            List<string> publishedPySourceCodeList = new List<string>();

            foreach (var arg in args)
            {
                // The raw code stored in the component, as read back by the library.
                ScriptComponentUtilities.ExtractCode_r8(arg, out string extractedSourceCode);
                actualPySourceCodeList.Add(extractedSourceCode);

                // The format comes from the component itself, so IronPython and Python 3
                // components are each published according to their own kind.
                ContentFormat contentFormat = arg.GetContentFormat();

                string publishedPySourceCode = ScriptComponentUtilities.CreatePythonSourceCodeToPublish_r8(arg, contentFormat);
                publishedPySourceCodeList.Add(publishedPySourceCode);
            }
        }

        /// <summary>
        /// Builds one new document with four rows of components, one per Python family and
        /// component type, then saves it to outputPath.
        /// </summary>
        public static void RunPython_All(IFileLogger logger)
        {
            if (Extensions.EnsureGrasshopperPluginLoaded("RhinoCodePluginGH", logger).Item1 == null) { return; }

            GH_Document newDoc = new GH_Document();

            // The simple Python versions run through both the IronPython 2 and the Python 3
            // component, because the same plain script is meant to work in either.
            Run_Python_r8(py_simple_CodeVersions, newDoc, py2CompName, 100, "py2-simple", logger);
            Run_Python_r8(py_simple_CodeVersions, newDoc, py3CompName, 200, "py3-simple", logger);

            // The SDK-style sources are language specific, so each one is paired only with its
            // matching component type.
            Run_Python_r8(py2_sdk_CodeVersions, newDoc, py2CompName, 300, "py2-sdk", logger);
            Run_Python_r8(py3_sdk_CodeVersions, newDoc, py3CompName, 400, "py3-sdk", logger);

            GH_DocumentIO documentIO = new GH_DocumentIO(newDoc);

            // SaveQuiet writes the file without showing any dialog.
            documentIO.SaveQuiet(outputPath);

        }

        /// <summary>
        /// First of the three canvas steps. It adds three components of each of the four families
        /// to the active document, all at version 1, and verifies the published code of all twelve.
        /// The nicknames it assigns, such as py2-simple-0 through py2-simple-2, are what Step2 and
        /// Step3 search for later.
        /// </summary>
        public static void Step1(IFileLogger logger)
        {
            if (Extensions.EnsureGrasshopperPluginLoaded("RhinoCodePluginGH", logger).Item1 == null) { return; }

            // Works on whatever document the active canvas currently shows, so the steps only make
            // sense against the same open document.
            GH_Document targetDoc = Grasshopper.Instances.ActiveCanvas.Document;

            // Each family goes on its own row: y is 100, 200, 300 and 400 for py2-simple,
            // py3-simple, py2-sdk and py3-sdk.
            float step1StartY = 100;

            List<string> sourceCodeToPublishListStep1 = new List<string>();
            Guid? compInstanceGuid;
            List<Guid> compInstanceGuids = new List<Guid>();

            //  add py2-simple components

            for (int i = 0; i < 3; i++)
            {
                if (isUpdatedLib)
                {
                    // The last three arguments are the nickname and the canvas position. For i = 2
                    // the nickname is py2-simple-2 and x = 100 + 2 * 200 = 500.
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent_Updated(targetDoc, py_simple_CodeVersions[0], "", "test connection string", null, out compInstanceGuid, py2CompName, ContentFormat.IronPython, null, $"py2-simple-{i}", 100 + (i * 200), step1StartY);
                }
                else
                {
                    // e.g. "RhinoCodePluginGH.Components.IronPython2Component";
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent(targetDoc, py_simple_CodeVersions[0], "", "test connection string", null, out compInstanceGuid, "RhinoCodePluginGH", py2CompName, null, ContentFormat.IronPython, null, $"py2-simple-{i}", 100 + (i * 200), step1StartY);
                }

                // If the call leaves the GUID null, .Value throws InvalidOperationException and
                // the step stops before any verification.
                compInstanceGuids.Add(compInstanceGuid.Value);
                // Records the expected source at the same index as the GUID, so the check loop can
                // pair them by position.
                sourceCodeToPublishListStep1.Add(py_simple_CodeVersions[0]);
            }

            // Moves down one row before the next family is placed.
            step1StartY += 100;

            //  add py3-simple components
            for (int i = 0; i < 3; i++)
            {
                if (isUpdatedLib)
                {
                    // The same simple Python source as the previous loop, now placed in a Python 3
                    // component.
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent_Updated(targetDoc, py_simple_CodeVersions[0], "", "test connection string", null, out compInstanceGuid, py3CompName, ContentFormat.Python3, null, $"py3-simple-{i}", 100 + (i * 200), step1StartY);
                }
                else
                {
                    // e.g. "RhinoCodePluginGH.Components.Python3Component";
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent(targetDoc, py_simple_CodeVersions[0], "", "test connection string", null, out compInstanceGuid, "RhinoCodePluginGH", py3CompName, null, ContentFormat.Python3, null, $"py3-simple-{i}", 100 + (i * 200), step1StartY);
                }

                compInstanceGuids.Add(compInstanceGuid.Value);
                sourceCodeToPublishListStep1.Add(py_simple_CodeVersions[0]);
            }

            step1StartY += 100;

            //  add py2-sdk components
            for (int i = 0; i < 3; i++)
            {
                if (isUpdatedLib)
                {
                    // SDK-style Python 2 source, version 1, placed in IronPython 2 components on
                    // the third row.
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent_Updated(targetDoc, py2_sdk_CodeVersions[0], "", "test connection string", null, out compInstanceGuid, py2CompName, ContentFormat.IronPython, null, $"py2-sdk-{i}", 100 + (i * 200), step1StartY);
                }
                else
                {
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent(targetDoc, py2_sdk_CodeVersions[0], "", "test connection string", null, out compInstanceGuid, "RhinoCodePluginGH", py2CompName, null, ContentFormat.IronPython, null, $"py2-sdk-{i}", 100 + (i * 200), step1StartY);
                }

                compInstanceGuids.Add(compInstanceGuid.Value);
                sourceCodeToPublishListStep1.Add(py2_sdk_CodeVersions[0]);
            }

            step1StartY += 100;

            //  add py3-sdk components
            for (int i = 0; i < 3; i++)
            {
                if (isUpdatedLib)
                {
                    // SDK-style Python 3 source, version 1, placed in Python 3 components on the
                    // fourth row.
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent_Updated(targetDoc, py3_sdk_CodeVersions[0], "", "test connection string", null, out compInstanceGuid, py3CompName, ContentFormat.Python3, null, $"py3-sdk-{i}", 100 + (i * 200), step1StartY);
                }
                else
                {
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent(targetDoc, py3_sdk_CodeVersions[0], "", "test connection string", null, out compInstanceGuid, "RhinoCodePluginGH", py3CompName, null, ContentFormat.Python3, null, $"py3-sdk-{i}", 100 + (i * 200), step1StartY);
                }

                compInstanceGuids.Add(compInstanceGuid.Value);
                sourceCodeToPublishListStep1.Add(py3_sdk_CodeVersions[0]);
            }

            // Redraws the canvas so the components just added become visible.
            Grasshopper.Instances.ActiveCanvas.Refresh();

            // Walks all twelve GUIDs in creation order: py2-simple 0 to 2, then py3-simple,
            // py2-sdk and py3-sdk.
            for (int i = 0; i < compInstanceGuids.Count; i++)
            {
                // Looks the component up again by GUID. The cast assumes the object found is a
                // GH_Component.
                GH_Component compInstance = (GH_Component)targetDoc.FindObject(compInstanceGuids[i], true);

                ContentFormat contentFormat = compInstance.GetContentFormat();

                // Builds the text the library would publish for this component.
                string publishedPySourceCode = ScriptComponentUtilities.CreatePythonSourceCodeToPublish_r8(compInstance, contentFormat);

                // Spaces, carriage returns and line feeds are removed from both sides before
                // comparing, so only differences in other characters count. A mismatch is logged
                // with its index and does not stop the loop.
                if (!sourceCodeToPublishListStep1[i].Replace(" ", "").Replace("\r", "").Replace("\n", "").Eq(publishedPySourceCode.Replace(" ", "").Replace("\r", "").Replace("\n", "")))
                    logger?.Log("Step1: the published code differs from the expected source", "index", i);
            }
        }

        /// <summary>
        /// Second canvas step. It moves instances 1 and 2 of each family to version 2 and verifies
        /// those eight components; instance 0 keeps version 1.
        /// </summary>
        public static void Step2(IFileLogger logger)
        {
            if (Extensions.EnsureGrasshopperPluginLoaded("RhinoCodePluginGH", logger).Item1 == null) { return; }

            // Set by each update call and read right after it; the variable is shared across all
            // four loops.
            Guid? compInstanceGuid = null;

            GH_Document targetDoc = Grasshopper.Instances.ActiveCanvas.Document;

            List<Guid> compInstanceGuids = new List<Guid>();
            List<string> sourceCodeToPublishList = new List<string>();

            {
                // Starting at 1 leaves py2-simple-0 untouched, so after this step index 0 holds
                // version 1 and indices 1 and 2 hold version 2.
                for (int i = 1; i < 3; i++)
                {
                    // Finds the component Step1 created by its nickname. FirstOrDefault returns
                    // null if no object has that nickname, for example when Step1 has not been run
                    // on this document.
                    GH_Component comp = (GH_Component)targetDoc.Objects
                        .FirstOrDefault(o => o.NickName.Eq($"py2-simple-{i}")
                                    );

                    if (isUpdatedLib)
                    {
                        // Passes the found component and no component type name, the same pattern
                        // Run_Python_r8 uses for updates.
                        ScriptComponentUtilities.CreateOrUpdateScriptComponent_Updated(targetDoc, py_simple_CodeVersions[1], "", "Step 2 connection string", null, out compInstanceGuid, null, ContentFormat.IronPython, comp);
                    }
                    else
                    {
                        ScriptComponentUtilities.CreateOrUpdateScriptComponent(targetDoc, py_simple_CodeVersions[1], "", "Step 2 connection string", null, out compInstanceGuid, null, null, null, ContentFormat.IronPython, comp);
                    }

                    // Records the GUID reported by the update call, which is the one the check
                    // loop looks up.
                    compInstanceGuids.Add(compInstanceGuid.Value);
                    sourceCodeToPublishList.Add(py_simple_CodeVersions[1]);
                }

                // Same update for the Python 3 simple row, using the same plain source as the
                // IronPython row.
                for (int i = 1; i < 3; i++)
                {
                    GH_Component comp = (GH_Component)targetDoc.Objects
                        .FirstOrDefault(o => o.NickName.Eq($"py3-simple-{i}")
                                    );

                    if (isUpdatedLib)
                    {
                        ScriptComponentUtilities.CreateOrUpdateScriptComponent_Updated(targetDoc, py_simple_CodeVersions[1], "", "Step 2 connection string", null, out compInstanceGuid, null, ContentFormat.Python3, comp);
                    }
                    else
                    {
                        ScriptComponentUtilities.CreateOrUpdateScriptComponent(targetDoc, py_simple_CodeVersions[1], "", "Step 2 connection string", null, out compInstanceGuid, null, null, null, ContentFormat.Python3, comp);
                    }

                    compInstanceGuids.Add(compInstanceGuid.Value);
                    sourceCodeToPublishList.Add(py_simple_CodeVersions[1]);
                }

                // Updates the SDK-style Python 2 components to their second version.
                for (int i = 1; i < 3; i++)
                {
                    GH_Component comp = (GH_Component)targetDoc.Objects
                        .FirstOrDefault(o => o.NickName.Eq($"py2-sdk-{i}")
                                    );

                    if (isUpdatedLib)
                    {
                        ScriptComponentUtilities.CreateOrUpdateScriptComponent_Updated(targetDoc, py2_sdk_CodeVersions[1], "", "Step 2 connection string", null, out compInstanceGuid, null, ContentFormat.IronPython, comp);
                    }
                    else
                    {
                        ScriptComponentUtilities.CreateOrUpdateScriptComponent(targetDoc, py2_sdk_CodeVersions[1], "", "Step 2 connection string", null, out compInstanceGuid, null, null, null, ContentFormat.IronPython, comp);
                    }

                    compInstanceGuids.Add(compInstanceGuid.Value);
                    sourceCodeToPublishList.Add(py2_sdk_CodeVersions[1]);
                }

                // Updates the SDK-style Python 3 components to their second version.
                for (int i = 1; i < 3; i++)
                {
                    GH_Component comp = (GH_Component)targetDoc.Objects
                        .FirstOrDefault(o => o.NickName.Equals($"py3-sdk-{i}"));

                    if (isUpdatedLib)
                    {
                        ScriptComponentUtilities.CreateOrUpdateScriptComponent_Updated(targetDoc, py3_sdk_CodeVersions[1], "", "Step 2 connection string", null, out compInstanceGuid, null, ContentFormat.Python3, comp);
                    }
                    else
                    {
                        ScriptComponentUtilities.CreateOrUpdateScriptComponent(targetDoc, py3_sdk_CodeVersions[1], "", "Step 2 connection string", null, out compInstanceGuid, null, null, null, ContentFormat.Python3, comp);
                    }

                    compInstanceGuids.Add(compInstanceGuid.Value);
                    sourceCodeToPublishList.Add(py3_sdk_CodeVersions[1]);
                }
            }

            Grasshopper.Instances.ActiveCanvas.Refresh();

            // Checks the eight updated components in update order: two of each family, in the same
            // order as the loops above.
            for (int i = 0; i < compInstanceGuids.Count; i++)
            {
                GH_Component compInstance = (GH_Component)targetDoc.FindObject(compInstanceGuids[i], true);

                ContentFormat contentFormat = compInstance.GetContentFormat();

                string publishedPySourceCode = ScriptComponentUtilities.CreatePythonSourceCodeToPublish_r8(compInstance, contentFormat);

                // Same whitespace-insensitive comparison as in Step1, against version 2 of each
                // source.
                if (!sourceCodeToPublishList[i].Replace(" ", "").Replace("\r", "").Replace("\n", "").Eq(publishedPySourceCode.Replace(" ", "").Replace("\r", "").Replace("\n", "")))
                    logger?.Log("Step2: the published code differs from the expected source", "index", i);
            }
        }

        /// <summary>
        /// Third canvas step. It moves only instance 2 of each family from version 2 to version 3
        /// and verifies those four components. After it runs, each family holds versions 1, 2 and 3
        /// at indices 0, 1 and 2.
        /// </summary>
        public static void Step3(IFileLogger logger)
        {
            if (Extensions.EnsureGrasshopperPluginLoaded("RhinoCodePluginGH", logger).Item1 == null) { return; }

            GH_Document targetDoc = Grasshopper.Instances.ActiveCanvas.Document;
            
            List<string> sourceCodeToPublishList = new List<string>();
            Guid? compInstanceGuid = null;
            
            List<Guid> compInstanceGuids = new List<Guid>();

            // Runs the preparation routine on the simple version 3 source and writes its result to
            // the out variable. The update calls below pass py_simple_CodeVersions[2] as given.
            ScriptComponentUtilities.PreparePythonSourceCodeForScriptComponent(py_simple_CodeVersions[2], out string py_simple_v3_Change3_ForCsScriptComponent);

            {
                // The {2} inside the interpolated string produces the nickname py2-simple-2.
                GH_Component comp = (GH_Component)targetDoc.Objects
                    .FirstOrDefault(o => o.NickName.Eq($"py2-simple-{2}")
                                );

                if (isUpdatedLib)
                {
                    // Update arguments follow the same pattern as in Step2, with version 3 and a
                    // different connection string.
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent_Updated(targetDoc, py_simple_CodeVersions[2], "", "Step 3 connection string", null, out compInstanceGuid, null, ContentFormat.IronPython, comp);
                }
                else
                {
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent(targetDoc, py_simple_CodeVersions[2], "", "Step 3 connection string", null, out compInstanceGuid, null, null, null, ContentFormat.IronPython, comp);
                }

                compInstanceGuids.Add(compInstanceGuid.Value);
                sourceCodeToPublishList.Add(py_simple_CodeVersions[2]);
            }

            {
                // Same update for the Python 3 simple component at index 2.
                GH_Component comp = (GH_Component)targetDoc.Objects
                    .FirstOrDefault(o => o.NickName.Eq($"py3-simple-{2}")
                                );

                if (isUpdatedLib)
                {
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent_Updated(targetDoc, py_simple_CodeVersions[2], "", "Step 3 connection string", null, out compInstanceGuid, null, ContentFormat.Python3, comp);
                }
                else
                {
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent(targetDoc, py_simple_CodeVersions[2], "", "Step 3 connection string", null, out compInstanceGuid, null, null, null, ContentFormat.Python3, comp);
                }

                compInstanceGuids.Add(compInstanceGuid.Value);
                sourceCodeToPublishList.Add(py_simple_CodeVersions[2]);
            }

            {
                // Moves the SDK-style Python 2 component at index 2 to version 3.
                GH_Component comp = (GH_Component)targetDoc.Objects
                    .FirstOrDefault(o => o.NickName.Eq($"py2-sdk-{2}")
                                );

                if (isUpdatedLib)
                {
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent_Updated(targetDoc, py2_sdk_CodeVersions[2], "", "Step 3 connection string", null, out compInstanceGuid, null, ContentFormat.IronPython, comp);
                }
                else
                {
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent(targetDoc, py2_sdk_CodeVersions[2], "", "Step 3 connection string", null, out compInstanceGuid, null, null, null, ContentFormat.IronPython, comp);
                }

                compInstanceGuids.Add(compInstanceGuid.Value);
                sourceCodeToPublishList.Add(py2_sdk_CodeVersions[2]);
            }

            {
                // Moves the SDK-style Python 3 component at index 2 to version 3.
                GH_Component comp = (GH_Component)targetDoc.Objects
                    .FirstOrDefault(o => o.NickName.Eq($"py3-sdk-{2}")
                                );

                if (isUpdatedLib)
                {
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent_Updated(targetDoc, py3_sdk_CodeVersions[2], "", "Step 3 connection string", null, out compInstanceGuid, null, ContentFormat.Python3, comp);
                }
                else
                {
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent(targetDoc, py3_sdk_CodeVersions[2], "", "Step 3 connection string", null, out compInstanceGuid, null, null, null, ContentFormat.Python3, comp);
                }

                compInstanceGuids.Add(compInstanceGuid.Value);
                sourceCodeToPublishList.Add(py3_sdk_CodeVersions[2]);
            }

            Grasshopper.Instances.ActiveCanvas.Refresh();

            // Verifies the four components in the order py2-simple, py3-simple, py2-sdk, py3-sdk.
            for (int i = 0; i < compInstanceGuids.Count; i++)
            {
                GH_Component compInstance = (GH_Component)targetDoc.FindObject(compInstanceGuids[i], true);

                ContentFormat contentFormat = compInstance.GetContentFormat();

                string publishedPySourceCode = ScriptComponentUtilities.CreatePythonSourceCodeToPublish_r8(compInstance, contentFormat);

                // Each component is compared against version 3 of its own family.
                if (!sourceCodeToPublishList[i].Replace(" ", "").Replace("\r", "").Replace("\n", "").Eq(publishedPySourceCode.Replace(" ", "").Replace("\r", "").Replace("\n", "")))
                    logger?.Log("Step3: the published code differs from the expected source", "index", i);
            }
        }


        /// <summary>
        /// Runs the full create-update-verify cycle for one Python family and component type in the
        /// given document. It creates three components at version 1, updates indices 1 and 2 to
        /// version 2, updates index 2 again to version 3, saves, and checks that published code i
        /// equals pyCodeVersions[i].
        /// </summary>
        public static void Run_Python_r8(string[] pyCodeVersions, GH_Document newDoc, string compName, float y, string baseNickName, IFileLogger logger)
        {
            string grasshopperPluginVersionId = "RhinoCodePluginGH";
            // This local hides the static outputPath, so every call saves the document here; later
            // calls overwrite the file written by earlier ones.
            string outputPath = @"C:\Temp\ScriptComponents_Output.gh";

            if (Extensions.EnsureGrasshopperPluginLoaded(grasshopperPluginVersionId, logger).Item1 == null) { return; }

            List<GH_Component> components = new List<GH_Component>();
            List<Guid> compInstanceGuids = new List<Guid>();

            for (int i = 0; i < 3; i++)
            {
                // The ContentFormat is chosen by comparing compName with py2CompName: IronPython
                // if they match, Python3 for any other name. The nickname argument is null, and
                // components are spaced 200 units apart on x.
                Tuple<bool, string> ccsc_result = ScriptComponentUtilities.CreateOrUpdateScriptComponent(newDoc, pyCodeVersions[0], "", "test connection string", null, out var compInstanceGuid, grasshopperPluginVersionId, compName, null, (compName == py2CompName ? ContentFormat.IronPython : ContentFormat.Python3), null,
                    null, 100 + i * 200, 100);

                // Recorded before the success check, so a failed creation that still returns a
                // GUID keeps its index.
                compInstanceGuids.Add(compInstanceGuid.Value);

                if (ccsc_result?.Item1 != true) { continue; }
            }

            // Only indices 1 and 2 move to version 2; index 0 stays at version 1.
            for (int i = 1; i < 3; i++)
            {
                // Takes the GUID recorded at creation, so the update is applied to the same
                // component.
                var comp = (GH_Component)newDoc.FindObject(compInstanceGuids[i], true);

                var updateResult = ScriptComponentUtilities.CreateOrUpdateScriptComponent(newDoc, pyCodeVersions[1], "", "v2 conn string", null, out var _, null, null, null, (compName == py2CompName ? ContentFormat.IronPython : ContentFormat.Python3), comp);

                if (updateResult?.Item1 != true) { continue; }
            }

            // Index 2 is updated a second time, so it ends at version 3. The three components then
            // hold versions 1, 2 and 3, matching pyCodeVersions by index.
            var comp2 = (GH_Component)newDoc.FindObject(compInstanceGuids[2], true);

            var r8_v3_Result = ScriptComponentUtilities.CreateOrUpdateScriptComponent(newDoc, pyCodeVersions[2], "", "v3 conn string", null, out var _, null, null, null, (compName == py2CompName ? ContentFormat.IronPython : ContentFormat.Python3), comp2);

            if (r8_v3_Result?.Item1 != true) { }

            GH_DocumentIO documentIO = new GH_DocumentIO(newDoc);

            // The document is saved before verification, so the file on disk reflects the updates
            // even if a check fails.
            documentIO.SaveQuiet(outputPath);

            for (int i = 0; i < 3; i++)
            {
                // The same ContentFormat rule as in creation is applied when building the
                // published code.
                string publishedPythonSourceCode = ScriptComponentUtilities.CreatePythonSourceCodeToPublish_r8((GH_Component)newDoc.FindObject(compInstanceGuids[i], true), (compName == py2CompName ? ContentFormat.IronPython : ContentFormat.Python3));

                string expectedPyCode = pyCodeVersions[i];

                // Removes spaces and complete \r\n pairs before comparing. For example, the
                // expected index 1 text is py_v2 and is compared with what the component at index
                // 1 publishes.
                if (!expectedPyCode.Replace(" ", "").Replace("\r\n", "").Eq(publishedPythonSourceCode.Replace(" ", "").Replace("\r\n", "")))
                    logger?.Log("Run_Python_r8: the published code differs from the expected source", "index", i);
            }
        }

        /// <summary>
        /// The C# counterpart of Run_Python_r8. It creates three C# script components from locally
        /// defined sources, applies the same 1, 2, 3 version updates, saves the document, and
        /// verifies the published C# code by index.
        /// </summary>
        public static void Run_CSharp_r8(IFileLogger logger)
        {
            string grasshopperPluginVersionId = "RhinoCodePluginGH";
            // The C# component type name comes from ScriptComponentUtilities rather than from this
            // class.
            string compTypeName = ScriptComponentUtilities.csR8CompName;
            // The same path Run_Python_r8 saves to, so whichever method runs last leaves its
            // document there.
            string outputPath = @"C:\Temp\ScriptComponents_Output.gh";

            if (Extensions.EnsureGrasshopperPluginLoaded(grasshopperPluginVersionId, logger).Item1 == null) { return; }

            // This local cs_v1 hides the static field of the same name. Its header lines give only
            // attributes, with no type or access, and its class is Script_Instance_test_slug with
            // no base class.
            string cs_v1 = @"
// @GHInput: x [Default=Branch{0}:[10,20]|Branch{1}:[30]]
// @GHInput: y [Reverse=true; Default=[40,50]]

// #r ""nuget: Microsoft.Extensions.Http""
// #r ""C:\_Workspace\Repo\definition-library\src\DefinitionLibrary\bin\Release\net48\Newtonsoft.Json.dll""

using System.Linq;

public class Script_Instance_test_slug
{
    public void RunScript(
        DataTree<int> x, 
        List<double> y, 
        string z, 
        ref object A, 
        ref object B
    )
    {
        // For demonstration, simply pass x and y to A and B, respectively
        A = x;
        B = y;
    }
}

void MethodOne(int u)
{
    u = 1;
}

void MethodTwo()
{
    // Some other code here
}
";

            // Version 2 has no header lines at all and drops input x and output B.
            string cs_v2 = @"
public class Script_Instance_test_slug
{
    public void RunScript(
        List<double> y, 
        string z, 
        ref object A
    )
    {
        // For demonstration, simply pass y to A
        A = y;
    }
}

void MethodOne(int u)
{
  u = 1;
}
";

            // Version 3 is the only C# source with an output attribute, Flatten=true on B,
            // alongside an item default of 5 for x.
            string cs_v3 = @"
// @GHInput: x [Default=5]
// @GHInput: y [Reverse=true; Default=[40.5,50.5]]
// @GHOutput: B [Flatten=true]

// #r ""nuget: Microsoft.Extensions.Http""

using System.Linq;

public class Script_Instance_test_slug
{
    public void RunScript(
        int x, 
        List<double> y, 
        string z, 
        ref object A, 
        ref object B
    )
    {
        // For demonstration, simply pass x and y to A and B, respectively
        A = x;
        B = y;
    }
}

void MethodOne(int u)
{
  u = 1;
}

void MethodTwo()
{
    // Some other code here
}
";

            // The array index is the version number minus one, as in the Python families.
            string[] cs_CodeVersions = new[] { cs_v1, cs_v2, cs_v3 };

            GH_Document newDoc = new GH_Document();

            List<GH_Component> components = new List<GH_Component>();
            List<Guid> compInstanceGuids = new List<Guid>();

            for (int i = 0; i < 3; i++)
            {
                // Every component is created with ContentFormat.CSharp and no nickname, on the row
                // at y = 100.
                Tuple<bool, string> ccsc_result = ScriptComponentUtilities.CreateOrUpdateScriptComponent(newDoc, cs_CodeVersions[0], "", "test connection string", null, out var compInstanceGuid, grasshopperPluginVersionId, compTypeName, null, ContentFormat.CSharp, null,
                null, 100 + i * 200, 100);

                compInstanceGuids.Add(compInstanceGuid.Value);

                if (ccsc_result?.Item1 != true) { continue; }
            }

            // Indices 1 and 2 move to version 2, and index 0 keeps version 1.
            for (int i = 1; i < 3; i++)
            {
                var comp = (GH_Component)newDoc.FindObject(compInstanceGuids[i], true);

                var updateResult = ScriptComponentUtilities.CreateOrUpdateScriptComponent(newDoc, cs_CodeVersions[1], "", "v2 conn string", null, out var _, null, null, null, ContentFormat.CSharp, comp);

                if (updateResult?.Item1 != true) { continue; }
            }

            // Index 2 moves on to version 3, so the three components end at versions 1, 2 and 3.
            var comp2 = (GH_Component)newDoc.FindObject(compInstanceGuids[2], true);

            var r8_v3_Result = ScriptComponentUtilities.CreateOrUpdateScriptComponent(newDoc, cs_CodeVersions[2], "", "v3 conn string", null, out var _, null, null, null, ContentFormat.CSharp, comp2);

            if (r8_v3_Result?.Item1 != true) { }

            GH_DocumentIO documentIO = new GH_DocumentIO(newDoc);

            documentIO.SaveQuiet(outputPath);

            for (int i = 0; i < 3; i++)
            {
                // Publishing is called with test-slug and a null last argument. The expected
                // sources declare class Script_Instance_test_slug, so a match depends on the
                // published text containing that same class name.
                string publishedPythonSourceCode = ScriptComponentUtilities.CreateCSharpSourceCodeToPublish_r8((GH_Component)newDoc.FindObject(compInstanceGuids[i], true), "test-slug", null);

                string expectedPyCode = cs_CodeVersions[i];

                // Same comparison as in Run_Python_r8: spaces and \r\n pairs are removed from both
                // texts, and a mismatch is logged with its index.
                if (!expectedPyCode.Replace(" ", "").Replace("\r\n", "").Eq(publishedPythonSourceCode.Replace(" ", "").Replace("\r\n", "")))
                    logger?.Log("Run_CSharp_r8: the published code differs from the expected source", "index", i);
            }
        }
    }
}
