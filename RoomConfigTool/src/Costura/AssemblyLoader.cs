/*
 * Resolves assemblies the runtime cannot find by serving them from resources embedded in the
 * executing assembly, and extracts native libraries from those resources to a temp folder before
 * loading them. Attach runs once: it builds the temp folder path from a fixed hash, writes and
 * loads the preload list for the current bitness under a cross-process mutex, then hooks
 * ResolveAssembly to AppDomain.AssemblyResolve. Each resolve tries, in order, an assembly already
 * loaded in the domain, a file in the temp folder and an embedded resource, and remembers names
 * that none of these produced. The static constructor fills the resource-name maps and the preload
 * list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Full names whose resolution failed once; later requests for the same name return null at
        /// once without searching again. Every access takes nullCacheLock because AssemblyResolve
        /// can be raised on several threads.
        /// </summary>
        static object nullCacheLock = new object();
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        [SuppressMessage("Microsoft.Security", "CA2102:CatchNonClsCompliantExceptionsInGeneralHandlers")]
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFrom")]
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.Load")]
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            // Parsing the full name gives the simple name, culture and flags that the three
            // lookups match on.
            var requestedAssemblyName = new AssemblyName(e.Name);

            Assembly assembly;
            assembly = ReadExistingAssembly(requestedAssemblyName);
            if (assembly != null)
            {
                return assembly;
            }
            assembly = ReadFromDiskCache(tempBasePath, requestedAssemblyName);
            if (assembly != null)
            {
                return assembly;
            }
            // Embedded resources come last, so an assembly already in the domain or already on
            // disk is preferred over a fresh copy from memory.
            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);

            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // The failure is recorded before the Retargetable fallback, so if the
                    // Assembly.Load below raises AssemblyResolve again for the same name, the
                    // nested call finds it cached and returns null instead of recursing.
                    nullCache[e.Name] = true;
                }
                // Only Retargetable names get one more try through the normal loader; all others
                // return null.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }
            return assembly;
        }

        /// <summary>
        /// A null culture maps to the empty string, which is also the invariant culture's name, so
        /// the two compare equal.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", MessageId = "System.Exception")]
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var assemblyName = assembly.GetName();
                // Only simple name and culture are compared, ignoring case; version and public key
                // are not, so any loaded assembly with a matching name and culture is returned
                // whatever its version.
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFrom")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        static Assembly ReadFromDiskCache(string tempBasePath, AssemblyName requestedAssemblyName)
        {
            // Builds the same key as the embedded lookup: lowercase simple name, prefixed with the
            // culture name when there is one, e.g. "Newtonsoft.Json" with culture "fr" gives
            // "fr.newtonsoft.json".
            var fileName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                fileName = requestedAssemblyName.CultureInfo.Name + "." + fileName;
            }
            var arch = (IntPtr.Size == 8) ? "64" : "32";
            // Search order is tempBasePath\name.dll, then .exe, then the "32" or "64" subfolder
            // for this process's bitness, .dll before .exe; the first file that exists is loaded.
            var dllPath = Path.Combine(tempBasePath, fileName + ".dll");
            if (File.Exists(dllPath))
            {
                return Assembly.LoadFile(dllPath);
            }
            var exePath = Path.ChangeExtension(dllPath, "exe");
            if (File.Exists(exePath))
            {
                return Assembly.LoadFile(exePath);
            }
            var dllArchPath = Path.Combine(Path.Combine(tempBasePath, arch), fileName + ".dll");
            if (File.Exists(dllArchPath))
            {
                return Assembly.LoadFile(dllArchPath);
            }
            var exeArchPath = Path.ChangeExtension(dllArchPath, "exe");
            if (File.Exists(exeArchPath))
            {
                return Assembly.LoadFile(exeArchPath);
            }
            return null;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            // Copies in 81920-byte chunks until Read returns 0, the end of the source stream.
            var buffer = new byte[81920];

            int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, count);
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
        static Stream LoadStream(string fullName)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();
            // Resources ending ".compressed" are deflate data; they are inflated fully into memory
            // and rewound so the caller gets a seekable stream with a known Length, which
            // ReadStream needs and a DeflateStream cannot give.
            if (fullName.EndsWith(".compressed"))
            {
                using (var stream = currentAssembly.GetManifestResourceStream(fullName))
                using (var compressStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(compressStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }
            // Uncompressed resources are returned as the raw manifest stream, which is null when
            // no resource has that name.
            return currentAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null when the name has no entry in the map; callers treat null as "not
        /// embedded".
        /// </summary>
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            // The buffer is sized from stream.Length, so the stream must be seekable, which both
            // LoadStream branches give.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        [SuppressMessage("Microsoft.Usage", "CA2202:DoNotDisposeObjectsMultipleTimes")]
        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // For example "Newtonsoft.Json" becomes "newtonsoft.json", which the static
            // constructor maps to "costura.newtonsoft.json.dll.compressed".
            var fileName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                fileName = requestedAssemblyName.CultureInfo.Name + "." + fileName;
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, fileName))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }
            // Symbols are optional; only deviceapidx64 and screenapidx64 have pdb entries, and
            // when one exists the assembly is loaded together with it.
            using (var stream = LoadStream(symbolNames, fileName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }
            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// Set by Attach; ResolveAssembly reads it, and it is only hooked up after Attach sets this
        /// path.
        /// </summary>
        static string tempBasePath;
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Native libraries to extract and load, chosen by process bitness; only the 64-bit list
        /// has an entry.
        /// </summary>
        static List<string> preload32List = new List<string>();
        static List<string> preload64List = new List<string>();

        static void CreateDirectory(string tempBasePath)
        {
            if (!Directory.Exists(tempBasePath))
            {
                Directory.CreateDirectory(tempBasePath);
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.GC.SuppressFinalize")]
        [SuppressMessage("Microsoft.Security", "CA2123:OverrideLinkDemandsShouldBeIdenticalToBase")]
        public static void Attach()
        {
            // Exchange stores 1 and returns the old value, so only the first caller sees 0 and
            // goes on; later calls return at once and the handler is never added twice.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            var hash = "D3F0D725B982608C86E6281DC31247DB";

            // The fixed hash names both this folder, %TEMP%\Costura\<hash>, and the mutex, so
            // processes using the same hash share one extraction folder and take turns writing it.
            tempBasePath = Path.Combine(Path.Combine(Path.GetTempPath(), "Costura"), hash);

            // Try pre-loading before registering the event handler.
            var isX64 = IntPtr.Size == 8;
            // A pointer size of 8 bytes means a 64-bit process.
            var preloadList = isX64 ? preload64List : preload32List;
            PreloadUnmanagedLibraries(hash, tempBasePath, preloadList, checksums);
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        /// <summary>
        /// Maps a resource name to a path relative to tempBasePath, e.g. on 64-bit
        /// "costura64.rennetodx64.dll" drops its first 10 characters ("costura64.") and becomes
        /// "64\rennetodx64.dll", while a plain "costura." name loses its 8-character prefix and
        /// stays in the base folder.
        /// </summary>
        static string ResourceNameToPath(string lib)
        {
            // The current OS architecture is appended to the temp folder path, so we can avoid conflicts between architectures
            var arch = (IntPtr.Size == 8) ? "64" : "32";
            var result = lib;
            if (lib.StartsWith("costura" + arch + "."))
            {
                result = Path.Combine(arch, lib.Substring(10));
            }
            else if (lib.StartsWith("costura."))
            {
                result = lib.Substring(8);
            }

            // Ensure we remove any trailing .compressed extension,
            // as that extension is appended to the filename when embedded to the drive
            if (result.EndsWith(".compressed"))
            {
                // 11 is the length of ".compressed".
                result = result.Substring(0, result.Length - 11);
            }
            return result;
        }

        /// <summary>
        /// The file is opened with read, write and delete sharing so it can be hashed while another
        /// process holds it; the result is 40 uppercase hex digits, e.g. byte 0x0A gives "0A",
        /// matching the case-sensitive comparison against the checksums table.
        /// </summary>
        static string CalculateChecksum(string filename)
        {
            using (var stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var bufferedStream = new BufferedStream(stream))
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                var checksum = sha1.ComputeHash(bufferedStream);
                var sb = new StringBuilder(2 * checksum.Length);
                foreach (var b in checksum)
                {
                    sb.AppendFormat("{0:X2}", b);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Works in two passes, writing every library first and loading second, so each file is
        /// already on disk before any LoadLibrary call.
        /// </summary>
        static void InternalPreloadUnmanagedLibraries(string tempBasePath, IList<string> libs, Dictionary<string, string> checksums)
        {
            // First write all libs to drive
            foreach (var lib in libs)
            {
                var libPath = ResourceNameToPath(lib);
                var filePath = Path.Combine(tempBasePath, libPath);

                // If the hashes of the existing file are different, delete the existing one so we can copy the new file.
                if (File.Exists(filePath) && CalculateChecksum(filePath) != checksums[lib])
                {
                    File.Delete(filePath);
                }

                if (!File.Exists(filePath))
                {
                    using (var input = LoadStream(lib))
                    using (var output = File.OpenWrite(filePath))
                    {
                        CopyTo(input, output);
                    }
                }
            }

            // Next, load them all
            SetDllDirectory(tempBasePath);
            // The process error mode is changed only for the loading loop and restored from the
            // saved value afterwards.
            var oldMode = SetErrorMode(0x8003);
            foreach (var lib in libs)
            {
                var libPath = ResourceNameToPath(lib);
                // Only .dll entries are loaded; the returned handle is not kept, and nothing here
                // frees it.
                if (libPath.EndsWith(".dll"))
                {
                    LoadLibrary(Path.Combine(tempBasePath, libPath));
                }
            }
            SetErrorMode(oldMode);
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectory(string lpPathName);

        [DllImport("kernel32.dll")]
        static extern uint SetErrorMode(uint uMode);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibrary(string dllToLoad);

        static void PreloadUnmanagedLibraries(string hash, string tempBasePath, List<string> libs, Dictionary<string, string> checksums)
        {
            // A named mutex serializes extraction across every process that uses the same hash.
            string mutexId = $"Costura{hash}";
            using (var mutex = new Mutex(false, mutexId))
            {
                var hasHandle = false;
                try
                {
                    try
                    {
                        // Waits up to 60000 ms (60 s); on timeout the TimeoutException leaves
                        // Attach before the resolve handler is hooked.
                        hasHandle = mutex.WaitOne(60000, false);
                        if (!hasHandle)
                        {
                            throw new TimeoutException("Timeout waiting for exclusive access");
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means the previous owner exited while holding it;
                        // ownership passes to this thread, so work goes on.
                        hasHandle = true;
                    }

                    // The current OS architecture is appended to the temp folder path, so we can avoid conflicts between architectures
                    var arch = (IntPtr.Size == 8) ? "64" : "32";
                    // The arch subfolder must exist before writing, because ResourceNameToPath
                    // places arch-prefixed resources there; Directory.CreateDirectory also creates
                    // the parent folders.
                    CreateDirectory(Path.Combine(tempBasePath, arch));
                    InternalPreloadUnmanagedLibraries(tempBasePath, libs, checksums);
                }
                finally
                {
                    // The mutex is released only when this thread owns it, since ReleaseMutex
                    // throws otherwise.
                    if (hasHandle)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }
        /// <summary>
        /// 0 until the first Attach call sets it to 1.
        /// </summary>
        static int isAttached;

        /// <summary>
        /// Expected uppercase SHA-1 of each extracted preload file, keyed by resource name.
        /// </summary>
        static Dictionary<string, string> checksums = new Dictionary<string, string>()
        {
            { "costura64.rennetodx64.dll", "D4481647B561AFDC73F1CB1F6B6BD20BC5B87016" },
        };
        /// <summary>
        /// Maps lowercase simple names (the keys ReadFromEmbeddedResources builds) to resource
        /// names.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("bouncycastle.crypto", "costura.bouncycastle.crypto.dll.compressed");
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("deviceapidx64", "costura.deviceapidx64.dll.compressed");
            symbolNames.Add("deviceapidx64", "costura.deviceapidx64.pdb.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("screenapidx64", "costura.screenapidx64.dll.compressed");
            symbolNames.Add("screenapidx64", "costura.screenapidx64.pdb.compressed");
            preload64List.Add("costura64.rennetodx64.dll");
        }
    }
}
