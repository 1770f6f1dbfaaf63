/*
 * Supplies assemblies that the runtime cannot find by loading them from this executable's
 * embedded, deflate-compressed resources. Attach hooks ResolveAssembly onto
 * AppDomain.AssemblyResolve, at most once. On each request it checks a cache of names that already
 * failed, then assemblies already loaded, then the name-to-resource table built by the static
 * constructor, loading a symbol file when one is listed. The tables are static and shared; only
 * nullCache changes after startup, and it is guarded by nullCacheLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        static object nullCacheLock;
        /// <summary>
        /// Full requested names that could not be resolved from resources, so repeat requests
        /// return null at once.
        /// </summary>
        static Dictionary<string, bool> nullCache;
        /// <summary>
        /// Keys are lowercased simple names, optionally prefixed by culture, and values are
        /// manifest resource names.
        /// </summary>
        static Dictionary<string, string> assemblyNames;
        static Dictionary<string, string> symbolNames;

        static AssemblyLoader()
        {
            nullCacheLock = new object();
            nullCache = new Dictionary<string, bool>();
            assemblyNames = new Dictionary<string, string>();
            symbolNames = new Dictionary<string, string>();

            // Keys must be lowercase, because ReadFromEmbeddedResources lowercases the requested
            // name before looking it up.
            assemblyNames.Add("commandline", "costura.commandline.dll.compressed");
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            symbolNames.Add("costura", "costura.costura.pdb.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("system.diagnostics.diagnosticsource", "costura.system.diagnostics.diagnosticsource.dll.compressed");
        }

        /// <summary>
        /// A null culture and the invariant culture both give the empty string, so the two compare
        /// as equal in ReadExistingAssembly.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Matches on simple name and culture only, ignoring case, version and public key, and
        /// returns the first loaded assembly that fits.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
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

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        static Stream LoadStream(string fullName)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();

            // A resource ending in ".compressed" is inflated fully into memory. The memory
            // stream's position is reset to 0 so that ReadStream starts at the first byte, not at
            // the end.
            if (fullName.EndsWith(".compressed"))
            {
                using (var arrStream = thisAssembly.GetManifestResourceStream(fullName))
                using (var zStream = new DeflateStream(arrStream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(zStream, memStream);
                    memStream.Position = 0;

                    return memStream;
                }
            }

            return thisAssembly.GetManifestResourceStream(fullName);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;

            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// The buffer is sized to the whole stream length and filled by one Read call.
        /// </summary>
        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // For example, a request for "Newtonsoft.Json, Culture=neutral" becomes
            // "newtonsoft.json" and maps to "costura.newtonsoft.json.dll.compressed". A request
            // with culture "de" becomes "de.newtonsoft.json", which has no entry, so null is
            // returned.
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(stream);
            }

            // Only names with a symbols entry, here "costura", are loaded together with their PDB
            // data.
            using (var stream = LoadStream(symbolNames, assemblyName))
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
            // The lock only guards the dictionary access; the resolution itself runs outside it,
            // so two threads may resolve the same name at once.
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);

            var existing = ReadExistingAssembly(requestedAssemblyName);
            if (existing != null)
            {
                return existing;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // The failure is recorded before the fallback load below, so a nested resolve
                    // event for the same name returns null immediately instead of recursing.
                    nullCache[e.Name] = true;
                }

                // Only retargetable references fall back to the runtime's normal Assembly.Load;
                // the name stays in nullCache even when that load succeeds.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        static int isAttached;

        public static void Attach()
        {
            // Interlocked.Exchange sets the flag and returns its old value atomically, so
            // concurrent or repeated calls add the handler only once.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            var currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
