/*
 * Resolves assemblies the runtime cannot find by loading them from resources named "costura.*"
 * that are embedded in the executing assembly. The static constructor maps each resource to a
 * lookup key before any resolve runs. ResolveAssembly checks a cache of earlier misses first, then
 * the assemblies already loaded, and then the embedded resources. It caches every miss. Compressed
 * resources are inflated with Deflate into memory, and symbol data is loaded along with the
 * assembly when a matching ".pdb" resource exists. The module initializer subscribes the handler
 * to AssemblyResolve, and Attach lets only its first call do so.
 */
namespace Costura
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Threading;

    static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because AssemblyResolve can be raised on several threads. The two name
        /// maps are written only in the static constructor and are only read afterwards.
        /// </summary>
        static object nullCacheLock = new object();
        /// <summary>
        /// Keys are the full requested display names that found no embedded resource. The value is
        /// never read, because only the presence of a key matters.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Values are full resource names, so LoadStream can tell from the ".compressed" ending
        /// whether the bytes must be inflated. For example, "costura.foo.dll.compressed" is stored
        /// under the key "foo".
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Fills the name maps from this assembly's resources: "costura.<name>.dll" goes into
        /// assemblyNames and "costura.<name>.pdb" into symbolNames under "<name>", either one
        /// optionally ending in ".compressed".
        /// </summary>
        static AssemblyLoader()
        {
            foreach (var resourceName in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                if (!resourceName.StartsWith("costura."))
                {
                    continue;
                }
                var name = resourceName.Substring("costura.".Length);
                // ".compressed" is stripped before the extension test, so "x.dll.compressed" is
                // still recognised as a ".dll". Resources ending in neither extension are ignored,
                // and a later resource with the same key overwrites an earlier one.
                if (name.EndsWith(".compressed"))
                {
                    name = name.Substring(0, name.Length - ".compressed".Length);
                }
                if (name.EndsWith(".dll"))
                {
                    assemblyNames[name.Substring(0, name.Length - 4)] = resourceName;
                }
                else if (name.EndsWith(".pdb"))
                {
                    symbolNames[name.Substring(0, name.Length - 4)] = resourceName;
                }
            }
        }

        /// <summary>
        /// A null culture maps to "", which is also the invariant culture's Name. A neutral request
        /// therefore matches an assembly that has either one.
        /// </summary>
        static string CultureToString(System.Globalization.CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Compares only the simple name and the culture name, ignoring case, so a loaded assembly
        /// of any version or public key is returned. Returns the first match in load order, or null
        /// if there is none.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in currentAssemblies)
            {
                var assemblyName = assembly.GetName();

                if (String.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    String.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            // Copies in 81920-byte chunks until Read returns 0 at the end of the source.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }


        static Stream LoadStream(string fullname)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            // The compressed case is inflated fully into a rewound MemoryStream, for two reasons.
            // Both source streams are disposed when the using blocks end. ReadStream also needs
            // Length, which a DeflateStream does not support.
            if (fullname.EndsWith(".compressed"))
            {
                using (var stream = executingAssembly.GetManifestResourceStream(fullname))
                using (var compressStream = new System.IO.Compression.DeflateStream(stream, System.IO.Compression.CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(compressStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }
            return executingAssembly.GetManifestResourceStream(fullname);
        }


        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            // Returns null when the name has no entry, which ReadFromEmbeddedResources treats as
            // "not embedded".
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            // Sizes the buffer from Length, which both MemoryStream and manifest resource streams
            // provide.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }


        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var name = requestedAssemblyName.Name.ToLowerInvariant();
            // Satellite assemblies are keyed with a culture prefix. For example, "Foo" with
            // culture "de-DE" is looked up as "de-DE.foo", which matches a resource named
            // "costura.de-DE.foo.dll".
            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = requestedAssemblyName.CultureInfo.Name + "." + name;
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, name))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }
            // Symbols are optional. When a ".pdb" resource with the same key exists, it is passed
            // along to Assembly.Load.
            using (var stream = LoadStream(symbolNames, name))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }
            return Assembly.Load(assemblyData);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                // Keyed on the full display name, so a name that failed once returns null at once
                // on every later request.
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);

            // Reusing a loaded assembly avoids loading the embedded bytes again, since each
            // Assembly.Load(byte[]) call produces a separate assembly.
            var existingAssembly = ReadExistingAssembly(requestedAssemblyName);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // The miss is cached before the retargetable fallback runs. A later request
                    // for the same name therefore returns null without calling Assembly.Load
                    // again.
                    nullCache[e.Name] = true;
                }
                if (requestedAssemblyName.Flags == AssemblyNameFlags.Retargetable)
                {
                    // This is needed to load retargetable assemblies
                    return Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        /// <summary>
        /// Stays 0 until Attach first runs. Interlocked.Exchange sets it to 1 and returns the old
        /// value, so only one caller subscribes, even when calls run concurrently.
        /// </summary>
        static int isAttached;

        public static void Attach()
        {
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}

/// <summary>
/// Attaches the loader when the plug-in assembly is first used, before any of its dependencies is needed.
/// </summary>
static class ModuleInitializer
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize()
    {
        Costura.AssemblyLoader.Attach();
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared here because net48 lacks it; the compiler only needs the name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

internal class ProcessedByFody
{
    internal const string FodyVersion = "2.1.3";
    internal const string Costura = "1.6.2.0";
}
