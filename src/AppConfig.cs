/*
 * Parses VPNTray.ini by hand, line by line. Keys under [Settings] go into one dictionary, and each
 * [Check] header starts a new dictionary kept in file order. Any other section, and any line
 * before the first header, is ignored. Load resolves ItcFile, PollTime and PowerMode from the
 * settings. CreateControllers can then be called to turn each kept check into a controller that
 * shares the given VariableStore.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VPNTray
{
    /// <summary>
    /// Reads VPNTray.ini: the [Settings] section and one [Check] section per row, in window order.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// The data file of the local control script; a relative path is taken from the ini's folder.
        /// </summary>
        public string ItcFile { get; private set; }
        /// <summary>
        /// Kept at 10 when PollTime is missing or not an integer.
        /// </summary>
        public int PollTime { get; private set; } = 10;
        public bool PowerMode { get; private set; }

        /// <summary>
        /// Stays private; it is only read back through CreateControllers.
        /// </summary>
        private readonly List<Dictionary<string, string>> _checks = new List<Dictionary<string, string>>();

        public static AppConfig Load(string path)
        {
            var config = new AppConfig();
            // Keys are case-insensitive, so "itcfile" fills ItcFile.
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> section = null;

            foreach (var rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                // Blank lines and lines starting with ';' are comments.
                if (line.Length == 0 || line.StartsWith(";"))
                    continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    section = null;
                    // Every [Check] header adds a new dictionary, even an empty one. A repeated
                    // [Settings] header writes into the same dictionary, so a later key overwrites
                    // an earlier one.
                    if (name.Equals("Settings", StringComparison.OrdinalIgnoreCase))
                        section = settings;
                    else if (name.Equals("Check", StringComparison.OrdinalIgnoreCase))
                        config._checks.Add(section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                    continue;
                }

                // A line needs a non-empty key before '=' and a current section. For example,
                // "PollTime = 5" stores key "PollTime" with value "5".
                int equals = line.IndexOf('=');
                if (section != null && equals > 0)
                    section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }

            // Path.Combine returns a rooted second path unchanged, so an absolute ItcFile is kept.
            // A missing ItcFile yields just the ini's folder.
            config.ItcFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), settings.GetValueOrDefault("ItcFile", string.Empty));
            if (int.TryParse(settings.GetValueOrDefault("PollTime", null), out int pollTime))
                config.PollTime = pollTime;
            // bool.TryParse ignores case; any other text leaves PowerMode false.
            bool.TryParse(settings.GetValueOrDefault("PowerMode", null), out bool powerMode);
            config.PowerMode = powerMode;
            return config;
        }

        /// <summary>
        /// Creates one controller per [Check] section in file order; an unknown Type is skipped.
        /// </summary>
        public List<BaseCheckController> CreateControllers(VariableStore variableStore)
        {
            var controllers = new List<BaseCheckController>();
            foreach (var check in _checks)
            {
                // A missing Type becomes empty, matches no case and is skipped like an unknown
                // one.
                switch (check.GetValueOrDefault("Type", string.Empty).ToLowerInvariant())
                {
                    case "display":
                        controllers.Add(new DisplayController(check, variableStore));
                        break;
                    case "ping":
                        controllers.Add(new PingCheckController(check, variableStore));
                        break;
                    case "geoip":
                        controllers.Add(new GeoIpController(check, variableStore));
                        break;
                    case "separator":
                        controllers.Add(new SeparatorController(check, variableStore));
                        break;
                    case "service":
                        controllers.Add(new ServiceMonitorController(check, variableStore));
                        break;
                }
            }
            return controllers;
        }
    }
}
