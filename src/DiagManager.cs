using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System;
using static CDM.CDMOut;

namespace CDM
{
    public static class DiagManager
    {
        private static bool _debug = false;
        /// <summary>
        /// Keys are subtest names lowercased by addDiag, so lookups must lowercase too; the
        /// -subtest option is lowered before it is checked against this map.
        /// </summary>
        private static Dictionary<string, Diag> _diagnostics = new Dictionary<string, Diag>();
        /// <summary>
        /// Static and never cleared, so runDiags can only be called once per process; a second call
        /// would throw on the duplicate Add of "subtest" and be reported as an unhandled failure.
        /// </summary>
        private static Dictionary<string, BasicArg> _args = new Dictionary<string, BasicArg>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Initializes, receives, and passes necessary information to the subtest.
        /// runs the subtest, and distributes any exceptions.
        /// manages the retries.
        /// </summary>
        /// <param name="diag_name">the exe name of the diagnostic</param>
        /// <param name="args">the command line args for the diagnostic</param>
        /// <param name="diags">All subtests to be available for run within this diagnostic framework.</param>
        public static bool runDiags(string diag_name, string[] args, params Diag[] diags)
        {
            try
            {
                //make a static list of available arguments, this list will be modified by the diagnostic framework should the subtest choose to use them.
                CLParser.instantiate(args);
                // These registrations must come before any getOption call, since getOption indexes
                // this map directly and throws KeyNotFoundException for a missing name.
                _args.Add("subtest", new Argument<string>("subtest", "", "Name of the test"));
                _args.Add("locale", new Argument<string>("locale", "en_US", "The locale to run this test in"));
                _args.Add("ImageLocale", new Argument<string>("ImageLocale", "all multimedia", "The msg section locale used for the images"));
                _args.Add("datacollectionfile", new Argument<string>("datacollectionfile", "", "the datacollection file to write to after the test has run"));
                _args.Add("paramfile",          new Argument<string>("paramfile", "", "the paramfile to draw options from"));
                _args.Add("paramsection",       new Argument<string>("paramsection", "", "the paramfile section to draw options from"));
                _args.Add("integratormsgfile",  new Argument<string>("integratormsgfile", "", "the integrator message file to use."));
                _args.Add("version", new Argument<bool>("version", false, "if true, print out the current version of this diag"));
                _args.Add("help", new Argument<bool>("help", false, "if true, print out the help for this diagnostic/subtest"));
                _args.Add("description", new Argument<bool>("description", false, "if true, print out the description of this diagnostic/subtest"));
                _args.Add("debug", new Argument<bool>("debug", false, "if true, print out debug information for this subtest"));
                _args.Add("catalog", new Argument<bool>("catalog", false, "if true, print out the catalog xml information for this diag/subtest"));
                _args.Add("retries", new Argument<uint>("retries", 3, "the number of times to retry this test if it fails"));
                _args.Add("qahelp", new Argument<bool>("qahelp", false, "if true, ask for user input for every subtest option. DO NOT ENABLE IN FRONT END FRAMEWORK. WILL FREEZE FRONTEND"));

                //set local argument variables to be accessible globally 
                //allows easy changing of options without modifying args
                if (getOption<string>("paramfile") != "")
                    CLParser.loadParamFile(getOption<string>("paramfile"), getOption<string>("paramsection"));

                //must be done after incoming args are parsed, and any paramfile is loaded
                CDMOut.instantiate();

                //Try to capture control+c (cancelation event). Some DH's specify a timeout. If TEM is being ran without async, they need to do it this way.
                try
                { 
                    // When no console is attached these calls throw IOException; qahelp is then
                    // forced off because it would block on Console.ReadLine with nobody to answer.
                    Console.TreatControlCAsInput = false;                    
                    // Setting ev.Cancel keeps the process alive so the running subtest can see the
                    // flag through isSignalReceived and end the attempt itself.
                    Console.CancelKeyPress += (s, ev) => { _cancel_event_received = true; ev.Cancel = true; };
                }
                catch (System.IO.IOException)
                {
                    CLParser.setOption("qahelp", "false");
                }
                //load diagnostics into static map
                foreach (Diag diag in diags)
                    addDiag(diag);
                 
                // Lowercased so that "-subtest=Foo" matches a subtest registered as "foo"; an
                // empty value means no subtest was chosen.
                string selected_test = getOption<string>("subtest").ToLower();
                bool print_catalog = getOption<bool>("catalog");
                bool print_help = getOption<bool>("help");
                bool print_description = getOption<bool>("description");
                bool isTestSelected = selected_test != "";
                
                // Checked before version, help, description and catalog, so an unknown subtest
                // name fails even when only help was asked for.
                if (isTestSelected && !_diagnostics.ContainsKey(selected_test))
                {//we have selected a test that doesnt exist

                    CDMOut.LogMessage(CDMOut.MessageId.SELECT_FROM_LIST, String.Join(" | ", _diagnostics.Keys.ToArray()), CDMOutLogOption.Invalid);
                
                    throw new SubtestDoesNotExistException(selected_test);
                }
                if (getOption<bool>("debug"))
                {//run in DEBUG MODE?
                    _debug = true;                
                }

                // The order of these branches sets precedence: version, then help, then
                // description, then catalog; only the first true one is acted on and the run
                // returns true without running anything.
                if (getOption<bool>("version"))
                {//version
                   Console.Out.WriteLine(versionHeader());
                   return true;
                }
                else if (print_help)
                {//help           
                    if (isTestSelected)
                        Console.Out.WriteLine(_diagnostics[selected_test].helpString());
                    else
                        Console.Out.WriteLine(helpHeader());
                    return true;
                }
                else if(print_description)
                {//description   
                    Console.Out.WriteLine(versionHeader());
                    if (isTestSelected)
                        Console.Out.WriteLine(_diagnostics[selected_test].description());
                    return true;
                }
                else if (print_catalog)
                {//catalog       


                    XmlWriterSettings catalogSettings = new XmlWriterSettings();
                    catalogSettings.Encoding = System.Text.Encoding.UTF8;
                    catalogSettings.NewLineHandling = NewLineHandling.Entitize;
                    catalogSettings.Indent = true;
                    // The writer goes straight to standard output; with no subtest selected the
                    // whole catalog is wrapped in one DIAGNOSTIC element listing every registered
                    // subtest.
                    XmlWriter writer = XmlWriter.Create(Console.Out, catalogSettings);
                    
                    if (isTestSelected)
                        _diagnostics[selected_test].toXML(writer);
                    else
                    {
                        writer.WriteStartElement("DIAGNOSTIC");
                        writer.WriteAttributeString("Name", diag_name);
                        writer.WriteAttributeString("FileName", Assembly.GetEntryAssembly().Location);
                        writer.WriteAttributeString("Version", String.Format("{0}, timestamp: {1}, cdm:{2}",
                                                            ExeVersion(), ExeTimestamp().ToLocalTime(), CdmVersion()));
                        foreach (var t in _diagnostics.Values)
                            t.toXML(writer);
                        writer.WriteEndElement();
                    }

                    // Closing flushes the buffered XML; without it the catalog output could be cut
                    // short.
                    writer.Close();

                    return true;
                }



                //if a test is selected, try to run it.
                if (isTestSelected)
                {

                    //ask for every subtest option in qahelp mode
                    if (getOption<bool>("qahelp"))
                    {
                        // Each answer is stored with CLParser.setOption, so it replaces the value
                        // that came from the command line or the parameter file for this argument.
                        Diag test = _diagnostics[selected_test];

                        Console.Out.WriteLine("-QAHELP MODE--------------------------------------");
                        Console.Out.WriteLine(test.name());
                        Console.Out.WriteLine(test.description());

                        foreach (var arg in test.arguments())
                        {
                            Console.Out.WriteLine("--------------------------------------------------");

                            Console.Out.WriteLine("Arg Name  : " + arg.name() + (arg.required()? "(Required)":""));
                            Console.Out.WriteLine("Arg Type  : " + CDMOut.simpleType(arg.typeOf()));
                            Console.Out.WriteLine("Arg Desc  : " + arg.description());
                            Console.Out.WriteLine("Arg Limit : " + arg.stringConstraint());

                            Console.Out.WriteLine("Enter argument value (" + arg.stringDefaultValue() + ")");

                            string newstring      = "";
                            bool repeat_loop = false;
                            do
                            {
                                repeat_loop = false;
                                newstring = Console.ReadLine();
                                // An empty line keeps the current value, which is shown in
                                // brackets, unless the argument is required, in which case the
                                // prompt repeats until something is typed.
                                if (newstring != "")
                                    CLParser.setOption(arg.name(), newstring);
                                else
                                    if (arg.required())//its required so enter any press will not move on
                                {
                                    Console.Out.WriteLine("Argument is required. You must enter a value.");
                                    repeat_loop = true;
                                }
                            }
                            while (repeat_loop);
                        }
                    }

                    // Validation runs after the qahelp prompts so that values typed in by hand are
                    // checked as well.
                    _diagnostics[selected_test].validateArguments();

                    DataCollection.instantiate(AppDomain.CurrentDomain.FriendlyName, _diagnostics[selected_test], getOption<string>("datacollectionfile"));
                    

                    foreach (BasicArg option in _args.Values)
                        CDMOut.LogMessage(CDMOut.MessageId.PLAIN_TEXT, option.ToString(), CDMOutLogOption.Debug);
                    foreach (BasicArg arg in _diagnostics[selected_test].arguments())
                        CDMOut.LogMessage(CDMOut.MessageId.PLAIN_TEXT, arg.ToString(), CDMOutLogOption.Debug);

                    // The option counts retries, not attempts, so one is added: the default of 3
                    // gives 4 attempts in total, and 0 gives a single attempt.
                    uint retries = getOption<uint>("retries") + 1;
                    DataCollection.SpecifyRetries(retries);
                    _diagnostics[selected_test].onTestStarted();
                    // The loop only ends by returning true on a pass or rethrowing on the final or
                    // terminated failure, so the return false after it is not normally reached.
                    for (uint i = 0; i < retries; i++)
                    {
                        try{
                             CDMOut.UpdatePercentage(0);
                             if (i > 0) _diagnostics[selected_test].onRetry(i);
                            //each retry cycle must do this.
                            _diagnostics[selected_test].checkTerminate();
                            _diagnostics[selected_test].checkPause(500);
                            DataCollection.AttemptInfo passed_info = _diagnostics[selected_test].run();
                            _diagnostics[selected_test].onTestPassed();
                            // The passed attempt must be logged before WriteLog, since WriteLog
                            // takes the end time and status from the last logged attempt.
                            DataCollection.LogPassedAttempt(passed_info);
                            DataCollection.WriteLog();
                            CDMOut.Debug("Test Passed");
                            CDMOut.UpdatePercentage(100);
                            CDMOut.endOfTest();
                            return true;
                        }
                        catch (CDMException e)
                        {                            
                            //either retry or throw
                            _diagnostics[selected_test].onTestFailed(e);
                            
                            // On the last attempt the exception goes to the outer handler, which
                            // logs it; logging here as well would record the failure twice. A
                            // termination goes on to onTestAborted first.
                            if (i >= retries-1 && e.GetType() != typeof(TestTerminatedException))
                                throw;
                            else
                            {
                                // The exact type is compared, so a subclass of
                                // TestTerminatedException is retried like any other failure.
                                if (e.GetType() == typeof(TestTerminatedException))
                                {//do not try again
                                   _diagnostics[selected_test].onTestAborted();
                                    throw;
                                }
                                else
                                {
                                    CDMOut.LogMessage(CDMOut.MessageId.PLAIN_TEXT, e.getCode() + " : " + e.Message, CDMOutLogOption.Warnings);
                                    DataCollection.LogFailedAttempt(e);
                                }
                            }
                        }   
                    }//run cycle tries loop
                    return false;            
                }
                else
                {//no test selected, write the invalid test to xml
                    CDMOut.LogMessage(CDMOut.MessageId.SELECT_FROM_LIST, String.Join(" | ", _diagnostics.Keys.ToArray()), CDMOutLogOption.Invalid);
                    throw new CDMException(MessageId.NO_SUBTEST_SELECTED, "No subtest selected", null);
                }
                
            }
            catch (CDMException e)
            {
                // Reached after the final attempt, on termination, or on setup errors such as an
                // unknown subtest; in the setup case no DataCollection file is set yet, so
                // WriteLog writes nothing.
                if (e.GetType() == typeof(TestTerminatedException))
                {//do not try again
                    DataCollection.LogAbortedAttempt(e);
                }
                else
                    DataCollection.LogFailedAttempt(e);

                 DataCollection.WriteLog();
                 CDMOut.testFailed(e);//outside for retry statement = that means there are no remaining retries to try
                 CDMOut.endOfTest();
                
                return false;
            }
            catch (Exception e)
            {
                //Exception not caught by CDMException... turn it into a CDM Exception 
                CDMException ce = new CDMException(MessageId.UNHANDLED_EXCEPTION, e.ToString(), null);
                DataCollection.LogFailedAttempt(ce);
                DataCollection.WriteLog();
                CDMOut.testFailed(ce);
                CDMOut.endOfTest();
                return false;
            }

        }

        internal static ICollection<BasicArg> AllOptions()
        {
            return _args.Values;
        }

        #region DoNotChange

        internal class DiagnosticAlreadyExistsException : CDMException
        {
            public DiagnosticAlreadyExistsException(string value)
                : base(MessageId.UNHANDLED_EXCEPTION, "CDMCoreError(DiagnosticAlreadyExists): diagnostic " + value + " has already been added to the manager.")
            { }
        }
        internal class SubtestDoesNotExistException : CDMException
        {
            public SubtestDoesNotExistException(string value) : base(MessageId.NO_SUBTEST_SELECTED, "CDMCoreError(SubtestDoesNotExist): subtest " + value + " does not exist.") { }
        }
        public class TestTerminatedException : CDMException
        {
            public TestTerminatedException() : base(MessageId.TEST_TERMINATED, "CDMCoreError(TestTerminated): test terminated by user") { }
        }

        /// <summary>
        /// available dll utility
        /// Diag subtypes have access to this method to search the file system for other Diag subtypes
        /// They can then run these subtypes. This may be useful for running other tests based on the results of the currently selected subtest.
        /// These diags dont need to run the argument list, but they must include a getOption static method.
        /// If they do not, the getOption should return the value that you want, or you can open the corresponding diag.exe and try to figure out the outcome.
        /// </summary>
        /// <param name="valid_diags">if empty, return all</param>
        public static Diag[] AvailableDiags(params string[] valid_diags)
        {
            try
            {
                // An empty list means no filter, so every Diag subtype that is found gets
                // returned.
                bool restrict_results = valid_diags.Count() > 0;

                List<Diag> results = new List<Diag>();
                //load available diags
                //get exe path
                //get collection of dlls from path
                //iterate each dll
                //for all types of type subtest, instantiate them            
                string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                // Every DLL under the entry assembly's directory, subfolders included, is loaded;
                // a DLL that fails to load or a Diag that fails to instantiate is skipped.
                foreach (string dll in Directory.GetFiles(path, "*.dll", SearchOption.AllDirectories))
                {
                    try
                    {
                        Assembly assembly = Assembly.LoadFrom(dll);
                        foreach (Type t in assembly.GetTypes())
                        {
                            // Only direct subclasses of Diag match; a class deriving from another Diag
                            // subclass is not picked up.
                            if (t.BaseType == typeof(Diag))
                            {
                                if(!restrict_results || valid_diags.Contains(t.Name))
                                {
                                    try
                                    {
                                        results.Add((Diag) Activator.CreateInstance(t));
                                    }
                                    catch (Exception e)
                                    {
                                        CDMOut.Debug("Diagnostic call \"AvailableDiags\" skipped " + t.FullName + " with Exception " + e.Message);
                                    }
                                }
                            }                           
                        }
                    }
                    catch (Exception e)
                    {
                        CDMOut.Debug("Diagnostic call \"AvailableDiags\" skipped " + dll + " with Exception " + e.Message);
                    }
                }
                return results.ToArray();
            }
            catch (Exception e)
            {
                CDMOut.Debug("Diagnostic call \"AvailableDiags\" failed with Exception " + e.Message);
                return new Diag[]{};
            }
        }
        
        /// <summary>
        /// Static accessor method
        /// Diag spec does not allow Diags to depend on DataCollection. 
        /// </summary>
        public static bool Debug() { return _debug; }
        
        /// <summary>
        /// This method is only accessible by RunDiags method,
        /// So that subtests are allowed to access it, but not change it.
        /// RunDiags passes to subtests, partitioned by type.
        /// the type will control access (read/write/etc)
        /// </summary>
        internal static OptionType getOption<OptionType>(string optionname) where OptionType : IConvertible
        {           
            // The type argument must be the exact type the option was registered with; for example
            // asking for "retries" as int instead of uint fails the cast with
            // InvalidCastException.
            return ((Argument<OptionType>)_args[optionname]).getOptionValue();
        }

        internal static bool hasOption(string optionname)
        {
           // _args matches names without regard to case, so "imagelocale" finds "ImageLocale".
           return  _args.ContainsKey(optionname.ToLower());
        }


        /// <summary>
        /// Returns the entire help string including arguments in a print-friendly format.
        /// </summary>
        internal static string helpHeader(string subtest = null)
        {
            return String.Format("Usage\r\n"
                    + "\r\n"
                    + "{0} [<parameter>]*\r\n"
                    + "where parameter is one of the following:\r\n"
                    + "-subtest=<testname>        Name of the test ( {1} )\r\n"
                    + "-retries=<integer>         The number of times this test will retry if it fails. Default is 3 retries.\r\n"
                    + "-version=true|false        Default is false\r\n"
                    + "-help=true|false           Default is false\r\n"
                    + "-description=true|false    Default is false\r\n"
                    + "-locale=<locale>           Default is en_US\r\n"
                    + "-imagelocale=<imagelocale> Default is all multimedia\r\n"
                    + "-debug=true|false          Default is false\r\n"
                    + "-catalog=true|false        Print XML description of diagnostic / test - Default is false\r\n"
                    + "-paramfile=<filename>      Path and file name of an INI file that lists command line parameters. It cannot be blank if -paramsection is not blank.\r\n"
                    + "-paramsection=<section>    Section within the above INI file that lists command line parameters. It cannot be blank if -paramfile is not blank.\r\n"
                    , AppDomain.CurrentDomain.FriendlyName, (subtest == null? String.Join(" | ", _diagnostics.Keys) : subtest)
                );
        }

               
        private static string versionHeader()
        {
            string versionstring = (String.Format("{0}\r\nVersion: {1}, timestamp: {2}\r\n   (cdm: {3})\r\n",
                                                  AppDomain.CurrentDomain.FriendlyName, ExeVersion(), ExeTimestamp().ToLocalTime(),
                                                  CdmVersion()));
            foreach (var v in SubtestVersions())
            {
                // Lines for each subtest end in "\n" only, while the header above uses "\r\n".
                versionstring += (String.Format("   {0}: ({1})\n", v.Key, v.Value));
            }

            return versionstring;
        }

        private static void addDiag(Diag diag)
        {
            // Names are compared without regard to case, so "Foo" and "foo" count as the same
            // subtest and the second one throws.
            if (!_diagnostics.ContainsKey(diag.name().ToLower()))
                _diagnostics.Add(diag.name().ToLower(), diag);
            else
                throw new DiagnosticAlreadyExistsException(diag.name());
        }
        private static bool hasDiag(string name)
        {
            return _diagnostics.ContainsKey(name.ToLower());
        }

        private static bool _cancel_event_received = false;
        internal static bool isSignalReceived()
        {
            return _cancel_event_received;
        }

        /// <summary>
        /// This version is the version of the release of CDM
        /// </summary>
        internal static string CdmVersion()
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            return String.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
        }
        /// <summary>
        /// This version will report the timestamp from the last build
        /// </summary>
        internal static DateTime CdmTimestamp()
        {
            string fileLocation = Assembly.GetExecutingAssembly().Location;
            DateTime lastModified = File.GetLastWriteTime(fileLocation);

            return lastModified;
        }

        /// <summary>
        /// This version is the version specified in the release tag
        /// </summary>
        internal static string ExeVersion()
        {
            Version v = Assembly.GetEntryAssembly().GetName().Version;
            return String.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
        }
        /// <summary>
        /// This version will report the timestamp from the last build
        /// </summary>
        internal static DateTime ExeTimestamp()
        {
            string fileLocation = Assembly.GetEntryAssembly().Location;
            DateTime lastModified = File.GetLastWriteTime(fileLocation);

            return lastModified;
        }
        /// <summary>
        /// This will return a dictionary of all subtest versions
        /// </summary>
        internal static Dictionary<string, string> SubtestVersions()
        {
            Dictionary<string, string> results = new Dictionary<string, string>();

            // Only assemblies already loaded into the domain are scanned; a type in an assembly
            // that cannot be reflected makes GetTypes throw.
            var diagTypes = from assembly in AppDomain.CurrentDomain.GetAssemblies()
			       from t in assembly.GetTypes()
				   where t.BaseType == typeof(Diag)
				   select t;
            Version v;
            foreach (Type t in diagTypes)
            {
                v = Assembly.GetAssembly(t).GetName().Version;
                // Two Diag subtypes with the same short name in different assemblies make Add
                // throw on the duplicate key.
                results.Add(t.Name, String.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build) );
            }

            return results;
        }

        internal static Dictionary<string, DateTime> SubtestTimestamps(params Diag[] diags)
        {
            Dictionary<string, DateTime> results = new Dictionary<string, DateTime>();

            var diagTypes = from assembly in AppDomain.CurrentDomain.GetAssemblies()
				   from t in assembly.GetTypes()
				   where t.BaseType == typeof(Diag)
				   select t;
            foreach (Type t in diagTypes)
            {
                results.Add(t.Name, File.GetLastWriteTime(Assembly.GetAssembly(t).Location));
            }

            return results;
        }

        #endregion

    }


}
