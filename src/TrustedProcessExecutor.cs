/*
 * Runs an executable only after checking that its signer is on a whitelist the caller supplies.
 * Execute runs it directly and captures the exit code; ExecuteAsUser runs it in the user's context
 * and reports no exit code. Both reject a null or empty whitelist before looking at the file. A
 * true result means the process was launched, not that it succeeded.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using CommonDotNET;

namespace ZANG_Common
{
    public class TrustedProcessExecutor
    {
        public static bool Execute(
            out int ExitCode,
            string ExePath, string ExeFileName,
            string CmdLineArgs,
            String[] Whitelist)
        {
            // Set first so every early return leaves -1, which callers cannot tell apart from a
            // real exit code of -1.
            ExitCode = -1;

            if (null == Whitelist || 0 == Whitelist.Length)
            {
                Logger.Error("Execute empty white-list.");
                return false;
            }

            var ProcExec = new ProcessExecutor() { AbsPath = ExePath, ExeFileName = ExeFileName, CmdLineArgs = CmdLineArgs };

            // The signature check uses ExeFullFile, which the ProcessExecutor instance derives
            // from AbsPath and ExeFileName.
            if (!Certificates.IsSignerWhitelisted(ProcExec.ExeFullFile, Whitelist))
            {
                Logger.Error(String.Format("{0} - {1} is not signed by a whitelisted publisher.",
                    /*0*/nameof(Execute),
                    /*1*/ProcExec.ExeFullFile));
                return false;
            }

            ProcExec.Execute();
            ExitCode = ProcExec.ExitCode;
            Logger.Info(nameof(Execute) + String.Format(@" Process=""{0}"" exit code={1}", ProcExec.ExeFullFile, ExitCode));

            return true;
        }

        //execute as user
        public static bool ExecuteAsUser(
                   out int ExitCode,
                   string ExePath, string ExeFileName,
                    string CmdLineArgs,
                          String[] Whitelist)
        {
            // Stays -1 on every path, since the user-context launch reports no exit code.
            ExitCode = -1;

            if (null == Whitelist || 0 == Whitelist.Length)
            {
                Logger.Error("Execute empty white-list.");
                return false;
            }

            var ProcExec = new ProcessExecutor() { AbsPath = ExePath, ExeFileName = ExeFileName };

            if (!Certificates.IsSignerWhitelisted(ProcExec.ExeFullFile, Whitelist))
            {
                Logger.Error(String.Format("{0} - {1} is not signed by a whitelisted publisher.",
                    /*0*/nameof(Execute),
                    /*1*/ProcExec.ExeFullFile));
                return false;
            }

            // The launch goes through the static helper with the path, file name and arguments.
            // The ProcExec instance serves only to resolve the full path for the signer check.
            ProcessExecutor.ExecuteAsUser(ExePath, ExeFileName, CmdLineArgs);
            Logger.Info(nameof(ExecuteAsUser) + " Process=\"" + ProcExec.ExeFullFile + "\" executed as user");

            return true;
        }
    }
}
