/*
 * Tests the move of an old product's data folder into the common data directory: old files replace
 * new files of the same name, subfolders come along, and the emptied product folder is removed
 * while its parent stays. With no old folder, every file and folder under TMP must stay as it was.
 * Each test starts from the test configuration, so the data directory lies under TMP.
 */
using System;
using System.IO;
using CommonConfig;
using Xunit;

namespace ZANG_Common.Tests
{
    public class UpgradeTests
    {
        // TestConfig's DataDirectory is %TMP%/WeldeVel/ZANG/Data, so the upgrade root is %TMP%.
        private static readonly string UpgradeRoot = Environment.GetEnvironmentVariable("TMP");

        public UpgradeTests()
        {
            _ = TestSetup.Root;
            // Loading the test configuration again keeps RootProperties on it even after a test
            // that loaded another section.
            ZANG_ConfigurationFactory.InitializeTest(typeof(UpgradeTests));
        }

        [Fact]
        public void OldDataIsMovedIntoDataDirectory_AndEmptiedFoldersRemoved()
        {
            string oldData = Path.Combine(UpgradeRoot, "OldProduct", "Data");
            Directory.CreateDirectory(Path.Combine(oldData, "sub"));
            File.WriteAllText(Path.Combine(oldData, "settings.db"), "old");
            File.WriteAllText(Path.Combine(oldData, "sub", "events.db"), "events");
            // A newer settings.db already exists, so the assert below proves the old copy replaces
            // it.
            File.WriteAllText(Path.Combine(RootProperties.DataDirectory, "settings.db"), "new");

            UpgradeUtils.UpgradeProductDataToCommonData("OldProduct");

            Assert.Equal("old", File.ReadAllText(Path.Combine(RootProperties.DataDirectory, "settings.db")));
            Assert.Equal("events", File.ReadAllText(Path.Combine(RootProperties.DataDirectory, "sub", "events.db")));
            Assert.False(Directory.Exists(Path.Combine(UpgradeRoot, "OldProduct")));
            // Only the product's folder goes; the root above it must stay.
            Assert.True(Directory.Exists(UpgradeRoot));
        }

        [Fact]
        public void WithNoOldFolder_NothingChanges()
        {
            File.WriteAllText(Path.Combine(RootProperties.DataDirectory, "kept.db"), "kept");
            // Assert.Equal compares the listings entry by entry, so any added, removed or renamed
            // entry fails the test.
            string[] before = Directory.GetFileSystemEntries(UpgradeRoot, "*", SearchOption.AllDirectories);

            UpgradeUtils.UpgradeProductDataToCommonData("NoSuchProduct");

            Assert.Equal(before, Directory.GetFileSystemEntries(UpgradeRoot, "*", SearchOption.AllDirectories));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(RootProperties.DataDirectory, "kept.db")));
        }
    }
}
