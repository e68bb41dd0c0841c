/*
 * Base class for a diagnostic test. Subclasses supply run and the lifecycle callbacks, declare
 * typed arguments in a per-test dictionary and read parsed values back through getArgument. Option
 * validation, help text and the XML description are built from that dictionary together with
 * options known to DiagManager. The control-file helpers let a running test poll for terminate,
 * pause and resume requests and unwind by throwing TestTerminatedException.
 */
using static CDM.DataCollection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace CDM
{
    public abstract class Diag
    {
        private readonly string _name;
        private readonly string _description;

        protected Diag(string name, string description)
        {
            _name = name;
            _description = description;
        }

        public abstract AttemptInfo run();

        #region Diag Listeners
        public abstract void onRetry(uint retry_num);
        public abstract void onTestPassed();
        public abstract void onTestFailed(CDMException failure);
        public abstract void onTestStarted();
        public abstract void onTestAborted(); 
        #endregion

        #region Argument Helpers
        [Serializable]
        internal class ArgumentExistsException : CDMException
        {
            public ArgumentExistsException(string value) 
                :base(990518, "CDMCoreError(ArgumentExists): " + value+" already exists as an argument for this subtest. Do not declare the same option twice.")
            {

            }
        }

        [Serializable]
        internal class NoArgumentExistsException : CDMException
        {
            public NoArgumentExistsException(string value) 
                : base(990518, "CDMCoreError(NoArgumentExists): argument " + value + " does not exist. Make sure you declare the argument before attempting to get it.")
            {

            }
        }

        [Serializable]
        internal class ArgumentTypeMismatchException : CDMException
        {
            public ArgumentTypeMismatchException(string value, Type argtype, Type calltype)
                : base(990518, "CDMCoreError(ArgumentTypeMismatch): argument " + value + " is of type " + argtype + ", but you called getArgument with type " + calltype+". Make sure the type of getArgument is the same as the type declared in declareArgument.")
            {

            }
        }

        [Serializable]
        internal class InvalidOptionException : CDMException
        {
            public InvalidOptionException(string value)
                : base(990520, "CDMCoreError(InvalidOption): options [" + value + "] are not valid option for this subtest.")
            {

            }
        }

        /// <summary>
        /// Keyed by lowercased argument name; holds Argument&lt;T&gt; instances of mixed types
        /// behind BasicArg.
        /// </summary>
        private Dictionary<string, BasicArg> _arguments = new Dictionary<string, BasicArg>();

        internal void declareArgument<ArgumentType>(Argument<ArgumentType> argument) where ArgumentType : IConvertible
        {
            // A test cannot redeclare a name that DiagManager already knows as one of its own
            // options.
            if (DiagManager.hasOption(argument.name()))
            {
                throw new ArgumentExistsException(argument.name());
            }
            try
            {
                _arguments.Add(argument.name(), argument);
            }
            catch (ArgumentException)
            {
                // A second declaration with the same name makes Dictionary.Add throw, and that is
                // reported as ArgumentExistsException.
                throw new ArgumentExistsException(argument.name());
            }
        }

        public void declareArgument<ArgumentType>(string name, ArgumentType defaultvalue, string description, Constraint<ArgumentType> constraint = null, ArgRequirement r = ArgRequirement.NotRequired,     
                ArgVisibility v = ArgVisibility.Visible) where ArgumentType : IConvertible
        {
            // Each overload builds an Argument, whose constructor validates the default, then
            // registers it through the internal declareArgument.
            declareArgument(new Argument<ArgumentType>(name, defaultvalue, description, constraint, r, v));
        }

        public void declareArgument<ArgumentType>(string name, ArgumentType defaultvalue, string description, ArgRequirement r,
            ArgVisibility v = ArgVisibility.Visible) where ArgumentType : IConvertible
        {
            declareArgument(new Argument<ArgumentType>(name, defaultvalue, description,  r, v));
        }

        public void declareArgument<ArgumentType>(string name, ArgumentType defaultvalue, string description,
            ArgVisibility v) where ArgumentType : IConvertible
        {
            declareArgument(new Argument<ArgumentType>(name, defaultvalue, description, v));
        }

        public void declareArgument<ArgumentType>(string name, ArgumentType defaultvalue, string description,
            Constraint<ArgumentType> constraint, ArgVisibility v) where ArgumentType : IConvertible
        {
            declareArgument(new Argument<ArgumentType>(name, defaultvalue, description, constraint, v));
        }

        public ArgumentType getArgument<ArgumentType>(string argumentname) where ArgumentType : IConvertible
        {
            argumentname = argumentname.ToLower();
            if (!_arguments.ContainsKey(argumentname))
            {
                throw new NoArgumentExistsException(argumentname);
            }

            BasicArg arg = _arguments[argumentname];
            // The requested type must equal the declared type exactly; asking for int on a UInt32
            // argument throws even though the value would convert.
            if (arg.typeOf() != typeof(ArgumentType))
            {
                throw new ArgumentTypeMismatchException(argumentname, arg.typeOf(), typeof(ArgumentType));
            }
            // The value is parsed and checked against the constraint on every call, so each call
            // reflects the current CLParser contents and can throw Argument's exceptions.
            return ((Argument<ArgumentType>)arg).getOptionValue();
        }

        #endregion

        #region Additional Helpers

        public bool mustTerminate()
        {
            // Termination is requested in any of three ways: a control file in this ProgramData
            // folder containing terminate, vision.ctl at the root of the current drive containing
            // terminate, or a kill.ctl file existing at the root, in the working directory or in
            // that folder.
            string stopController_file = Environment.GetEnvironmentVariable("ProgramData") + @"\MellaDor\IXVEVO Vision Hardware Diagnostics\vision.ctl";
            string kill_file = Environment.GetEnvironmentVariable("ProgramData") + @"\MellaDor\IXVEVO Vision Hardware Diagnostics\kill.ctl";
            string root_stopController = @"\vision.ctl";
            string root_kill_file = @"\kill.ctl";
            string same_dir_kill_file = @".\kill.ctl";

            if (File.Exists(stopController_file))
            {
                // Contains is a case-sensitive substring test, so any content holding terminate
                // counts.
                if (File.ReadAllText(stopController_file).Contains("terminate"))
                    return true;
            }

            if (File.Exists(root_stopController))
            {
                if (File.ReadAllText(root_stopController).Contains("terminate"))
                    return true;
            }

            // Kill files are checked only for existence; their content is ignored.
            if (File.Exists(root_kill_file) || File.Exists(same_dir_kill_file) || File.Exists(kill_file))
            {
                return true;
            }
            return false;
        }

        public bool mustPause()
        {
            // Pause and resume read only the root control file, not the ProgramData one.
            string root_stopController = @"\vision.ctl";
            if (File.Exists(root_stopController))
            {
                return File.ReadAllText(root_stopController).Contains("pause");
            }
            return false;
        }

        public bool mustResume()
        {
            string root_stopController = @"\vision.ctl";
            if (File.Exists(root_stopController))
            {
                return File.ReadAllText(root_stopController).Contains("resume");
            }
            return false;
        }

        public bool isSignalReceived()
        {
            return DiagManager.isSignalReceived();
        }
        public void checkTerminate()
        {
            // Either a control-file request or DiagManager's signal flag throws
            // TestTerminatedException, which propagates out of whatever called checkTerminate.
            if (mustTerminate() || isSignalReceived())
            {
                CDMOut.Debug("checkTerminate() terminating this subtest");
                throw new DiagManager.TestTerminatedException();
            }
        }

        public void checkPause(int wait_milliseconds=500)
        {
            if (mustPause())
            {
                CDMOut.Debug("checkPause() pausing this subtest");
                // Blocks until the file contains resume, sleeping wait_milliseconds between checks
                // (twice a second by default) and checking for termination on each pass, so a
                // terminate request still ends a paused test. A file holding both pause and resume
                // does not block.
                while (!mustResume())
                {
                    System.Threading.Thread.Sleep(wait_milliseconds);
                    checkTerminate();
                }
                CDMOut.Debug("checkPause() resuming this subtest");
            }
        }
          
        #endregion

        public override string ToString()
        {
            return "CDMDiag(" + name() + ")";
        }

        internal void validateArguments()
        {
            List<string> wrongArgs = new List<string>();
            // Needs CLParser.instantiate and this test's declarations to have run. Every parsed
            // option must be declared here or known to DiagManager, and unknown ones are reported
            // together, so stray foo and bar give [foo,bar].
            foreach (string option in CLParser.allOptions())
            {
                if (!_arguments.ContainsKey(option) && !DiagManager.hasOption(option))
                {
                    wrongArgs.Add(option);
                }
            }
            if (wrongArgs.Count() > 0)
            {
                throw new InvalidOptionException(string.Join(",",wrongArgs.ToArray()));
            }
        }

        internal string helpString()
        {
            List<string> arghelp = new List<string>();
            foreach (BasicArg arg in _arguments.Values.ToArray())
            {
                arghelp.Add(arg.helpString());
            }

            // The header comes from DiagManager, followed by each argument's help block on its own
            // line, in dictionary enumeration order.
            return DiagManager.helpHeader(_name) + string.Join(Environment.NewLine, arghelp.ToArray());
        }

        internal string name()
        {
            return _name;
        }
        internal string description()
        {
            return _description;
        }

        internal void toXML(XmlWriter writer)
        {
            writer.WriteStartElement("TEST");
            writer.WriteAttributeString("Name", _name);
            // FileName is the path of the entry assembly, the running executable.
            writer.WriteAttributeString("FileName", Assembly.GetEntryAssembly().Location);
            writer.WriteAttributeString("Description", _description);
            // DiagManager's options are written before this test's own arguments, each as an
            // ARGUMENT element.
            foreach (BasicArg arg in DiagManager.AllOptions())
            {
                arg.toXML(writer);
            }
            foreach (BasicArg arg in _arguments.Values)
            {
                arg.toXML(writer);
            }
            writer.WriteEndElement();
        }

        internal ICollection<BasicArg> arguments()
        {
            return _arguments.Values;
        }
    }
}
