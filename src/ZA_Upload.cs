/*
 * Collects diagnostics by running the zup.exe uploader from the application folder in up to three
 * phases: logs, then dumps, then, if asked, the newest events folder. Each phase packs its files
 * into its own archive under the temp folder. Every entry point first passes RepeatZupload, which
 * limits each reason string to MAX_UPLOADS attempts per day using a counter shared by the whole
 * process. Upload runs the phases on a background thread and reports only whether they were
 * started. SyncUploads runs them on the caller's thread and returns each phase's exit code, which
 * ExecuteZup passes back through thread-static fields.
 */
using CommonConfig;
using CommonDotNET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ZANG_Common
{
    public class ZA_Upload
    {
        // Max number of times upload can be called with each passed reason
        private const int MAX_UPLOADS = 10;

        // Time after which to reset ZuploadHistory if it has entries
        private static readonly TimeSpan RESET_TIME_SPAN = new TimeSpan(1, 0, 0, 0);  // 1 day

        /// <summary>
        /// Ends in a backslash, so GetArchiveFullFile and ClearArchiveFolder can append file names
        /// to it directly.
        /// </summary>
        public static readonly string ARCHIVE_SUBPATH = @"WeldeVel\ZANG_LogUpload\Archive\";

        /// <summary>
        /// The negative codes come from this class. ERROR_CODE_ZUP_NULL_COMMAND_LINE_ARGS is
        /// returned when the logs command line cannot be built.
        /// </summary>
        public static readonly int ERROR_CODE_ZUP_SUCCESS = 0;
        public static readonly int ERROR_CODE_ZUP_EXCEPTION = -1;
        public static readonly int ERROR_CODE_ZUP_REPEAT = -2;
        public static readonly int ERROR_CODE_ZUP_NULL_COMMAND_LINE_ARGS = -3;

        /// <summary>
        /// Looked up by Upload in RootProperties.ApplicationExcecutionPath.
        /// </summary>
        private static readonly string UPLOAD_EXE = "zup.exe";
        private static readonly string RegPath32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\WeldeVel";
        /// <summary>
        /// ProcessRegistryPaths picks this over RegPath32 on a 64-bit OS when no paths are given.
        /// </summary>
        private static readonly string RegPath64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\WeldeVel";

        /// <summary>
        /// Maps each reason to its attempt count since the last reset. It is static, so all threads
        /// and all entry points share it.
        /// </summary>
        private static readonly Dictionary<string, int> _ZuploadHistory = new Dictionary<string, int>();
        /// <summary>
        /// Start of the current one-day window. It moves forward on a reset and whenever a reason
        /// is seen for the first time.
        /// </summary>
        private static DateTime _firstUpload = DateTime.Now;

        /// <summary>
        /// Per-phase exit codes, filled in by ExecuteZup. Each thread has its own, so concurrent
        /// uploads don't overwrite each other's values.
        /// </summary>
        [ThreadStatic]
        private static int codeLogs;
        [ThreadStatic]
        private static int codeDumps;
        [ThreadStatic]
        private static int codeEvents;

        /// <summary>
        /// Keys of the dictionary returned by SyncUploads. ZUP holds the overall result; the others
        /// hold each phase's exit code.
        /// </summary>
        public enum RESULT_CODE_INDICES
        {
            ZUP = 0,
            LOGS = 1,
            DUMPS = 2,
            EVENTS = 3
        }

        public static bool Upload(string reason, bool includeEvents = false)
        {
            // An empty base name makes GetArchiveFullFile fall back to UPLOAD_FILE_NAME_BASE.
            return AsyncUpload(reason, string.Empty, includeEvents);
        }

        public static bool Upload(string reason, string brand = "NoBrand", string version = "noVersion",
            string email = "noEmail", string guid = "NoGUID", bool includeEvents = false)
        {
            // With the default values this is NoBrand_noVersion_noEmail_NoGUID, the same as
            // UPLOAD_FILE_NAME_BASE. SanitizeArgPart later replaces any characters that would
            // break the command line or the file name.
            string argsFileNameBase = $"{brand}_{version}_{email}_{guid}";
            return AsyncUpload(reason, argsFileNameBase, includeEvents);
        }

        public static Dictionary<RESULT_CODE_INDICES, int> SyncUploads(
        string reason, string brand = "NoBrand", string version = "noVersion",
            string email = "noEmail", string guid = "NoGUID", bool includeEvents = false)
        {
            string argsFileNameBase = $"{brand}_{version}_{email}_{guid}";
                
            // int.MinValue marks a phase that never ran. The fields are thread-static and
            // SyncUpload runs ExecuteZup on this thread, so the values read below are the ones
            // this call set. Example: logs exiting 0 and dumps exiting 1 give ZUP=1, LOGS=0,
            // DUMPS=1 and EVENTS=int.MinValue.
            codeLogs = int.MinValue;
            codeDumps = int.MinValue;
            codeEvents = int.MinValue;
            // note first one is really the zup result
            int result = SyncUpload(reason, argsFileNameBase, includeEvents);

            return new Dictionary<RESULT_CODE_INDICES, int>
            {
                { RESULT_CODE_INDICES.ZUP, result },
                { RESULT_CODE_INDICES.LOGS, codeLogs },
                { RESULT_CODE_INDICES.DUMPS, codeDumps },
                { RESULT_CODE_INDICES.EVENTS, codeEvents }
            };
        }

        public static void DatedUpload(string reason, bool includeEvents = false)
        {
            // Forwards unchanged to Upload(reason, includeEvents).
            Upload(reason, includeEvents);
        }

        /// <summary>
        /// Records an upload attempt for the given reason and checks the daily limit.
        /// </summary>
        /// <param name="reason"></param>
        /// <returns>true  - the limit for this reason is reached, don't upload
        /// false - go on with the upload</returns>
        private static bool RepeatZupload(string reason)
        {
            // A null reason is never counted or limited.
            if (reason == null) return false;

            // Reset in-memory "previous uploads made" state if 24 hours have passed
            TimeSpan span = DateTime.Now.Subtract(_firstUpload);
            // The window is measured from _firstUpload, which also moves when a new reason
            // appears. Adding a reason therefore postpones the reset for every reason.
            if (span > RESET_TIME_SPAN)
            {
                ZuploadHistory.Clear();
                _firstUpload = DateTime.Now;
            }

            if (ZuploadHistory.ContainsKey(reason))
            {
                // Example with MAX_UPLOADS 10: the first call stores 1, calls two to ten raise the
                // count to 10, and the eleventh call finds 10 and is suppressed until the next
                // reset.
                if (ZuploadHistory[reason] >= MAX_UPLOADS)
                {
                    Logger.Info("Zupload: Can't attempt upload with same reason " +
                        $"more than {MAX_UPLOADS} times per day");
                    return true;
                }
                Logger.Info("Zupload: another upload with the same reason " +
                    $"was previously attempted {ZuploadHistory[reason]} times");
                ZuploadHistory[reason]++;
            }
            else
            {
                Logger.Info($"Zupload: First upload with description: {reason}!");
                ZuploadHistory.Add(reason, 1);
                _firstUpload = DateTime.Now;
            }

            return false;
        }

        private static bool AsyncUpload(string reason, string filenamebase, bool includeEvents = false)
        {
            try
            {
                // Counted on the caller's thread before any thread starts, so a suppressed request
                // never creates one.
                if (RepeatZupload(reason))
                {
                    Logger.Info("Zupload: suppressed reason: {0}", reason);
                    return false;
                }

                // A background thread does not keep the process alive at exit, so a pending upload
                // may be cut off.
                Thread uploader = new Thread(() => ExecuteZup(reason, filenamebase, includeEvents))
                {
                    IsBackground = true,
                    Priority = ThreadPriority.AboveNormal
                };
                uploader.Start();
            }
            catch (Exception ex)
            {
                Logger.Error("zupload failed to execute", ex);
            }

            // Also reached after an exception has been logged, so true means only that the request
            // was not suppressed.
            return true;
        }

        private static int SyncUpload(string reason, string filenamebase, bool includeEvents)
        {
            try
            {
                if (RepeatZupload(reason))
                {
                    Logger.Info("Zupload: suppressed reason: {0}", reason);
                    return ERROR_CODE_ZUP_REPEAT;
                }

                // Runs on the caller's thread, so the thread-static phase codes are set where
                // SyncUploads reads them.
                return ExecuteZup(reason, filenamebase, includeEvents);
            }
            catch (Exception ex)
            {
                Logger.Error("zupload failed to execute", ex);
                return ERROR_CODE_ZUP_EXCEPTION;
            }
        }

        private static int ExecuteZup(string reason, string filenamebase, bool includeEvents)
        {
            // Stays -3 only when the logs command line cannot be built, and that also stops the
            // dumps and events phases.
            int result = ERROR_CODE_ZUP_NULL_COMMAND_LINE_ARGS;
            try
            {
                string cmdLine, archiveFileName;

                // Upload Logs

                cmdLine = GenerateZupCLArgs_Logs(reason, filenamebase, out archiveFileName);
                if (string.IsNullOrEmpty(cmdLine))
                {
                    Logger.Error("Failed to get upload command line for logs");
                }
                else
                {
                    result = Upload(cmdLine, int.MaxValue);
                    codeLogs = result;
                }

                // Each phase runs only if the previous one left a success result; the first
                // non-zero code is returned.
                if (ERROR_CODE_ZUP_SUCCESS != result)
                {
                    return result;
                }

                // Upload Dumps

                cmdLine = GenerateZupCLArgs_Dumps(reason, filenamebase, out archiveFileName);
                // If the dumps command line is empty, result keeps the logs phase's success value
                // of 0, so the events phase can still run.
                if (string.IsNullOrEmpty(cmdLine))
                {
                    Logger.Error("Failed to get upload command line for dumps");
                }
                else
                {
                    result = Upload(cmdLine, int.MaxValue);
                    codeDumps = result;
                }

                // Events need both a successful dumps phase and includeEvents. Otherwise the dumps
                // result is the final one.
                if (ERROR_CODE_ZUP_SUCCESS != result || !includeEvents)
                {
                    return result;
                }

                // Lastly upload Events, if requested

                cmdLine = GenerateZupCLArgs_Events(out archiveFileName);
                // With no events folder, GetLastEventPath returns null. Result then stays at the
                // dumps success value, and codeEvents keeps its preset.
                if (string.IsNullOrEmpty(cmdLine))
                {
                    Logger.Error("Failed to get upload command line for events");
                }
                else
                {
                    result = Upload(cmdLine, int.MaxValue);
                    codeEvents = result;
                    if (ERROR_CODE_ZUP_SUCCESS == result)
                    {
                        Logger.Info("Upload succeeded".AddCaller());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Caught exception executing zup", ex);
                result = ERROR_CODE_ZUP_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// The wait is bounded by RootProperties.PE_ProcessingTimeout. The uploader's stdout and
        /// stderr are logged, and its exit code is returned unchanged.
        /// </summary>
        private static int Upload(string CommandLine, int Timeout_ms)
        {
            string zupFolder = RootProperties.ApplicationExcecutionPath;

            Logger.Info(string.Format(@"About to start ""{0}\{1}"" {2}", zupFolder, UPLOAD_EXE, CommandLine));

            int exitcode = ProcessExecutor.Execute(out string stdout, out string stderr, zupFolder, UPLOAD_EXE, CommandLine, preferSigned: true, msTimeout: RootProperties.PE_ProcessingTimeout);

            if (!string.IsNullOrWhiteSpace(stderr))
            {
                Logger.Info(UPLOAD_EXE + " stderr was:\r\n" + stderr);
            }

            if (!string.IsNullOrWhiteSpace(stdout))
            {
                Logger.Info(UPLOAD_EXE + " stdout was:\r\n" + stdout);
            }

            Logger.Info(string.Format("{0} exit code={1}", UPLOAD_EXE, exitcode));

            return exitcode;
        }

        private static string GenerateZupCLArgs_Logs(string reason, string filenamebase, out string ArchiveName)
        {
            string pathList = @"%ProgramData%\WeldeVel";

            string root = Path.GetTempPath();
            // GetTempPath ends with a backslash, so this gives <temp>\ZaarLogs. The folder is
            // added to the list only if it exists.
            string backupLogPath = root + @"ZaarLogs";

            if (Directory.Exists(backupLogPath))
            {
                Logger.Debug?.Invoke("Adding the installer backup log path");
                pathList += ";" + backupLogPath;
            }

            ArchiveName = null;
            // Appending the phase name keeps the logs and dumps archives for the same reason
            // apart.
            var ArchiveFullFile = GetArchiveFullFile(reason + "Logs", filenamebase);

            if (string.IsNullOrEmpty(ArchiveFullFile))
            {
                Logger.Error("Empty ArchiveFullFile");
                return null;
            }
            ArchiveName = Path.GetFileName(ArchiveFullFile);

            // Passing null selects the single default registry path for this OS.
            var regPaths = ProcessRegistryPaths(null);

            // The arguments are separated by spaces, which is why the name parts are sanitized and
            // the path list, which may hold the temp path, is quoted.
            return string.Format(
                "Paths=\"{0}\" Files={1} MaxSize=100MB RegPaths={2} ArchiveFullFile={3} DelArchive=false Types=*.log;*.txt;*.zip;*.1;*.2",
                    pathList,
                    @"%WinDir%\INF\setupapi.dev.log",
                    regPaths,
                    ArchiveFullFile);
        }

        private static string GenerateZupCLArgs_Dumps(string reason, string filenamebase, out string ArchiveName)
        {
            // Unquoted, unlike the logs list, because this fixed path has no spaces and no temp
            // folder is added to it.
            string pathList = @"%ProgramData%\WeldeVel";

            ArchiveName = null;
            var ArchiveFullFile = GetArchiveFullFile(reason + "Dumps", filenamebase);

            if (string.IsNullOrEmpty(ArchiveFullFile))
            {
                Logger.Error("Empty ArchiveFullFile");
                return null;
            }

            ArchiveName = Path.GetFileName(ArchiveFullFile);
            return string.Format(
                "Paths={0} MaxSize=1000MB ArchiveFullFile={1} DelArchive=false Types=*.dmp;*_ue.log",
                    pathList,
                    ArchiveFullFile);
        }

        private static string GenerateZupCLArgs_Events(out string ArchiveName)
        {
            ArchiveName = null;
            var SourcePath = GetLastEventPath();

            // Uses the fixed reason Event and the default base name, so the events archive never
            // carries brand or version parts.
            var ArchiveFullFile = GetArchiveFullFile("Event", "");

            if (string.IsNullOrEmpty(ArchiveFullFile))
            {
                Logger.Error("Empty ArchiveFullFile");
                return null;
            }
            ArchiveName = Path.GetFileName(ArchiveFullFile);

            // Null when no usable events folder exists, which ExecuteZup treats as a skipped
            // phase.
            if (string.IsNullOrEmpty(SourcePath))
            {
                Logger.Error("Empty SourcePath");
                return null;
            }

            return String.Format(@"Paths={0} Types=*.* MaxSize=100MB ArchiveFullFile={1}",
                 SourcePath,
                 ArchiveFullFile);
        }

        #region Common paths created/generated

        /// <summary>
        /// A null or empty filenamebase falls back to UPLOAD_FILE_NAME_BASE. Both name parts are
        /// sanitized, while %tmp% is passed on unexpanded.
        /// </summary>
        private static string GetArchiveFullFile(string reason, string filenamebase)
        {
            // Expands to an archive path such as
            // "%tmp%\WeldeVel\ZANG_LogUpload\Archive\zupCrashLogs_NoBrand_noVersion_noEmail_NoGUID.zip"
            // for reason "Crash".
            var ArchiveFullFile = $@"%tmp%\{ARCHIVE_SUBPATH}zup{SanitizeArgPart(reason)}_{SanitizeArgPart(string.IsNullOrEmpty(filenamebase) ? UPLOAD_FILE_NAME_BASE : filenamebase)}.zip";
            Logger.Info($@"ArchiveFullFile={ArchiveFullFile}");

            return ArchiveFullFile;
        }

        /// <summary>
        /// Replaces whitespace, '=', ';', '%' and invalid file-name characters with '_', one for
        /// one, so "My App=2" becomes "My_App_2". Null or empty values come back unchanged.
        /// </summary>
        private static string SanitizeArgPart(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;

            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsWhiteSpace(chars[i]) || chars[i] == '=' || chars[i] == ';' || chars[i] == '%' || Array.IndexOf(invalid, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Used when a caller gives no base name; it matches the base built from the Upload and
        /// SyncUploads defaults.
        /// </summary>
        private static string UPLOAD_FILE_NAME_BASE
        {
            get { return "NoBrand_noVersion_noEmail_NoGUID"; }
        }

        private static Dictionary<string, int> ZuploadHistory
        {
            get { return _ZuploadHistory; }
        }
        #endregion

        /// <summary>
        /// Turns a list of registry paths into one ';'-separated argument, or picks the default
        /// product key when the list is empty.
        /// </summary>
        private static string ProcessRegistryPaths(string[] RegPaths)
        {
            string RegistryPaths = "";

            // Example: {"A","B"} builds "A;B;", and removing the trailing separator gives "A;B".
            if (null == RegPaths || 0 == RegPaths.Length)
            {
                RegistryPaths = RegPath32;
                if (Environment.Is64BitOperatingSystem)
                {
                    RegistryPaths = RegPath64;
                }
            }
            else
            {
                foreach (string RegPath in RegPaths)
                {
                    RegistryPaths = RegistryPaths + RegPath + ";";
                }
                RegistryPaths = RegistryPaths.Remove(RegistryPaths.Length - 1);
            }

            return RegistryPaths;
        }

        /// <summary>
        /// Picks the events subfolder with the newest last-access time, leaving out "graph".
        /// A missing events folder counts as no events.
        /// </summary>
        private static string GetLastEventPath()
        {
            // Events are looked up under CommonApplicationData, not under the data directory from
            // root properties.
            string mainEventsDir = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData)
                + @"\WeldeVel\DBStore\Events";
            string graphSet = mainEventsDir + @"\graph";

            var lockedSets = new Dictionary<string, DateTime>();

            // A missing events folder gives an empty loop rather than an exception.
            foreach (string dir in Directory.Exists(mainEventsDir) ? Directory.GetDirectories(mainEventsDir) : new string[0])
            {
                Logger.DebugF?.Invoke("Testing: {0}", dir);
                // Compared as lower-cased full paths, so the graph folder is skipped whatever its
                // casing.
                if (!dir.ToLower().Equals(graphSet.ToLower()))
                {
                    lockedSets.Add(dir, Directory.GetLastAccessTimeUtc(dir));
                }
            }

            // if no events then return null; nothing to do
            if (lockedSets.Count == 0)
            {
                Logger.Info("No events to upload");
                return null;
            }

            // The first entry seeds the maximum. The strict comparison keeps the earlier entry
            // when access times are equal.
            Dictionary<string, DateTime>.Enumerator enm = lockedSets.GetEnumerator();
            enm.MoveNext();
            KeyValuePair<string, DateTime> current = enm.Current;

            foreach (KeyValuePair<string, DateTime> pair in lockedSets)
            {
                if (pair.Value > current.Value)
                {
                    current = pair;
                }
            }

            return current.Key;
        }

        /// <summary>
        /// Works on the folder under the TMP variable; GetFiles throws DirectoryNotFoundException
        /// if that folder does not exist. Subfolders are deleted together with their contents.
        /// </summary>
        private static void ClearArchiveFolder()
        {
            DirectoryInfo dir = new DirectoryInfo(
                Path.Combine(Environment.GetEnvironmentVariable("TMP"), ARCHIVE_SUBPATH));

            foreach (FileInfo file in dir.GetFiles())
            {
                file.Delete();
            }

            foreach (DirectoryInfo subdir in dir.GetDirectories())
            {
                subdir.Delete(true);
            }
        }
    }
}
