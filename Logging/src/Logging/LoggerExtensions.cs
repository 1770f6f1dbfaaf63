/*
 * Logger extensions: an error that can also leave a memory dump of the process behind (written
 * through dbghelp's MiniDumpWriteDump on Windows; elsewhere the log says why none was written), and
 * one line with the runtime and environment the process runs in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NLog
{
    public static class LoggerExtensions
    {
        /// <summary>
        /// The dump type flag passed to MiniDumpWriteDump that asks for the whole process memory,
        /// so a dump is about as large as the process.
        /// </summary>
        private const int miniDumpWithFullMemory = 2;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the native failure code after a false
        /// return.
        /// </summary>
        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr process, int processId, SafeFileHandle file, int dumpType,
            IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

        /// <summary>
        /// The error is always logged first; a dump is tried only when dump is true on a Windows NT
        /// platform, and any failure while writing is logged as a warning, never thrown.
        /// </summary>
        public static void ErrorWithDump(this Logger logger, Exception exception, string message, bool dump)
        {
            logger.Error(exception, message);
            if (!dump)
            {
                return;
            }

            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                logger.Warn($"No memory dump written: the platform [{Environment.OSVersion}] has no way to write one.");
                return;
            }

            try
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    // The file name joins the process name, its id and the local time to the
                    // second, so two dumps in the same second share a name and FileMode.Create
                    // overwrites the first.
                    string dumpPath = Path.Combine(Path.GetTempPath(), $"{process.ProcessName}_{process.Id}_{DateTime.Now:yyyyMMddHHmmss}.dmp");
                    using (FileStream file = new FileStream(dumpPath, FileMode.Create, FileAccess.Write))
                    {
                        // The open stream's handle is passed so the native call writes into this
                        // file; disposing the stream afterwards closes it.
                        if (!MiniDumpWriteDump(process.Handle, process.Id, file.SafeFileHandle, miniDumpWithFullMemory, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                        {
                            logger.Warn($"No memory dump written, error [{Marshal.GetLastWin32Error()}].");
                            return;
                        }
                    }
                    // Reached only after the native call succeeded, since a failure returns early.
                    logger.Info($"Memory dump written to [{dumpPath}].");
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, "No memory dump written.");
            }
        }

        public static void LogDotNetEnvironment(this Logger logger, string prefix)
        {
            Type mono = Type.GetType("Mono.Runtime");
            // Mono's runtime type has a non-public static GetDisplayName reached by reflection;
            // the null-conditional calls give null when the type or the method is absent, which
            // leaves out the Mono part.
            string monoVersion = mono?.GetMethod("GetDisplayName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.Invoke(null, null) as string;
            logger.Info($"{prefix}CLR [{Environment.Version}]{(monoVersion != null ? $", Mono [{monoVersion}]" : "")}, OS [{Environment.OSVersion}], " +
                $"64-bit process [{Environment.Is64BitProcess}], processors [{Environment.ProcessorCount}], machine [{Environment.MachineName}], " +
                $"current directory [{Environment.CurrentDirectory}].");
        }
    }
}
