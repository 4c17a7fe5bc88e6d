/*
 * Loads one process-wide configuration element from the app.config of a chosen assembly and lets a
 * subclass validate it through Configure. Load relies on the configuration system constructing the
 * subclass while it reads the section, because only the constructor fills the shared _singleton.
 * After Configure succeeds, the instance is sealed and records which assembly and section it came
 * from. Outside unit tests, a second Load on a sealed instance throws.
 */
using System.Configuration;
using System.Reflection;
using CommonConfig;
using CommonDotNET;
using System;

namespace ZANG_Common
{
    public abstract class ZANGEnv : ConfigurationElement
    {
        public const string DEFAULT_SECTION_NAME = "BaseEnv";
        public const string ZANG_OVERRIDE = @"HKLM\Software\WeldeVel\OverrideVBaseEnvSectionName";

        /// <summary>
        /// Shared by all subclasses, so a process holds at most one loaded environment at a time.
        /// </summary>
        private static ZANGEnv _singleton = null;

        public static bool Load(Type loader = null, string sectionName = null)
        {
            string sectionToLoad = sectionName ?? CommonConfig.ConfigurationFactory.OverrideSection(ZANG_OVERRIDE, DEFAULT_SECTION_NAME);

            // Under unit testing the message is only logged and loading continues, replacing the
            // earlier instance.
            if (_singleton?.IsSealed == true)
            {
                string msg = $@"ZANGEnv Load({loader}, {sectionToLoad}) cannot be called twice. Original call was Load({_singleton.LoadAssembly},{_singleton.LoadedConfig}). This is a program error.";
                if (!RootProperties.IsUnitTesting)
                {
                    throw new ApplicationException(msg);
                }
                else
                {
                    Logger.Warning(msg);
                }
            }

            // Cleared so that the check after GetSection sees only an instance created by this
            // load.
            _singleton = null;

            Assembly assembly = loader?.Assembly ?? Assembly.GetEntryAssembly();

            Logger.Info($@"ZANGEnv sub-class loading section {sectionToLoad} from assembly {assembly.GetName().Name}");

            // Reach the configuration file.
            Logger.Info($@"Loading app.config from {assembly.FullName}");
            var cfg = ConfigurationManager.OpenExeConfiguration(assembly.Location);
            if (cfg == null)
            {
                Logger.Error($@"Failed to load ZANGEnv for {assembly.GetName().Name} at {assembly.Location}. This is a program error.");
                return false;
            }

            Logger.Info($@"Loading section {sectionToLoad}");

            // Load the Enviro for Config.
            ConfigurationSection sec = cfg.GetSection(sectionToLoad);
            if (sec == null)
            {
                Logger.Error($@"Failed to load ZANGEnv to load {sectionToLoad} from {assembly.GetName().Name}. This is a program error.");
                return false;
            }

            // Still null when reading the section constructed no ZANGEnv subclass, because nothing
            // else assigns _singleton.
            if (_singleton == null)
            {
                Logger.Error($@"Failed to load ZANGEnv to load from section {sectionToLoad} {assembly.GetName().Name}. This is a program error.");
                return false;
            }
            else if (_singleton.Configure())
            {
                _singleton.LoadAssembly = assembly.FullName;
                _singleton.LoadedConfig = sectionToLoad;
                _singleton.IsSealed = true;
            }

            // False when Configure returned false. The instance then stays unsealed, so a later
            // Load may retry without the program-error check firing.
            return _singleton.IsSealed;
        }

        protected abstract bool Configure();

        protected bool IsSealed { get; private set; }
        protected string LoadAssembly { get; private set; }
        protected string LoadedConfig { get; private set; }

        protected ZANGEnv()
        {
            _singleton = this;
        }
    }
}
