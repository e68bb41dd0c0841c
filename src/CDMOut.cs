/*
 * Writes line-based status commands (LogMessage, UpdatePercentage, TestFailed, ReportFailure,
 * EndOfTest) to standard output and resolves localized message text. instantiate must run first.
 * It switches the console to UTF-8 and loads at most one message file into _resource_file.
 * getResourceString then looks messages up by locale and id, and falls back to the caller's
 * default text when no file was loaded.
 */
using static CDM.DataCollection;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace CDM
{
    public static class CDMOut
    {
        /// <summary>
        /// Stays null when instantiate finds no message file or has not run; getResourceString
        /// checks for this.
        /// </summary>
        private static IniFile _resource_file = null;

        /// <summary>
        /// Message ids and error codes used by the manager itself.
        /// </summary>
        public static class MessageId
        {
            public const uint NO_SUBTEST_SELECTED = 990501;
            public const uint UNHANDLED_EXCEPTION = 990502;
            public const uint TEST_TERMINATED = 990503;
            public const uint SELECT_FROM_LIST = 990504;
            public const uint PLAIN_TEXT = 990505;
        }

        private static readonly Regex message_regex = new Regex(@"\.exe");
        /// <summary>
        /// Every %s in a message is replaced by the single parameter.
        /// </summary>
        private static readonly Regex string_replace = new Regex("%s");
        /// <summary>
        /// The greedy match runs up to the last dot, so a type's namespace is removed.
        /// </summary>
        private static readonly Regex simple_type_regex = new Regex(@"^(.*)\.");

        internal class IntegratorMSGFileMissingException : CDMException
        {
            public IntegratorMSGFileMissingException(string value)
                : base(990518, "CDMCoreError(IntegratorMSGFileMissing): " + value + " does not exist.")
            {
            }
        }

        ///// <summary>
        ///// Needed to enable UTF characters on the output
        ///// </summary>
        public static void instantiate()
        {
            Console.OutputEncoding = System.Text.Encoding.GetEncoding("UTF-8");

            string integratorMsgFileName = getIntegratorMsgFileFromCmdLine();
            // An explicitly named message file takes priority and must exist; if it is missing,
            // this throws instead of falling back to the default names.
            if (integratorMsgFileName != "")
            {
                if (File.Exists(integratorMsgFileName))
                {
                    _resource_file = new IniFile(integratorMsgFileName);
                    return;
                }
                throw new IntegratorMSGFileMissingException(integratorMsgFileName);
            }

            // This is the probability order
            if (File.Exists(getCustomMessageFileName()))
            {
                // Fallback names are tried in order x_<name>.msg, <name>.msg, nonui_<name>.msg,
                // x_nonui<name>.msg. For a process Fan.exe that is x_Fan.msg, Fan.msg,
                // nonui_Fan.msg, then x_nonuiFan.msg, and the first that exists is loaded.
                _resource_file = new IniFile(getCustomMessageFileName());
            }
            else if (File.Exists(getMessageFileName()))
            {
                _resource_file = new IniFile(getMessageFileName());
            }
            else if (File.Exists(getNonUIMessageFileName()))
            {
                _resource_file = new IniFile(getNonUIMessageFileName());
            }
            else if (File.Exists(getNonUICustomMessageFileName()))
            {
                _resource_file = new IniFile(getNonUICustomMessageFileName());
            }
        }

        ///// <summary>
        ///// Reports how much of the test has been completed
        ///// </summary>
        ///// <param name="percentage">How much of the test has been completed</param>
        public static void UpdatePercentage(uint percentage)
        {
            // Values above 100 are clamped, so 130 is reported as UpdatePercentage 100.
            if (percentage > 100)
                percentage = 100;
            Console.WriteLine("UpdatePercentage " + percentage);
        }

        public static string getResourceString<ParamType>(uint id, ParamType p,
            string default_string = "", string locale = "")
        {
            // Without a message file the default text is used, with the same %s substitution.
            if (_resource_file == null) // This can mean that .msg file for the diag doesn't exist
            {
                return string_replace.Replace(default_string, p.ToString());
            }
            // An empty locale means the current locale option is used.
            if (locale == "")
            {
                locale = DiagManager.getOption<string>("locale");
            }
            // The section is the locale and the key is the id in decimal, with default_string
            // passed for a missing entry; "%s files found" with p = 3 gives "3 files found".
            string msg = _resource_file.GetValue(locale, id.ToString(), default_string);
            return string_replace.Replace(msg, p.ToString());
        }

        public static string getResourceString(uint id, string default_string = "")
        {
            // Substituting "%s" for itself leaves placeholders in place, so the caller gets the
            // raw template.
            return getResourceString(id, "%s", default_string, "");
        }

        public static void LogMessage<ParamType>(uint id, ParamType parameter, CDMOutLogOption logtype = CDMOutLogOption.Debug)
        {
            // Emits LogMessage, the numeric log type, the id, the quoted parameter text and an
            // empty quoted field.
            Console.Out.WriteLine(string.Format("LogMessage {0} {1} \"{2}\" \"\"", (int)logtype, id, parameter));
        }

        public static void Debug<ParamType>(ParamType output)
        {
            // Debug output always uses message id 20000 with the default Debug log type.
            LogMessage(20000u, output);
        }

        private static string getMessageFileName()
        {
            // Derives the message file name from the process name by replacing .exe with .msg.
            return message_regex.Replace(AppDomain.CurrentDomain.FriendlyName, ".msg");
        }
        internal static string getNonUIMessageFileName()
        {
            return "nonui_" + message_regex.Replace(AppDomain.CurrentDomain.FriendlyName, ".msg");
        }
        internal static string getCustomMessageFileName()
        {
            return "x_" + message_regex.Replace(AppDomain.CurrentDomain.FriendlyName, ".msg");
        }

        internal static string getNonUICustomMessageFileName()
        {
            return "x_nonui" + message_regex.Replace(AppDomain.CurrentDomain.FriendlyName, ".msg");
        }
        
        internal static string getIntegratorMsgFileFromCmdLine()
        {            
            return DiagManager.getOption<string>("integratormsgfile");
        }

        internal static void reportFailure(CDMException exceptionfound)
        {
            Console.WriteLine("ReportFailure " + exceptionfound.getCode());
        }

        internal static void testFailed(CDMException exceptionfound)
        {
            // Unlike reportFailure, which sends only the code, this also sends the message in
            // quotes.
            Console.WriteLine(string.Format("TestFailed {0} \"{1}\"", exceptionfound.getCode(), exceptionfound.getMessage()));
        }

        internal static void endOfTest()
        {
            Console.WriteLine("EndOfTest");
        }

        internal static string simpleType(Type t)
        {
            // System.UInt32 becomes uint32 and is then shown as integer; System.String becomes
            // string.
            string ret = simple_type_regex.Replace(t.ToString(), "").ToLower();
            if (ret == "uint32")
            {
                ret = "integer";
            }
            return ret;
        }
    }
}
