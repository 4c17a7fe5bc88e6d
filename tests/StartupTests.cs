/*
 * Tests that the test, elevated and unelevated starts load their own configuration: which root
 * properties they set, which folders they create, and that logging reaches the logs folder. Paths
 * are built from TestSetup.Root, because ProgramData and TMP point under it.
 */
using System.IO;
using System.Linq;
using CommonConfig;
using Xunit;

namespace ZANG_Common.Tests
{
    public class StartupTests
    {
        [Fact]
        public void InitializeTest_LoadsTestConfigAndLogsToLogsDirectory()
        {
            string root = TestSetup.Root;
            ZANG_ConfigurationFactory.InitializeTest(typeof(StartupTests));

            Assert.True(RootProperties.IsUnitTesting);
            // The test configuration puts its logs under TMP, which is root/tmp.
            Assert.Equal(Path.Combine(root, "tmp", "WeldeVel/ZANG/Logs"), RootProperties.LogsDirectory);
            // The log file is <assembly name>.log in the logs folder.
            string log = File.ReadAllText(Path.Combine(RootProperties.LogsDirectory, "ZANG_Common.Tests.log"));
            Assert.Contains("LOGGING INITIALIZED FOR ZANG_Common.Tests", log);
        }

        [Fact]
        public void ElevatedStartAssuresFolders_UnelevatedAssuresNone()
        {
            string root = TestSetup.Root;
            try
            {
                ZANG_ConfigurationFactory.InitializeElevatedProcess(typeof(StartupTests));
                Assert.False(RootProperties.IsUnitTesting);
                Assert.Equal(Path.Combine(root, "ProgramData", "WeldeVel/ZANG/Data"), RootProperties.DataDirectory);
                Assert.All(ConfigurationFactory.GetAssuredPaths(), path => Assert.True(Directory.Exists(path)));
                // Directory.Delete without recursion needs the data folder empty; removing it lets
                // the unelevated start be seen not to create it again.
                Directory.Delete(RootProperties.DataDirectory);

                ZANG_ConfigurationFactory.InitializeUnelevatedProcess(typeof(StartupTests));
                Assert.Empty(ConfigurationFactory.GetAssuredPaths());
                Assert.False(Directory.Exists(RootProperties.DataDirectory));
            }
            finally
            {
                // Tests run one at a time, so restoring the test configuration here keeps later
                // tests on it even when an assert fails.
                ZANG_ConfigurationFactory.InitializeTest(typeof(StartupTests));
            }
        }
    }
}
