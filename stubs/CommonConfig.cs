// Stand-in for the maker's CommonConfig library, which can't be had: the root properties of a
// process, read from a section of a loader assembly's own .config file.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace CommonConfig
{
    /// <summary>
    /// The process's root properties, filled by ConfigurationFactory's loads.
    /// </summary>
    public static class RootProperties
    {
        public static string DataDirectory { get; set; }
        public static string LogsDirectory { get; set; }
        public static bool IsUnitTesting { get; set; }
        public static string ApplicationExcecutionPath { get; set; } = AppContext.BaseDirectory;
        public static int PE_ProcessingTimeout { get; set; } = 60000;
    }

    /// <summary>
    /// A config section that holds root properties, for example
    /// &lt;Config_Elevated DataDirectory="%ProgramData%/WeldeVel/ZANG/Data" LogsDirectory="..." /&gt;.
    /// </summary>
    public class RootPropertiesSection : ConfigurationSection
    {
        [ConfigurationProperty("DataDirectory", IsRequired = true)]
        public string DataDirectory => (string)this["DataDirectory"];

        [ConfigurationProperty("LogsDirectory", IsRequired = true)]
        public string LogsDirectory => (string)this["LogsDirectory"];

        [ConfigurationProperty("IsUnitTesting", DefaultValue = false)]
        public bool IsUnitTesting => (bool)this["IsUnitTesting"];

        [ConfigurationProperty("PE_ProcessingTimeout", DefaultValue = 60000)]
        public int PE_ProcessingTimeout => (int)this["PE_ProcessingTimeout"];
    }

    public static class ConfigurationFactory
    {
        private static readonly List<string> _assuredPaths = new List<string>();

        /// <summary>
        /// Reads the section from the loader assembly's .config file, fills RootProperties and
        /// creates its folders (the assured paths).
        /// </summary>
        public static void LoadRootProperties(Type loader, string section)
        {
            Load(loader, section);
            _assuredPaths.AddRange(new[] { RootProperties.DataDirectory, RootProperties.LogsDirectory });
            _assuredPaths.ForEach(path => Directory.CreateDirectory(path));
        }

        /// <summary>
        /// The same read without service rights: no folder is assured.
        /// </summary>
        public static void LoadRootPropertiesUnelevated(Type loader, string section)
        {
            Load(loader, section);
        }

        public static IEnumerable<string> GetAssuredPaths()
        {
            return _assuredPaths.ToArray();
        }

        /// <summary>
        /// The section name stored at that HKLM value. This machine has no registry, so the default
        /// name stands.
        /// </summary>
        public static string OverrideSection(string registryValuePath, string defaultName)
        {
            return defaultName;
        }

        private static void Load(Type loader, string section)
        {
            var cfg = ConfigurationManager.OpenExeConfiguration(loader.Assembly.Location);
            var props = cfg.GetSection(section) as RootPropertiesSection
                ?? throw new ConfigurationErrorsException($"No section {section} in {cfg.FilePath}");
            _assuredPaths.Clear();
            RootProperties.DataDirectory = Environment.ExpandEnvironmentVariables(props.DataDirectory);
            RootProperties.LogsDirectory = Environment.ExpandEnvironmentVariables(props.LogsDirectory);
            RootProperties.IsUnitTesting = props.IsUnitTesting;
            RootProperties.PE_ProcessingTimeout = props.PE_ProcessingTimeout;
        }
    }
}
