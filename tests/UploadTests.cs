/*
 * Tests the uploads of collected files through the zup helper: which archives each phase writes,
 * how they are named, the result code of each phase, the refusal of a repeated reason and the
 * background start. Before each test the constructor writes a log and a dump into the collected
 * folder under the redirected ProgramData. Logs and dumps archives are named
 * zup<reason><phase>_<brand>_<version>_<email>_<guid>.zip under %TMP% and ARCHIVE_SUBPATH, and
 * names that are not given become NoBrand, noVersion, noEmail and NoGUID. Tests run one at a time,
 * and archives from earlier tests stay in place.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;
using Codes = ZANG_Common.ZA_Upload.RESULT_CODE_INDICES;

namespace ZANG_Common.Tests
{
    public class UploadTests
    {
        private static readonly string Collected = Environment.ExpandEnvironmentVariables(@"%ProgramData%\WeldeVel");

        public UploadTests()
        {
            _ = TestSetup.Root;
            Directory.CreateDirectory(Collected);
            File.WriteAllText(Path.Combine(Collected, "service.log"), "log");
            File.WriteAllText(Path.Combine(Collected, "crash.dmp"), "dump");
        }

        private static string Archive(string name) =>
            Environment.ExpandEnvironmentVariables($@"%TMP%\{ZA_Upload.ARCHIVE_SUBPATH}zup{name}.zip");

        private static string[] Entries(string archive)
        {
            using var zip = ZipFile.OpenRead(archive);
            // Only the file names are kept, so the folders inside the archive do not matter.
            return zip.Entries.Select(entry => Path.GetFileName(entry.FullName)).ToArray();
        }

        [Fact]
        public void SyncUploads_PacksLogsThenDumps()
        {
            // The positional arguments are reason, brand, version, email and guid.
            var codes = ZA_Upload.SyncUploads("Sync", "Brand", "1.0", "a@b", "guid");

            Assert.Equal(0, codes[Codes.ZUP]);
            Assert.Equal(0, codes[Codes.LOGS]);
            Assert.Equal(0, codes[Codes.DUMPS]);
            // int.MinValue marks a phase that did not run; events were not asked for.
            Assert.Equal(int.MinValue, codes[Codes.EVENTS]);
            Assert.Contains("service.log", Entries(Archive("SyncLogs_Brand_1.0_a@b_guid")));
            // The dumps archive must hold exactly the dump, while the logs archive only has to
            // contain service.log.
            Assert.Equal(new[] { "crash.dmp" }, Entries(Archive("SyncDumps_Brand_1.0_a@b_guid")));
        }

        [Fact]
        public void ABracedGuid_NamesTheArchives()
        {
            // A guid in braces, such as {1}, must appear unchanged in the archive's name.
            Assert.Equal(0, ZA_Upload.SyncUploads("Braced", guid: "{1}")[Codes.ZUP]);
            Assert.True(File.Exists(Archive("BracedDumps_NoBrand_noVersion_noEmail_{1}")));

            // Upload returns before zup finishes, so the archive is polled for.
            Assert.True(ZA_Upload.Upload("BracedAsync", guid: "{1}"));
            Assert.True(TestSetup.AppearsWithin10s(Archive("BracedAsyncDumps_NoBrand_noVersion_noEmail_{1}")));
        }

        [Fact]
        public void TheBackupLogFolder_IsPackedFromATempPathWithASpace()
        {
            string temp = Path.Combine(TestSetup.Root, "user temp");
            Directory.CreateDirectory(Path.Combine(temp, "ZaarLogs"));
            File.WriteAllText(Path.Combine(temp, "ZaarLogs", "setup.log"), "setup");
            string tmpDir = Environment.GetEnvironmentVariable("TMPDIR");
            // On non-Windows systems Path.GetTempPath reads TMPDIR, so the user's ZaarLogs folder
            // is found under a path with a space; the finally restores the old value.
            Environment.SetEnvironmentVariable("TMPDIR", temp + "/");
            try
            {
                Assert.Equal(0, ZA_Upload.SyncUploads("Spaced")[Codes.ZUP]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TMPDIR", tmpDir);
            }

            Assert.Contains("setup.log", Entries(Archive("SpacedLogs_NoBrand_noVersion_noEmail_NoGUID")));
        }

        [Fact]
        public void AFailedLogsPhase_StopsBeforeDumps()
        {
            // A folder where the logs archive should go makes zup fail.
            Directory.CreateDirectory(Archive("FailLogs_NoBrand_noVersion_noEmail_NoGUID"));

            var codes = ZA_Upload.SyncUploads("Fail");

            // The logs phase fails, ZUP takes its code, and the dumps phase never runs.
            Assert.NotEqual(0, codes[Codes.LOGS]);
            Assert.Equal(codes[Codes.LOGS], codes[Codes.ZUP]);
            Assert.Equal(int.MinValue, codes[Codes.DUMPS]);
        }

        [Fact]
        public void EleventhUploadWithOneReason_IsRefused()
        {
            // Ten uploads with one reason pass and the eleventh is refused; the count is kept per
            // reason, so "Other" still passes.
            for (int i = 0; i < 10; i++)
            {
                Assert.Equal(0, ZA_Upload.SyncUploads("Repeat")[Codes.ZUP]);
            }
            Assert.Equal(ZA_Upload.ERROR_CODE_ZUP_REPEAT, ZA_Upload.SyncUploads("Repeat")[Codes.ZUP]);
            Assert.Equal(0, ZA_Upload.SyncUploads("Other")[Codes.ZUP]);
        }

        [Fact]
        public void IncludeEvents_PacksTheNewestEventsSet()
        {
            // The common application data folder + @"\WeldeVel\DBStore\Events", as the code builds it.
            string events = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\WeldeVel\DBStore\Events";
            try
            {
                // The set accessed one hour ago is the newest by last access time, and it must be
                // the only set that gets packed.
                foreach (var (set, age) in new[] { ("older", 2), ("newest", 1) })
                {
                    Directory.CreateDirectory(Path.Combine(events, set));
                    File.WriteAllText(Path.Combine(events, set, set + ".evt"), set);
                    Directory.SetLastAccessTimeUtc(Path.Combine(events, set), DateTime.UtcNow.AddHours(-age));
                }

                var codes = ZA_Upload.SyncUploads("Events", includeEvents: true);

                Assert.Equal(0, codes[Codes.EVENTS]);
                // Unlike the logs and dumps archives, the events archive's name carries no reason.
                Assert.Equal(new[] { "newest.evt" }, Entries(Archive("Event_NoBrand_noVersion_noEmail_NoGUID")));
            }
            finally
            {
                // The folder comes from GetFolderPath and not from the redirected variable, so it
                // lies outside the test root and is removed here.
                Directory.Delete(events, recursive: true);
            }
        }

        [Fact]
        public void Upload_RunsInTheBackground()
        {
            Assert.True(ZA_Upload.Upload("Async", false));

            // Only the dumps archive is awaited; its appearance shows that the background upload
            // ran.
            string archive = Archive("AsyncDumps_NoBrand_noVersion_noEmail_NoGUID");
            Assert.True(TestSetup.AppearsWithin10s(archive));
        }
    }
}
