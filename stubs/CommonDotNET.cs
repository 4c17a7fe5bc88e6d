// Stand-in for the maker's CommonDotNET library, which can't be had: logging (through log4net),
// unhandled-exception logging, running helper programs, the signer check (a detached CMS
// signature <file>.p7s stands in for Windows' Authenticode) and folder utilities.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using log4net;
using log4net.Config;
using log4net.Repository;

namespace CommonDotNET
{
    /// <summary>
    /// Where Logger's messages go once a policy is set.
    /// </summary>
    public interface ILoggerPolicy
    {
        bool IsDebugEnabled { get; }
        void Write(string level, string message, Exception ex);
    }

    public static class Logger
    {
        public delegate void DebugFormat(string format, params object[] args);

        private static ILoggerPolicy _policy;

        /// <summary>
        /// Null unless the policy has debug output on.
        /// </summary>
        public static Action<string> Debug { get; private set; }
        public static DebugFormat DebugF { get; private set; }

        public static void SetPolicy(ILoggerPolicy policy, bool overwrite)
        {
            if (_policy != null && !overwrite) return;
            _policy = policy;
            Debug = policy.IsDebugEnabled ? message => Write("DEBUG", message) : null;
            DebugF = policy.IsDebugEnabled ? (format, args) => Write("DEBUG", string.Format(format, args)) : null;
        }

        /// <summary>
        /// The format is applied only when args are given, so a plain message may hold braces.
        /// </summary>
        public static void Info(string format, params object[] args)
        {
            Write("INFO", args.Length > 0 ? string.Format(format, args) : format);
        }

        public static void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

        public static void Warning(string message) => Write("WARN", message);

        public static void Event(string message) => Write("EVENT", message);

        private static void Write(string level, string message, Exception ex = null)
        {
            if (_policy == null)
                Console.WriteLine($"{level} {message}{(ex == null ? "" : Environment.NewLine + ex)}");
            else
                _policy.Write(level, message, ex);
        }
    }

    /// <summary>
    /// The Logger policy that writes through log4net, as configured by Logger4netUtils.
    /// </summary>
    public class Logger4net : ILoggerPolicy
    {
        private readonly ILog _log = LogManager.GetLogger(Logger4netUtils.Repository.Name, "ZANG");

        public bool IsDebugEnabled => _log.IsDebugEnabled;

        public void Write(string level, string message, Exception ex)
        {
            switch (level)
            {
                case "ERROR": _log.Error(message, ex); break;
                case "WARN": _log.Warn(message, ex); break;
                case "DEBUG": _log.Debug(message, ex); break;
                case "EVENT": _log.Info("EVENT " + message, ex); break;
                default: _log.Info(message, ex); break;
            }
        }
    }

    public static class Logger4netUtils
    {
        internal static readonly ILoggerRepository Repository = LogManager.CreateRepository("CommonDotNET");

        /// <summary>
        /// The log4net XML embedded in the loader's assembly under that name.
        /// </summary>
        public static string LoadConfiguration(Type loader, string name)
        {
            var assembly = loader.Assembly;
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n == name || n.EndsWith("." + name))
                ?? throw new FileNotFoundException($"{assembly.GetName().Name} holds no embedded {name}");
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource));
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Configures log4net from the loaded XML; a file appender writes to
        /// %property{LogFile}, which is &lt;logsDirectory&gt;/&lt;appName&gt;.log.
        /// </summary>
        public static void InitLogger4net(string logsDirectory, string appName, string loaded)
        {
            GlobalContext.Properties["LogFile"] = Path.Combine(logsDirectory, appName + ".log");
            var xml = new XmlDocument();
            xml.LoadXml(loaded);
            Repository.ResetConfiguration();
            XmlConfigurator.Configure(Repository, xml.DocumentElement);
        }
    }

    public static class ErrorHandling
    {
        public static string DUMP_PATH { get; private set; } = Path.GetTempPath();

        public static void SetDumpPath(string path) => DUMP_PATH = path;

        /// <summary>
        /// A sortable time stamp for file names, for example 20261213_142005_123.
        /// </summary>
        public static string GetTimepointString() => DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");

        /// <summary>
        /// Logs the exception and writes it to &lt;app&gt;_&lt;time&gt;_ue.log in the dump folder.
        /// </summary>
        public static void UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                Logger.Error("Unhandled exception", args.ExceptionObject as Exception);
                Directory.CreateDirectory(DUMP_PATH);
                File.WriteAllText(Path.Combine(DUMP_PATH, $"{AppDomain.CurrentDomain.FriendlyName}_{GetTimepointString()}_ue.log"),
                    args.ExceptionObject.ToString());
            }
            catch { }
        }
    }

    public static class Win32Codes
    {
        public const int ERROR_SUCCESS = 0;
    }

    public class ProcessExecutor
    {
        public string AbsPath { get; set; }
        public string ExeFileName { get; set; }
        public string CmdLineArgs { get; set; }
        public string ExeFullFile => Path.Combine(AbsPath, ExeFileName);
        public int ExitCode { get; private set; } = -1;

        public void Execute()
        {
            ExitCode = Execute(out _, out _, AbsPath, ExeFileName, CmdLineArgs, preferSigned: true, msTimeout: Timeout.Infinite);
        }

        /// <summary>
        /// Runs folder/exeName and waits at most msTimeout. Returns its exit code, or -1 when it
        /// was killed at the timeout. preferSigned only warns about a file with no valid signature.
        /// </summary>
        public static int Execute(out string stdout, out string stderr, string folder, string exeName, string args, bool preferSigned, int msTimeout)
        {
            string exe = Path.Combine(folder, exeName);
            if (preferSigned && Certificates.GetSigner(exe) == null)
            {
                Logger.Warning($"{exe} carries no valid signature");
            }
            using var process = Process.Start(new ProcessStartInfo(exe, args ?? "")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            bool exited = process.WaitForExit(msTimeout);
            if (!exited)
            {
                Logger.Error($"{exe} still ran after {msTimeout} ms and was killed");
                process.Kill(entireProcessTree: true);
            }
            process.WaitForExit();
            stdout = output.Result;
            stderr = errors.Result;
            return exited ? process.ExitCode : -1;
        }

        /// <summary>
        /// On Windows this starts the program in the interactive user's session. Here it starts it
        /// as the current user, without waiting.
        /// </summary>
        public static void ExecuteAsUser(string folder, string exeName, string args)
        {
            Process.Start(new ProcessStartInfo(Path.Combine(folder, exeName), args ?? "") { WorkingDirectory = folder })?.Dispose();
        }
    }

    public static class Certificates
    {
        /// <summary>
        /// True when the file's signature is valid and its signer's common name is one of names.
        /// </summary>
        public static bool IsSignerWhitelisted(string path, string[] names)
        {
            string signer = GetSigner(path);
            return signer != null && names.Contains(signer);
        }

        /// <summary>
        /// The common name of the signer of the detached signature path.p7s, or null when that is
        /// missing or does not fit the file.
        /// </summary>
        internal static string GetSigner(string path)
        {
            try
            {
                var cms = new SignedCms(new ContentInfo(File.ReadAllBytes(path)), detached: true);
                cms.Decode(File.ReadAllBytes(path + ".p7s"));
                cms.CheckSignature(verifySignatureOnly: true);
                return cms.SignerInfos[0].Certificate?.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            }
            catch (Exception ex)
            {
                Logger.Info($"No valid signature for {path}: {ex.Message}");
                return null;
            }
        }
    }

    public static class OSUtils
    {
        /// <summary>
        /// Copies the folder's files and subfolders into to. False when a copy failed.
        /// </summary>
        public static bool CopyDir(DirectoryInfo from, DirectoryInfo to, bool overrideIfExists, bool preserveCreationTime)
        {
            try
            {
                to.Create();
                foreach (FileInfo file in from.GetFiles())
                {
                    string target = Path.Combine(to.FullName, file.Name);
                    if (!overrideIfExists && File.Exists(target)) continue;
                    file.CopyTo(target, overwrite: true);
                    if (preserveCreationTime) File.SetCreationTime(target, file.CreationTime);
                }
                return from.GetDirectories().All(dir =>
                    CopyDir(dir, new DirectoryInfo(Path.Combine(to.FullName, dir.Name)), overrideIfExists, preserveCreationTime));
            }
            catch (Exception ex)
            {
                Logger.Error($"Copying {from.FullName} to {to.FullName} failed", ex);
                return false;
            }
        }

        /// <summary>
        /// True when child lies somewhere below parent.
        /// </summary>
        public static bool IsChildDirectoryOf(DirectoryInfo child, DirectoryInfo parent)
        {
            string parentPath = Path.TrimEndingDirectorySeparator(parent.FullName);
            for (DirectoryInfo dir = child.Parent; dir != null; dir = dir.Parent)
            {
                if (Path.TrimEndingDirectorySeparator(dir.FullName) == parentPath) return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes the folder, never throwing. Not recursive, it deletes only an empty folder.
        /// </summary>
        public static void SafeDelete(DirectoryInfo dir, bool recursive)
        {
            try
            {
                dir.Delete(recursive);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
    }

    public static class AccessControl
    {
        /// <summary>
        /// Each path with its access list; here a folder's access list is its Unix mode.
        /// </summary>
        public static string ToDACLString(IEnumerable<string> paths)
        {
            return string.Join(Environment.NewLine, paths.Select(path =>
                $"{path}: {(Directory.Exists(path) ? Convert.ToString((int)File.GetUnixFileMode(path), 8) : "missing")}"));
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// The text with the calling method's name.
        /// </summary>
        public static string AddCaller(this string text, [CallerMemberName] string caller = "") => $"{caller}: {text}";
    }
}
