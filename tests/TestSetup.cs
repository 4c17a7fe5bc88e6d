using System;
using System.IO;
using System.Threading;
using Xunit;
using ZANG_Common;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZANG_Common.Tests
{
    /// <summary>
    /// Points ProgramData and TMP at a fresh folder and starts the library as a test, once.
    /// </summary>
    public static class TestSetup
    {
        public static readonly string Root = Start();

        private static string Start()
        {
            string root = Directory.CreateTempSubdirectory("zang").FullName;
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(root, "ProgramData"));
            Environment.SetEnvironmentVariable("TMP", Path.Combine(root, "tmp"));
            ZANG_ConfigurationFactory.InitializeTest(typeof(TestSetup));
            return root;
        }

        /// <summary>
        /// For a helper started in the background: whether the file appears within 10 seconds.
        /// </summary>
        public static bool AppearsWithin10s(string path)
        {
            for (int wait = 0; wait < 100 && !File.Exists(path); wait++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(path);
        }
    }
}
