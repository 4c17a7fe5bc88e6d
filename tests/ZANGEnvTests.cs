/*
 * Tests that ZANGEnv.Load finds a named configuration section, runs its subclass's Configure and
 * returns that result. TestEnv records the instance that ran in a static property, and the
 * RootProperties.IsUnitTesting flag decides whether a repeated load is allowed. Tests that clear
 * the flag set it back in a finally block, because both statics are shared across tests.
 */
using System;
using System.Configuration;
using CommonConfig;
using Xunit;

namespace ZANG_Common.Tests
{
    public class TestEnv : ZANGEnv
    {
        /// <summary>
        /// Static, so a test can see which instance Load configured.
        /// </summary>
        public static TestEnv Configured { get; set; }

        [ConfigurationProperty("Name")]
        public string Name => (string)this["Name"];

        [ConfigurationProperty("Fails", DefaultValue = false)]
        public bool Fails => (bool)this["Fails"];

        protected override bool Configure()
        {
            Configured = this;
            // Configured is set before this, so a failing load still shows which section ran.
            return !Fails;
        }
    }

    public class TestEnvSection : ConfigurationSection
    {
        [ConfigurationProperty("Env")]
        public TestEnv Env => (TestEnv)this["Env"];
    }

    public class ZANGEnvTests
    {
        public ZANGEnvTests()
        {
            // The value is discarded; only the access is needed.
            _ = TestSetup.Root;
            RootProperties.IsUnitTesting = true;
        }

        [Fact]
        public void Load_ConfiguresTheSectionsSubclass_AndReloadsUnderUnitTests()
        {
            TestEnv.Configured = null;
            Assert.True(ZANGEnv.Load(typeof(ZANGEnvTests), "TestEnv"));
            Assert.Equal("test", TestEnv.Configured.Name);
            TestEnv first = TestEnv.Configured;

            Assert.True(ZANGEnv.Load(typeof(ZANGEnvTests), "TestEnv"));
            // With the flag on, a reload builds and configures a new instance.
            Assert.NotSame(first, TestEnv.Configured);
        }

        [Fact]
        public void SecondLoad_ThrowsOutsideUnitTests()
        {
            Assert.True(ZANGEnv.Load(typeof(ZANGEnvTests), "TestEnv"));
            RootProperties.IsUnitTesting = false;
            try
            {
                // One load has succeeded above, so a second load with the flag off must throw.
                Assert.Throws<ApplicationException>(() => ZANGEnv.Load(typeof(ZANGEnvTests), "TestEnv"));
            }
            finally
            {
                RootProperties.IsUnitTesting = true;
            }
        }

        [Fact]
        public void MissingSectionOrFailedConfigure_GivesFalse_AndALaterLoadMayTryAgain()
        {
            Assert.False(ZANGEnv.Load(typeof(ZANGEnvTests), "NoSuchSection"));

            TestEnv.Configured = null;
            Assert.False(ZANGEnv.Load(typeof(ZANGEnvTests), "FailEnv"));
            Assert.Equal("fail", TestEnv.Configured.Name);

            RootProperties.IsUnitTesting = false;
            try
            {
                // The failed loads above do not count, so this load succeeds even with the flag
                // off.
                Assert.True(ZANGEnv.Load(typeof(ZANGEnvTests), "TestEnv"));
            }
            finally
            {
                RootProperties.IsUnitTesting = true;
            }
        }
    }
}
