// ZANG_Common's example: starts as the service, or as the per-user agent when its first argument is
// --user, then runs the one job that its next argument names, on the arguments after that.
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ZANG_Common;

/// <summary>
/// Main returns 0 when a job succeeds, 1 when a load or a run fails, 2 for a missing or unknown
/// job, and the upload job's overall result code as it is.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // --user counts only as the first word, and is then dropped, so the job's name is args[0]
        // either way: "--user env" leaves ["env"].
        if (args.FirstOrDefault() == "--user")
        {
            ZANG_ConfigurationFactory.InitializeUnelevatedProcess(typeof(Program));
            args = args[1..];
        }
        else
        {
            // The startup tests expect this start to create the data and logs folders, and the
            // unelevated one to create none.
            ZANG_ConfigurationFactory.InitializeElevatedProcess(typeof(Program));
        }

        // With no arguments FirstOrDefault gives null, which falls to the usage line.
        switch (args.FirstOrDefault())
        {
            case "env":
                bool loaded = ZANGEnv.Load(typeof(Program));
                // Current is set only in ExampleEnv.Configure, so when the load never got that far
                // the ?. prints empty values instead of throwing.
                Console.WriteLine($"Load: {loaded}, ServiceName: {ExampleEnv.Current?.ServiceName}, PollSeconds: {ExampleEnv.Current?.PollSeconds}");
                return loaded ? 0 : 1;
            case "upload":
                // The reason is required in args[1]; events are packed only when the next word is
                // exactly "events", and a missing word counts as no.
                var codes = ZA_Upload.SyncUploads(args[1], includeEvents: args.ElementAtOrDefault(2) == "events");
                Console.WriteLine(string.Join(", ", codes.Select(code => $"{code.Key}: {code.Value}")));
                // zup leaves its archives at %TMP%\<ARCHIVE_SUBPATH>zup*.zip.
                string archives = Environment.ExpandEnvironmentVariables($@"%TMP%\{ZA_Upload.ARCHIVE_SUBPATH}zup");
                // archives is a path prefix, not a folder: its folder is listed and every file
                // whose full path starts with it is kept, so archives left by earlier uploads are
                // listed too.
                foreach (string archive in Directory.GetFiles(Path.GetDirectoryName(archives)).Where(file => file.StartsWith(archives)))
                {
                    using var zip = ZipFile.OpenRead(archive);
                    Console.WriteLine($"{archive}: {string.Join(", ", zip.Entries.Select(entry => entry.FullName))}");
                }
                // ZUP holds the upload's overall code, which the upload tests show is 0 on success
                // and the failing phase's code otherwise.
                return codes[ZA_Upload.RESULT_CODE_INDICES.ZUP];
            case "dump":
                // A new Guid goes into the dump's file name; WriteDump returns null when it writes
                // nothing.
                Console.WriteLine(ErrorHandling.WriteDump(Guid.NewGuid()) ?? "no dump written");
                return 0;
            case "run":
                // args[1] is the folder and args[2] the file; the remaining words are joined again
                // with single spaces, so their original quoting is not kept.
                bool ran = TrustedProcessExecutor.Execute(out int exitCode, args[1], args[2], string.Join(" ", args.Skip(3)), WeldeVelCertificates.WELDEVEL_COMMON_NAMES);
                Console.WriteLine($"Executed: {ran}, exit code: {exitCode}");
                // Main's code reports only whether the helper ran, not its exit code.
                return ran ? 0 : 1;
            case "signed":
                // Prints True or False; Main returns 0 in both cases.
                Console.WriteLine(WeldeVelCertificates.IsCPSigned(args[1]));
                return 0;
            case "upgrade":
                UpgradeUtils.UpgradeProductDataToCommonData(args[1]);
                Console.WriteLine($"{CommonConfig.RootProperties.DataDirectory}: {string.Join(", ", Directory.GetFiles(CommonConfig.RootProperties.DataDirectory, "*", SearchOption.AllDirectories))}");
                return 0;
            default:
                Console.WriteLine("usage: example [--user] env | upload <reason> [events] | dump | run <folder> <file> [args] | signed <file> | upgrade <productName>");
                return 2;
        }
    }
}

/// <summary>
/// The example's per-process configuration, read from the section BaseEnv of its App.config.
/// </summary>
public class ExampleEnv : ZANGEnv
{
    public static ExampleEnv Current { get; private set; }

    [ConfigurationProperty("ServiceName")]
    public string ServiceName => (string)this["ServiceName"];

    /// <summary>
    /// 60 applies when the attribute is absent.
    /// </summary>
    [ConfigurationProperty("PollSeconds", DefaultValue = 60)]
    public int PollSeconds => (int)this["PollSeconds"];

    protected override bool Configure()
    {
        Current = this;
        return true;
    }
}

public class ExampleEnvSection : ConfigurationSection
{
    [ConfigurationProperty("Env")]
    public ExampleEnv Env => (ExampleEnv)this["Env"];
}
