/*
 * Records each attempt of one selected subtest in memory and, in WriteLog, appends a Diagnostic
 * element describing that subtest, its arguments and its attempts to an XML data collection file.
 * Callers set the exe name, subtest, start time and file through instantiate, and the planned
 * attempt count through SpecifyRetries. The Log methods each add a SubtestAttempt to the shared
 * static list. WriteLog reads the last logged attempt for the end time, duration, error code and
 * status, so at least one attempt must be logged before it runs, or that index is out of range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml;
using System.IO;

namespace CDM
{
    public static class DataCollection
    {
        private static string _exename = "N/A";
        private static Diag   _subtest       = null;
        private static string _filename      = "";

        /// <summary>
        /// Total attempts allowed, counting the first one, not just the retries; it stays 1 until
        /// SpecifyRetries runs.
        /// </summary>
        private static uint _retries         = 1;
        /// <summary>
        /// Set by instantiate and used for the starttime attribute and as the base of the duration.
        /// </summary>
        private static DateTime _starttime   = new DateTime();

        /// <summary>
        /// One logged attempt; its timestamp is taken when it is constructed, so it marks when the
        /// attempt was logged.
        /// </summary>
        private class SubtestAttempt
        {
           internal SubtestAttempt(DCStatus s = DCStatus.Passed, CDMException c = null, DataCollection.AttemptInfo info = null, string description = "")
            {
                TimeStamp   = System.DateTime.Now;
                Info        = info;
                Status      = s;
                // A missing exception becomes one with code 0, so DataCollectionXML and WriteLog
                // can call Error.getCode() for passed attempts without a null check.
                Error       = (c == null) ? new CDMException(0, "", null) : c ;
                Description = description;
            }

        internal DateTime TimeStamp        { get; set; }
        internal string   Description      { get; set; }
        internal AttemptInfo          Info { get; set; }
        internal DCStatus Status           { get; set; }
        internal CDMException Error        { get; set; }

            /// <summary>
            /// Builds an Attempt element holding one Results element with a single Result; number
            /// is the zero-based position that WriteLog passes in.
            /// </summary>
            internal XElement DataCollectionXML(uint number)
            {
                XElement attempt = new XElement("Attempt");
                attempt.SetAttributeValue("errorcode" , Error.getCode());            
                attempt.SetAttributeValue("number", number);

                XElement resultlist = new XElement("Results");
                XElement result;

                if (Info != null)
                {
                    result = new XElement("Result");
                    var values = Info.attributes().Keys;
                    // Each AttemptInfo name/value pair becomes an attribute of the Result element.
                    foreach (string key in values)
                        result.SetAttributeValue(key, Info.attributes()[key]);

                    result.SetAttributeValue("status", StatusAsInt(Status));
                    result.SetAttributeValue("timestamp", DateTimeFormat(TimeStamp));
                }
                else
                {//no data attributes, just create an empty result.
                    result = new XElement("Result");
                }
                // Status, timestamp and description are written after the info pairs.
                // SetAttributeValue replaces an existing attribute, so an info key named status,
                // timestamp or description is overwritten by these values.
                result.SetAttributeValue("status", StatusAsInt(Status));
                result.SetAttributeValue("timestamp", DateTimeFormat(TimeStamp));

                result.SetAttributeValue("description", Description);
                resultlist.Add(result);

                attempt.Add(resultlist);
                return attempt;
            }
        }

        /// <summary>
        /// List of all subtest attempts
        /// </summary>
        private static List<SubtestAttempt> _tries = new List<SubtestAttempt>();


        /// <summary>
        /// The start time is taken here, so the logged duration runs from this call to the last
        /// logged attempt.
        /// </summary>
        internal static void instantiate(string exename, Diag subtest, string xml)
        {
            _exename                = exename;    
             _starttime              = DateTime.Now;
            _subtest                = subtest;      
            _filename               = xml;
        }
        /// <summary>
        /// True once the logged attempts reach _retries; for example, with _retries 4 it turns true
        /// after the fourth logged attempt.
        /// </summary>
        public static bool MaxRetriesAttempted() { return _tries.Count >= _retries; }
        public static int TriesAttempted() { return _tries.Count; }

        /// <summary>
        /// DiagManager passes the retries option plus one, so the default option of 3 gives 4
        /// attempts in all.
        /// </summary>
        internal static void SpecifyRetries(uint retries)
        {
            _retries = retries;
        }
       
        internal static void LogFailedAttempt(CDMException c)
        {                                  
            // The exception's own info becomes the Result attributes. c must not be null, because
            // getInfo is called on it.
            _tries.Add(new SubtestAttempt( DCStatus.Failed, c, c.getInfo()));
        }
        internal static void LogPassedAttempt(AttemptInfo pass_info)
        {
            _tries.Add(new SubtestAttempt(DCStatus.Passed, null, pass_info));
        }
        internal static void LogAbortedAttempt(CDMException c)
        {
            _tries.Add(new SubtestAttempt(DCStatus.Aborted, c, c.getInfo()));
        }

        /// <summary>
        /// takes _subtest as input, and queries argument details
        /// </summary>
        internal static void WriteLog()
        {
            try
            {
                //cannot write if no filename provided
                if (_filename == "")
                    return;

                XElement finalxml; // we only wish to append if file exists 
                // With no existing file a new root is made with the CDM version. Otherwise the
                // whole file is loaded, the new Diagnostic is appended, and the file is rewritten.
                if (!File.Exists(_filename))
                {
                    finalxml = new XElement("DiagnosticsData");
                    finalxml.SetAttributeValue("Version", DiagManager.CdmVersion());
                }
                else
                {
                    XmlReaderSettings readerSettings = new XmlReaderSettings();
                    // DTD processing is prohibited and no resolver is set, so a file containing a
                    // DTD fails with an XmlException, which the handler below reports.
                    readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                    readerSettings.XmlResolver = null;
                    readerSettings.IgnoreWhitespace = true;
                    using (XmlReader reader = XmlReader.Create(_filename, readerSettings))
                        finalxml = XElement.Load(reader);
                }

                

                XElement _xml_diag = new XElement("Diagnostic");
                _xml_diag.SetAttributeValue("name", _exename);

                //------------------------//
                XElement _xml_subtest   = new XElement("Subtest");
                _xml_subtest.SetAttributeValue("name", _subtest.name());
                _xml_subtest.SetAttributeValue("starttime", DateTimeFormat(_starttime));
                _xml_subtest.SetAttributeValue("endtime", DateTimeFormat(_tries[_tries.Count - 1].TimeStamp));

                // The duration is in rounded milliseconds; for example, a start at 10:00:00.000
                // and a last attempt at 10:00:02.4996 give 2499.6, which is written as 2500.
                _xml_subtest.SetAttributeValue("duration", Math.Round((_tries[_tries.Count - 1].TimeStamp - _starttime).TotalMilliseconds));
                _xml_subtest.SetAttributeValue("errorcode", _tries[_tries.Count - 1].Error.getCode());
                _xml_subtest.SetAttributeValue("status", StatusAsInt(_tries[_tries.Count - 1].Status));

                //------------------------//
                XElement _xml_attempts = new XElement("Attempts");
                // This counts every attempt including the first, while retriesspecified is the
                // planned total from SpecifyRetries.
                _xml_attempts.SetAttributeValue("retriesattempted",_tries.Count);
                _xml_attempts.SetAttributeValue("retriesspecified", _retries);

                uint num = 0;
                foreach (SubtestAttempt attempt in _tries){//individual attempts
                    _xml_attempts.Add(attempt.DataCollectionXML(num++));
                }



                XElement _xml_arguments = new XElement("ArgumentList");
                foreach (BasicArg arg in _subtest.arguments())
                    _xml_arguments.Add(arg.DataCollectionXML());
                // Inside Subtest, ArgumentList is placed before Attempts.
                _xml_subtest.Add(_xml_arguments);
                _xml_subtest.Add(_xml_attempts);
                _xml_diag.Add(_xml_subtest);
                finalxml.Add(_xml_diag);

                

                XmlWriterSettings logSettings = new XmlWriterSettings();
                CDMOut.Debug("testing");
                // UTF8Encoding(false) writes the file without a byte order mark.
                logSettings.Encoding = new UTF8Encoding(false);
                // Newlines inside text are written as character references, so they survive a
                // later reload that ignores whitespace.
                logSettings.NewLineHandling = NewLineHandling.Entitize;
                logSettings.Indent = true;
                // Creating the writer on the same path replaces the file with the merged tree.
                using (XmlWriter writer = XmlWriter.Create(_filename, logSettings))
                {
                    finalxml.WriteTo(writer);
                }

            }
            catch (XmlException)
            {
                // Only XmlException is handled, such as a malformed existing file or one with a
                // DTD; other exceptions, including IO errors, reach the caller.
                CDMOut.Debug("XMLFile Corrupted! Could not write to DataCollectionLog " + _filename);                
            }
        }



        /// <summary>
        /// DC's need this to be in ::: the result XML for each attempt :::
        /// </summary>
        public static DataCollection.AttemptInfo BasicPassedAttempt = new DataCollection.AttemptInfo();
        /// <summary>
        /// Subclass this, and add any data collection fields that you need.
        /// </summary>
        public class AttemptInfo
        {
            /// <summary>
            /// Returns the live dictionary itself, which DataCollectionXML iterates.
            /// </summary>
            internal Dictionary<string, string> attributes()
            {
                return _attributes;
            }
            //generic entries
            private Dictionary<string,string> _attributes = new Dictionary<string,string>();

            /// <summary>
            /// name and info will be converted to an XElement for data collection.
            /// </summary>
            /// <typeparam name="InfoType">makes sense for this to be a string</typeparam>
            /// <param name="infoname"></param>
            /// <param name="info"></param>
            public bool addInfo<InfoType>(string infoname, InfoType info)
            {
                // The first value stored for a name is kept; a duplicate name returns false and
                // leaves the stored text unchanged.
                if (_attributes.Keys.Contains(infoname))
                    return false;
                // The value is stored as its ToString text, so any type works, but the XML holds
                // only that text.
                _attributes[infoname] = info.ToString();
                return true;
            }
        }


        /// <summary>
        /// Maps statuses to the integers written in the XML: Passed is 1, Failed is -1, Aborted is
        /// 2, and Unknown or any other value is 0.
        /// </summary>
        private static int StatusAsInt(DCStatus s)
        {
            switch (s)
            {
                case DCStatus.Unknown:
                    return 0;
                case DCStatus.Passed:
                    return 1;
                case DCStatus.Failed:
                    return -1;
                case DCStatus.Aborted:
                    return 2;
                default:
                    return 0;
            }
        }

        private static string DateTimeFormat(DateTime t)
        {
            // Uses the current culture's short date and time patterns, so the text varies by
            // machine and, in cultures such as en-US, omits seconds.
            return String.Format("{0} {1}", t.ToShortDateString(), t.ToShortTimeString());
        }

    }
}
