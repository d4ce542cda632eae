/*
 * Parses an INI file once into an in-memory map of sections to key/value pairs, with both looked
 * up case-insensitively, and answers lookups from that map. The constructor requires the file to
 * exist and loads it at once, so an existing instance does not see later changes to the file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.DynamicWallpaper
{
    internal class IniFileHelper
    {
        private readonly Dictionary<string, Dictionary<string, string>> _data;

        public IniFileHelper(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("INI file not found.", path);

            _data = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Load(path);
        }

        private void Load(string path)
        {
            string currentSection = null;

            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (string.IsNullOrEmpty(line)) continue;
                // Lines starting with ; or # are comments; non-header lines without '=' are
                // skipped further below.
                if (line.StartsWith(";") || line.StartsWith("#")) continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Header text is trimmed, so "[ BIOS Strings ]" gives "BIOS Strings"; a
                    // repeated header merges into the existing section.
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    if (!_data.ContainsKey(currentSection))
                        _data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    continue;
                }

                if (!line.Contains("=")) continue;

                // Splits at the first '=' only, so "a=b=c" gives key "a" and value "b=c".
                var parts = line.Split(new[] { '=' }, 2);
                string key = parts[0].Trim();
                string val = parts.Length > 1 ? parts[1].Trim() : "";

                // Pairs that appear before any header go into a section named DEFAULT.
                if (currentSection == null) currentSection = "DEFAULT";
                if (!_data.ContainsKey(currentSection))
                    _data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // A later duplicate key overwrites the earlier value.
                _data[currentSection][key] = val;
            }
        }

        public string Get(string section, string key, string defaultValue = null)
        {
            if (_data.TryGetValue(section, out var sec) && sec.TryGetValue(key, out var val))
                return val;

            return defaultValue;
        }
    }
}
