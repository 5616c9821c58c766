/*
 * Finds, loads and creates every ITracker implementation it can reach. LoadImplementations finds
 * the loaded assembly whose full name contains "DefinitionLibrary" and uses that assembly's
 * directory as the anchor. It first creates trackers from assemblies already loaded from that
 * directory. It then loads, with LoadFrom, each dll in the anchor directory or the plugin
 * directory whose file name matches no loaded assembly, and creates trackers from those too.
 * Instantiate relies on GetTypesWithInterface, which relies on GetLoadableTypes, and each step
 * swallows its failures, so the result holds only what could be created and may be empty.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace DefinitionLibrary.Tracking
{
    public static class InterfaceLoader
    {
        /// <summary>
        /// relativePluginPath is resolved against the anchor directory, so an anchor in C:\p\lib
        /// with "..\plugins" gives C:\p\plugins.
        /// </summary>
        public static IEnumerable<T> LoadImplementations<T>(string relativePluginPath, IFileLogger logger)
        {
            // search for all dlls that implement ITracker, next to the plugin and in the relative plugin path
            var outList = new List<T>();

            // Dynamic assemblies are excluded because reading Location on them throws
            // NotSupportedException.
            var allLoadedAssemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic);

            var allLoadedAssembliesFn = allLoadedAssemblies.Select(a => a.GetName().Name).ToList();
            // These file names drive the check at the loading loop that keeps already-loaded dlls
            // from being loaded a second time.
            var allLoadedAssembliesFnDotExtension = allLoadedAssemblies.Select(a => Path.GetFileName(a.Location)).ToList();

            // Contains is case-sensitive, and the first match in AppDomain order wins.
            var firstPlugin = allLoadedAssemblies.FirstOrDefault(a => a.FullName.Contains("DefinitionLibrary"));
            if(firstPlugin == default || string.IsNullOrEmpty(firstPlugin.Location))
                return outList;

            var firstPluginDllLocation = Path.GetDirectoryName(firstPlugin?.Location);

            
            // GetFullPath collapses ".." segments, so the path can point outside the anchor
            // directory.
            var plugins = Path.GetFullPath(Path.Combine(firstPluginDllLocation, relativePluginPath));

            string[] potentialDlls = new string[]
            {
                firstPluginDllLocation,
                plugins
            };

            var assemblies = new List<Assembly>();

            // GetFiles without a SearchOption lists only the top level of each existing directory.
            var dllsToLoad = potentialDlls.Where(d => Directory.Exists(d)).SelectMany(d => Directory.GetFiles(d, "*.dll"))?.ToList();

            // Returning here also skips the already-loaded assemblies, so with no dll files the
            // result is empty.
            if (dllsToLoad == default || !dllsToLoad.Any())
                return outList;

            // instantiate all the trackers?
            outList.AddRange(Instantiate<T>(allLoadedAssemblies.Where(a => !string.IsNullOrEmpty(a?.Location) && Shared.Extensions.Eq(Path.GetDirectoryName(a.Location), firstPluginDllLocation))));

            var names = new List<string>();
            foreach (var potentialDll in dllsToLoad)
            {
                var name = Path.GetFileName(potentialDll);
                // The match is on file name only and ignores case, so any dll whose name equals a
                // loaded assembly's file name is skipped, whatever folder that assembly came from.
                if (!allLoadedAssembliesFnDotExtension.Any(lfn => lfn.Equals(name, StringComparison.InvariantCultureIgnoreCase)))
                    names.Add(potentialDll);
            }
            foreach (var name in names)
            {
                Assembly asm = null;
                try
                {
                    // Native or unreadable dlls throw, for example BadImageFormatException, and
                    // the empty catch skips them.
                    asm = Assembly.LoadFrom(name);
                    if (asm == default)
                        continue;

                    assemblies.Add(asm);
                }
                catch
                {
                }
            }



            // instantiate all the trackers?
            outList.AddRange(Instantiate<T>(assemblies));

            return outList;
        }

        /// <summary>
        /// Selects types by ITracker, builds each with its parameterless constructor and casts it
        /// to T; a type whose construction or cast throws is left out.
        /// </summary>
        private static List<T> Instantiate<T>(IEnumerable<Assembly> assemblies)
        {
            var outList = new List<T>();

            foreach (var asm in assemblies.Safe())
            {
                try
                {
                    var impTypes = asm?.GetTypesWithInterface<ITracker>();
                    if (impTypes == default || !impTypes.Any())
                        continue;

                    foreach (var type in impTypes)
                    {
                        try
                        {
                            var implementation = (T)Activator.CreateInstance(type);
                            outList.Add(implementation);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            return outList;

        }

        /// <summary>
        /// Matches by case-insensitive FullName rather than type identity, so the same interface
        /// from another loaded copy of its assembly still counts. Interfaces that extend ITracker
        /// also match; Activator then throws on them and Instantiate drops them. Returns null when
        /// the assembly's types can't be read.
        /// </summary>
        public static IEnumerable<Type> GetTypesWithInterface<T>(this Assembly asm)
        {
            var it = typeof(T);
            var types = asm.GetLoadableTypes();
            if (types == default)
                return default;

            var typesWithTypeAsInterface = new List<Type>();
            foreach (var type in types)
            {
                var allInterfaces = type.GetInterfaces()?.Where(i => i != default && !(string.IsNullOrEmpty(i.FullName)));
                if (allInterfaces == default)
                    continue;

                if (allInterfaces.Any(i => i.FullName.Equals(it.FullName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    typesWithTypeAsInterface.Add(type);
                }
            }
            return typesWithTypeAsInterface;
        }

        /// <summary>
        /// GetTypes throws if any single type fails to load, and the catch then turns the whole
        /// assembly into null rather than a partial list.
        /// </summary>
        public static IEnumerable<Type> GetLoadableTypes(this Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException("assembly");
            
            try
            {
                return assembly.GetTypes();
            }
            catch
            {
                // quite possible the assembly has a dependency outside of this file, and we don't have it
                return default;
            }
        }
    }
}
