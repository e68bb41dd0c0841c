/*
 * Parses command-line options into one shared, case-insensitive dictionary of string values, which
 * a parameter file can then extend or override. instantiate clears the dictionary, so it must run
 * before any lookup. loadParamFile runs after it, so file entries replace command-line ones.
 * Argument and Diag then read values through getOption, hasOption and allOptions.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CDM
{
    internal static class CLParser
    {
        /// <summary>
        /// Accepts -name or /name with an optional =value whose surrounding quotes are dropped:
        /// -Loops=5 gives loops=5 and -Mode="fast" gives mode=fast.
        /// </summary>
        private static readonly Regex option_regex = new Regex("^(?:/|-)([A-Za-z0-9]+)(=\"?(.*?)\"?)?$");

        private static Dictionary<string, string> _options = new Dictionary<string, string>();

        #region Exceptions
        internal class NoOptionExistsException : CDMException
        {
            public NoOptionExistsException(string value)
                : base(990518, "CDMCoreError(NoOptionExists): " + value + " is not a option.")
            {

            }
        }

        internal class InvalidOptionException : CDMException
        {
            public InvalidOptionException(string value)
                : base(990518, "CDMCoreError(InvalidOption): " + value + " is not a valid option.")
            {

            }
        }
        internal class InvalidParamSectionException : CDMException
        {
            public InvalidParamSectionException(string value)
                : base(990518, "CDMCoreError(InvalidParamSection): " + value + " is not a valid section of this paramfile.")
            {
            }
        }
        internal class ParamfileMissingException : CDMException
        {
            public ParamfileMissingException(string value)
                : base(990518, "CDMCoreError(ParamfileMissing): " + value + " does not exist.")
            {
            }
        }

        #endregion

        #region Interface
        internal static void instantiate(string[] args)
        {
            _options.Clear();
            foreach (string arg in args)
            {
                Match m = option_regex.Match(arg);
                // An argument that does not fit the pattern, such as a bare word or --x, throws
                // InvalidOptionException.
                if (m.Value == "" || m.Groups[1].Value == "")
                {
                    throw new InvalidOptionException(arg);
                }
                // A flag with no value or an empty value is stored as "true", so /verbose gives
                // verbose=true.
                _options.Add(m.Groups[1].Value.ToLower(), m.Groups[3].Value!="" ? m.Groups[3].Value : "true");
            }

        }

        internal static void loadParamFile(string paramfilename, string paramsection)
        {
            IniFile ini_file = new IniFile(paramfilename);
            if (ini_file.Exists())
            {
                Dictionary<string, string> section = ini_file.GetValues(paramsection);
                // A section with no entries throws rather than silently loading nothing.
                if (section.Count < 1)
                {
                    throw new InvalidParamSectionException(paramsection);
                }

                foreach (string key in section.Keys)
                {
                    // Leading dashes are stripped, so -loops in the file lands on the same entry
                    // as the command-line option, and the file's value wins.
                    string cleankey = key.TrimStart('-').ToLower();
                    if (!_options.ContainsKey(cleankey))
                    {
                        _options.Add(cleankey, section[key]);
                    }
                    else
                    {
                        _options[cleankey] = section[key];
                    }
                }
            }
            else
            {
                throw new ParamfileMissingException(paramfilename);
            }
        }

        internal static string getOption(string optionname)
        {
            optionname = optionname.ToLower();
            if (_options.ContainsKey(optionname))
            {
                return _options[optionname];
            }
            // An unknown name throws here, so callers that treat an option as optional check
            // hasOption first.
            throw new NoOptionExistsException(optionname);
        }

        internal static bool hasOption(string optionname)
        {
            optionname = optionname.ToLower();
            return _options.ContainsKey(optionname);
        }

        internal static void setOption<Param>(string name, Param value)
        {
            // Stores the value's ToString and overwrites any existing entry.
            _options[name.ToLower()] = value.ToString();
        }

        internal static ICollection<string> allOptions()
        {
            // Returns the dictionary's live key view, which reflects later changes.
            return _options.Keys;
        }
        #endregion
    }
}
