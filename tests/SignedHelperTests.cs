using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace ZANG_Common.Tests
{
    public class SignedHelperTests
    {
        private static readonly string Bin = AppContext.BaseDirectory;
        private static readonly string[] Names = WeldeVelCertificates.WELDEVEL_COMMON_NAMES;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test has its own empty folder.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("helpers").FullName;

        public SignedHelperTests()
        {
            // Reading Root runs TestSetup's static start, once per process, before any test body.
            _ = TestSetup.Root;
        }

        /// <summary>
        /// A copy of the signed zup.exe in this test's folder, with its signature when asked.
        /// </summary>
        private string CopyZup(bool withSignature)
        {
            // File.Copy throws when the target exists, so CopyZup can be called only once per
            // test.
            File.Copy(Path.Combine(Bin, "zup.exe"), Path.Combine(_folder, "zup.exe"));
            if (withSignature) File.Copy(Path.Combine(Bin, "zup.exe.p7s"), Path.Combine(_folder, "zup.exe.p7s"));
            return Path.Combine(_folder, "zup.exe");
        }

        [Fact]
        public void WriteDump_WritesADumpOfThisProcess_OnlyWithAFittingSignature()
        {
            // The dump is expected in this folder, named <entry
            // assembly>_<yyyyMMdd_HHmmss_fff>_<guid as 32 hex digits>.dmp; in the pattern {{8}}
            // stands for {8}, and {id:N} drops the guid's hyphens.
            CommonDotNET.ErrorHandling.SetDumpPath(_folder);
            Guid id = Guid.NewGuid();

            string dump = ErrorHandling.WriteDump(id);

            Assert.True(new FileInfo(dump).Length > 0);
            Assert.Matches($@"^{Assembly.GetEntryAssembly().GetName().Name}_\d{{8}}_\d{{6}}_\d{{3}}_{id:N}\.dmp$", Path.GetFileName(dump));
            File.Delete(dump);

            string signature = Path.Combine(Bin, "DumpProc.exe.p7s");
            // Giving DumpProc.exe the signature of zup.exe keeps the file signed but not matching,
            // so WriteDump must return null; the finally restores the kept signature even when the
            // assert fails.
            File.Move(signature, signature + ".kept");
            try
            {
                File.Copy(Path.Combine(Bin, "zup.exe.p7s"), signature);
                Assert.Null(ErrorHandling.WriteDump(id));
            }
            finally
            {
                File.Move(signature + ".kept", signature, overwrite: true);
            }
        }

        [Fact]
        public void Execute_RunsASignedHelper_AndGivesItsExitCode()
        {
            string archive = Path.Combine(_folder, "run.zip");
            // Execute is true because the helper ran; exitCode 0 and the archive show that zup
            // received its arguments.
            Assert.True(TrustedProcessExecutor.Execute(out int exitCode, Bin, "zup.exe", $"ArchiveFullFile={archive} Paths={Bin}", Names));
            Assert.Equal(0, exitCode);
            Assert.True(File.Exists(archive));

            // With no ArchiveFullFile, zup fails.
            Assert.True(TrustedProcessExecutor.Execute(out exitCode, Bin, "zup.exe", "", Names));
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void Execute_RefusesEmptyWhitelistUnsignedFileAndOtherSigners()
        {
            string unsigned = CopyZup(withSignature: false);

            // An empty list refuses even a validly signed helper, and -1 means nothing was
            // started.
            Assert.False(TrustedProcessExecutor.Execute(out int exitCode, Bin, "zup.exe", "", new string[0]));
            Assert.Equal(-1, exitCode);
            // This copy has no .p7s beside it.
            Assert.False(TrustedProcessExecutor.Execute(out exitCode, _folder, Path.GetFileName(unsigned), "", Names));
            Assert.Equal(-1, exitCode);
            // Valid signature, but a signer that is not in the list.
            Assert.False(TrustedProcessExecutor.Execute(out exitCode, Bin, "zup.exe", "", new[] { "Someone Else Ltd." }));
            Assert.Equal(-1, exitCode);
        }

        [Fact]
        public void ExecuteAsUser_StartsASignedHelper()
        {
            string archive = Path.Combine(_folder, "user.zip");

            // ExecuteAsUser does not wait for the helper, so the test polls for its archive.
            Assert.True(TrustedProcessExecutor.ExecuteAsUser(out _, Bin, "zup.exe", $"ArchiveFullFile={archive}", Names));

            Assert.True(TestSetup.AppearsWithin10s(archive));
        }

        [Fact]
        public void IsCPSigned_TrueForASignedHelper_FalseOnceAByteChanges()
        {
            string helper = CopyZup(withSignature: true);
            Assert.True(WeldeVelCertificates.IsCPSigned(helper));

            byte[] bytes = File.ReadAllBytes(helper);
            // Flips the lowest bit of the second-to-last byte; the unchanged .p7s still signs the
            // original bytes, so the check must fail.
            bytes[^2] ^= 1;
            File.WriteAllBytes(helper, bytes);
            Assert.False(WeldeVelCertificates.IsCPSigned(helper));
        }
    }
}
