/*
 * Sets up configuration, crash handling and logging, in a fixed order, for three kinds of process:
 * tests, elevated processes and unelevated processes. Each initializer first hooks the
 * unhandled-exception handlers, then sets the dump folder (except for tests), then loads root
 * properties from a named section. Logging starts last because it reads
 * RootProperties.LogsDirectory. For elevated and unelevated processes, the section name comes from
 * OverrideSection, given a registry value location and a default name.
 */
using CommonConfig;
using System;
using System.IO;
using CommonDotNET;

namespace ZANG_Common
{
    /// <summary>
    /// Contains the paths to access the configuration elevated, unelevated or test
    /// </summary>
    public static class ZANG_ConfigurationFactory
    {
        /// <summary>
        /// Embedded resource names passed to Logger4netUtils.LoadConfiguration;
        /// SafeLoadLoggerConfig also uses them as fallbacks.
        /// </summary>
        public const string ZANG_LOG4NET_CONFIG = "Resources.Config.log.xml";

        public const string ZANG_LOG4NET_CONFIG_CONSOLE = "Resources.Config4console.log.xml";

        public const string ZANG_OVERRIDE_ELEVATED = @"HKLM\Software\WeldeVel\OverrideZANGElevatedSectionName";
        public const string ZANG_OVERRIDE_NON_ELEVATED = @"HKLM\Software\WeldeVel\OverrideZANGUnelevatedSectionName";

        static private void InitializeErrorHandling()
        {
            // Handlers run in subscription order, so the common handler runs before the local one.
            // Each call to an initializer adds another pair of subscriptions.
            AppDomain.CurrentDomain.UnhandledException += CommonDotNET.ErrorHandling.UnhandledException;
            AppDomain.CurrentDomain.UnhandledException += ErrorHandling.UnhandledException;
        }

        /// <summary>
        /// Initialize configuration for testing
        /// </summary>
        public static void InitializeTest(Type logConfigLoader, string log4netConfig = ZANG_LOG4NET_CONFIG)
        {
            InitializeErrorHandling();

            // Test runs use the fixed TestConfig section and set no crash dump folder.
            CommonConfig.ConfigurationFactory.LoadRootProperties(typeof(ZANG_ConfigurationFactory), "TestConfig");

            try
            {
                // Created so logging and data access have their folders. Any failure here is
                // ignored.
                Directory.CreateDirectory(RootProperties.LogsDirectory);
                Directory.CreateDirectory(RootProperties.DataDirectory);
            }
            catch { }

            InitializeLogging(logConfigLoader, log4netConfig);
        }

        /// <summary>
        /// Initialize configuration for service 
        /// </summary>
        public static void InitializeElevatedProcess(Type logConfigLoader, string log4netConfig = ZANG_LOG4NET_CONFIG)
        {
            InitializeErrorHandling();

            // Set before root properties are loaded, so a dump path exists even if that load
            // fails.
            SetCrashDumpLocation(isElevated: true);

            string section = CommonConfig.ConfigurationFactory.OverrideSection(
                ZANG_OVERRIDE_ELEVATED, "Config_Elevated");

            CommonConfig.ConfigurationFactory.LoadRootProperties(
                typeof(ZANG_ConfigurationFactory), section);
            
            InitializeLogging(logConfigLoader, log4netConfig);
        }

        /// <summary>
        /// Initialize configuration for agent (per interactive user)
        /// </summary>
        public static void InitializeUnelevatedProcess(
            Type logConfigLoader, 
            string log4netConfig = ZANG_LOG4NET_CONFIG)
        {
            InitializeErrorHandling();

            SetCrashDumpLocation(isElevated: false);

            string section = CommonConfig.ConfigurationFactory.OverrideSection(
                ZANG_OVERRIDE_NON_ELEVATED, "Config_Unelevated");

            // Unlike the elevated path, this uses the Unelevated loader, which fits a per-user
            // process.
            CommonConfig.ConfigurationFactory.LoadRootPropertiesUnelevated(
                typeof(ZANG_ConfigurationFactory), section);

            InitializeLogging(logConfigLoader, log4netConfig);
        }
        public static void InitializeLogging(Type logConfigLoader, string log4netConfig = ZANG_LOG4NET_CONFIG)
        {
            // Resolved first, so a config that fails to load from the caller's assembly falls back
            // to this assembly's copy.
            string loaderName = SafeLoadLoggerConfig(logConfigLoader, log4netConfig);

            // Needs RootProperties.LogsDirectory, which is why every initializer loads root
            // properties before calling this.
            Logger4netUtils.InitLogger4net(RootProperties.LogsDirectory, logConfigLoader.Assembly.GetName().Name, loaderName);
            // Installed as the Logger policy with overwrite, replacing any policy set earlier.
            Logger.SetPolicy(new Logger4net(), overwrite: true);
            Logger.Info("LOGGING INITIALIZED FOR " + logConfigLoader.Assembly.GetName().Name);

            // Records the access control lists of the assured paths as the first entries of the
            // new log.
            Logger.Info(CommonDotNET.AccessControl.ToDACLString(CommonConfig.ConfigurationFactory.GetAssuredPaths()));
        }

        static private string SafeLoadLoggerConfig(Type loader, string log4netConfig = ZANG_LOG4NET_CONFIG)
        {
            try
            {
                return Logger4netUtils.LoadConfiguration(loader, log4netConfig);
            }
            catch
            {
                // Any exception from the caller's resource leads here, not only a missing
                // resource. The fallback keeps the console choice, and an exception in the
                // fallback propagates to the caller.
                if (log4netConfig == ZANG_LOG4NET_CONFIG_CONSOLE)
                {
                    return Logger4netUtils.LoadConfiguration(typeof(ZANG_ConfigurationFactory), ZANG_LOG4NET_CONFIG_CONSOLE);
                }
                return Logger4netUtils.LoadConfiguration(typeof(ZANG_ConfigurationFactory), ZANG_LOG4NET_CONFIG);
            }
        }

        /// <summary>
        /// Dumps go under CommonApplicationData, for example "WeldeVel\System\Logs" for the service
        /// and "WeldeVel\User\Logs" for the agent.
        /// </summary>
        static private void SetCrashDumpLocation(bool 
            isElevated, Environment.SpecialFolder specialFolder = Environment.SpecialFolder.CommonApplicationData)
        {
            // Example: an elevated process gets <CommonApplicationData>\<vendor
            // folder>\System\Logs, and an unelevated one gets the same path ending in User\Logs.
            string place = $@"WeldeVel\{(isElevated ? "System" : "User")}\Logs";
            CommonDotNET.ErrorHandling.SetDumpPath(Path.Combine(Environment.GetFolderPath(specialFolder), place));
        }
    }
}
