/*
 * Provides a release-build unhandled-exception handler that only logs, and writes a crash dump of
 * the running process by launching the DumpProc.exe helper found next to the entry assembly.
 * WriteDump runs the helper only if it exists and its signer is on the publisher whitelist. It
 * then waits up to DUMP_PROC_WAIT for the helper and returns the dump path only when the helper
 * exits with a success code.
 */
using CommonDotNET;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZANG_Common
{
    public static class ErrorHandling
    {
        private static readonly TimeSpan DUMP_PROC_WAIT = new TimeSpan(0, 5, 0);
        /// <summary>
        /// Converted once for ProcessExecutor's millisecond timeout: the 5-minute span gives
        /// 300000.
        /// </summary>
        private static readonly int DUMP_PROC_WAIT_ms = (int)DUMP_PROC_WAIT.TotalMilliseconds;
        private const string DUMP_PROC_FILE_NAME = "DumpProc.exe";

        /// <summary>
        /// ZANG_ConfigurationFactory subscribes this to AppDomain.UnhandledException. It writes no
        /// dump, and it swallows any logging failure so the handler itself cannot throw.
        /// </summary>
        public static void UnhandledException(Object Sender, UnhandledExceptionEventArgs Args)
        {
            try
            {
                Logger.Info("DumpFullFile not written for release builds.");
            }
            catch { }
        }

        #region Write Dump related

        /// <summary>
        /// Writes a dump file.
        /// </summary>
        /// <param name="InstanceID">Process instance guid. If not given a timestamp is used.</param>
        /// <returns>The FQ path to a file if successful. Null if not.</returns>
        public static string WriteDump(Guid? InstanceID)
        {
            Assembly entryAsm = Assembly.GetEntryAssembly();
            // GetEntryAssembly can return null, for example in a process started from unmanaged
            // code. Both the helper's folder and the dump name depend on the entry assembly.
            if (null == entryAsm)
            {
                Logger.Error($@"null == EntryAsm -- unable to generate crash dump");
                return null;
            }

            AssemblyName asm = entryAsm.GetName();
            string dirName = Path.GetDirectoryName(entryAsm.Location);
            string fqDumpProc = Path.GetFullPath(Path.Combine(dirName, DUMP_PROC_FILE_NAME));
            if (!File.Exists(fqDumpProc))
            {
                Logger.Error($@"""{fqDumpProc}"" does not exist");
                return null;
            }
            if (!Certificates.IsSignerWhitelisted(fqDumpProc, WeldeVelCertificates.WELDEVEL_COMMON_NAMES))
            {
                Logger.Error($@"""{fqDumpProc}"" is not whitelisted");
                return null;
            }

            string dumpFileName = null;
            if (InstanceID != null)
            {
                // The "N" format gives the Guid's 32 hex digits without hyphens, so a name looks
                // like App_<timepoint>_<32 hex>.dmp. Without an ID, only the timepoint keeps names
                // apart.
                dumpFileName = $"{asm.Name}_{CommonDotNET.ErrorHandling.GetTimepointString()}_{InstanceID.Value.ToString("N")}.dmp";
            }
            else
            {
                dumpFileName = $"{asm.Name}_{CommonDotNET.ErrorHandling.GetTimepointString()}.dmp";
            }
            string dmpPath = Path.Combine(CommonDotNET.ErrorHandling.DUMP_PATH, dumpFileName);

            using (Process curProc = Process.GetCurrentProcess())
            {
                string cmdLine = $@"PID={curProc.Id} DumpFile={dmpPath}";
                int result = ProcessExecutor.Execute(out string stdout, out string stderr, dirName, DUMP_PROC_FILE_NAME, cmdLine, preferSigned: true, msTimeout: DUMP_PROC_WAIT_ms);
                Logger.Info("{0} {1} result = {2}", fqDumpProc, cmdLine, result);

                // Any other exit code yields null, the same result as the earlier failed checks,
                // so callers see only whether a dump path came back.
                if (Win32Codes.ERROR_SUCCESS == result)
                {
                    return dmpPath;
                }
            }

            return null;
        }


        #endregion
    }

}
