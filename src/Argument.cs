/*
 * Declares one typed option a diagnostic accepts: its lowercased name, default value, description,
 * visibility flags and a constraint the value must satisfy. The default is checked against the
 * constraint at construction. At read time getOptionValue takes the raw string from CLParser,
 * converts it to the argument type and checks it again. When the option is absent it falls back to
 * the default. The help, XML and data-collection writers all read these fields, and the nested
 * exceptions report each way a value can be rejected.
 */
using System;
using System.Xml;
using System.Xml.Linq;

namespace CDM
{
    internal class Argument<ArgumentType> : BasicArg where ArgumentType : IConvertible
    {
        private readonly string _name;
        private readonly string _description;
        private readonly ArgumentType _defaultvalue;
        private readonly Constraint<ArgumentType> _constraint;
        private readonly bool _hidden;
        private readonly bool _gui_hidden;
        private readonly bool _required;

        [Serializable]
        internal class InvalidDefaultArgumentException : CDMException
        {
            public InvalidDefaultArgumentException(ArgumentType t, Constraint<ArgumentType> c)
                : base(990518, string.Format("CDMCoreError(InvalidDefaultArgument): {0} does not fit {1}", t, c))
            {
            }
        }
        [Serializable]
        internal class InvalidArgumentException : CDMException
        {
            public InvalidArgumentException(ArgumentType t, Constraint<ArgumentType> c)
                : base(990518, string.Format("CDMCoreError(InvalidArgument): {0} does not fit {1}", t, c))
            {
            }
        }

        [Serializable]
        internal class InvalidArgumentValueException : CDMException
        {
            public InvalidArgumentValueException(string value)
                : base(990520, string.Format("CDMCoreError(InvalidArgumentValue): {0} is not of type {1}", value, CDMOut.simpleType(typeof(ArgumentType))))
            {
            }
        }

        [Serializable]
        internal class ArgumentRequiredException : CDMException
        {
            public ArgumentRequiredException(string value)
                : base(990520, string.Format("CDMCoreError(ArgumentRequired): {0} is required to be initialized {1}", value, CDMOut.simpleType(typeof(ArgumentType))))
            {
            }
        }
        
        public Argument(string name, ArgumentType defaultvalue, string description, 
            Constraint<ArgumentType> constraint = null, ArgRequirement r = ArgRequirement.NotRequired, 
                ArgVisibility v = ArgVisibility.Visible)
        {
            // Lowercased to match the lowercased keys CLParser stores, so option names are
            // case-insensitive.
            _name = name.ToLower();
            _defaultvalue = defaultvalue;
            _description = description;
            // A null constraint becomes the shared BasicConstraint, which accepts every value, so
            // _constraint is never null afterwards.
            _constraint = constraint==null ? Constraint<ArgumentType>.BasicConstraint : constraint;
            // HelpHidden sets only _hidden, GuiHidden sets only _gui_hidden, AllHidden sets both
            // and Visible sets neither.
            _hidden = v == ArgVisibility.HelpHidden || v == ArgVisibility.AllHidden;
            _gui_hidden = v == ArgVisibility.GuiHidden || v == ArgVisibility.AllHidden;
            _required = r == ArgRequirement.Required;
            // The default must pass too, because getOptionValue returns it unchecked when the
            // option is absent; a default of 0 with a 1 to 10 range throws here.
            if (!_constraint.argumentValid(_defaultvalue))
            {
                throw new InvalidDefaultArgumentException(_defaultvalue, _constraint);
            }
        }

        public Argument(string name, ArgumentType defaultvalue, string description, ArgRequirement r, ArgVisibility v = ArgVisibility.Visible) 
            : this(name, defaultvalue, description, null, r, v)
        {
        }

        public Argument(string name, ArgumentType defaultvalue, string description, ArgVisibility v) 
            : this(name, defaultvalue, description, null, ArgRequirement.NotRequired, v)
        {
        }

        public Argument(string name, ArgumentType defaultvalue, string description, Constraint<ArgumentType> constraint,
            ArgVisibility v) : this(name, defaultvalue, description, constraint, ArgRequirement.NotRequired, v)
        {
            
        }

        public bool argumentValid(ArgumentType a)
        {
            return _constraint.argumentValid(a);
        }

        public string name()
        {
            return _name;
        }

        public string description()
        {
            return _description;
        }

        public ArgumentType defaultVal()
        {
            return _defaultvalue;
        }

        public string stringDefaultValue()
        {
            return _defaultvalue.ToString();
        }
        public string stringConstraint()
        {
            return _constraint.ToString();
        }

        public bool hidden()
        {
            return _hidden;
        }

        public bool guiHidden()
        {
            return _gui_hidden;
        }

        public bool required()
        {
            return _required;
        }

        public Type typeOf()
        {
            return typeof (ArgumentType);
        }

        public ArgumentType getOptionValue()
        {
            // When the option is absent, a required argument throws and any other argument returns
            // the default without running the constraint.
            if (!CLParser.hasOption(_name))
            {
                if (_required)
                {
                    throw new ArgumentRequiredException(_name);
                }
                return _defaultvalue;
            }
            try
            {
                // Convert.ChangeType parses the stored string, so a bare flag such as -verbose,
                // which CLParser stores as "true", converts to true for a bool argument.
                ArgumentType value = (ArgumentType)Convert.ChangeType(CLParser.getOption(_name), typeof(ArgumentType));
                // A value that converts but breaks the constraint throws InvalidArgumentException,
                // a CDMException, which passes through the catch clauses below unchanged.
                if (!argumentValid(value))
                {
                    throw new InvalidArgumentException(value, _constraint);
                }
                return value;
            }
            catch (FormatException)
            {
                // Unparsable text, such as "abc" for an integer argument, is reported here with
                // the raw string.
                throw new InvalidArgumentValueException(CLParser.getOption(_name));
            }
            catch (OverflowException)
            {
                // Text out of the type's range, such as "-1" or "5000000000" for a UInt32
                // argument, overflows in conversion and is reported the same way.
                throw new InvalidArgumentValueException(CLParser.getOption(_name));
            }
        }

        public string helpString()
        {
            // For a UInt32 named loops with default 1 this gives "-loops=<integer>
            // <description>", the constraint's help line, then the default and "Required: False"
            // lines.
            return string.Format("-{0}=<{1}>   {2}\n{3}\n        * Default value: {4}\n        * Required: {5}", _name, CDMOut.simpleType(typeof(ArgumentType)), _description, _constraint.helpString(), _defaultvalue, _required);
        }
        public override string ToString()
        {
            // Reads the parsed value, so it throws whatever getOptionValue throws.
            return "-" + name() + "=" + getOptionValue();
        }
        public void toXML(XmlWriter writer)
        {
            writer.WriteStartElement("ARGUMENT");
            writer.WriteAttributeString("Name", "-" + _name);
            writer.WriteAttributeString("Description", _description);
            writer.WriteAttributeString("Type", CDMOut.simpleType(typeof(ArgumentType)));
            // Writes the declared default, not the value given on the command line.
            writer.WriteAttributeString("Value", _defaultvalue.ToString());
            writer.WriteAttributeString("Required", _required.ToString());
            writer.WriteAttributeString("Hidden", _hidden.ToString());
            writer.WriteAttributeString("GUI_Hidden", _gui_hidden.ToString());
            writer.WriteEndElement();
        }

        public XElement DataCollectionXML()
        {
            XElement value = new XElement("Argument");
            value.SetAttributeValue("name", name());
            // Unlike toXML this records the effective value, from the command line or the default,
            // so it can throw as getOptionValue does.
            value.SetAttributeValue("value", getOptionValue());
            return value;
        }
    }
}
