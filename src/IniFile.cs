using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CDM
{
    /// <summary>
    /// Reads a Windows profile (INI) file: "[section]" lines, then "key=value" lines. Lines
    /// starting with ';' are comments; section and key names match without regard to case.
    /// </summary>
    internal class IniFile
    {
        private readonly string _path;
        private readonly Dictionary<string, Dictionary<string, string>> _sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing file gives an empty profile; ask Exists to tell the two apart.
        /// </summary>
        public IniFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
                return;

            Dictionary<string, string> section = null;
            foreach (string raw_line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw_line.Trim();
                if (line.StartsWith(";"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!_sections.TryGetValue(name, out section))
                    {
                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        _sections.Add(name, section);
                    }
                    continue;
                }
                int equals = line.IndexOf('=');
                // The first value given for a key is the one kept.
                if (section != null && equals > 0 && !section.ContainsKey(line.Substring(0, equals).Trim()))
                    section.Add(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
            }
        }

        public bool Exists()
        {
            return File.Exists(_path);
        }

        public string GetValue(string section, string key, string default_value)
        {
            Dictionary<string, string> values;
            string value;
            if (_sections.TryGetValue(section, out values) && values.TryGetValue(key, out value))
                return value;
            return default_value;
        }

        /// <summary>
        /// Empty for an absent section.
        /// </summary>
        public Dictionary<string, string> GetValues(string section)
        {
            Dictionary<string, string> values;
            if (_sections.TryGetValue(section, out values))
                return values;
            return new Dictionary<string, string>();
        }
    }
}
