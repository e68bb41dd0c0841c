using System;
using System.Xml;
using System.Xml.Linq;

namespace CDM
{
    /// <summary>
    /// Required is 0, so an unset value of this type means the argument is required.
    /// </summary>
    public enum ArgRequirement
    {
        Required = 0,
        NotRequired,
    }

    /// <summary>
    /// Visible is 0 and is the default value.
    /// </summary>
    public enum ArgVisibility { Visible = 0, HelpHidden, GuiHidden, AllHidden }
    // Defines an Argument.  Currently defines a name (for lookup) and a Description (for Gui), a type 

    public interface BasicArg
    {
        string name();

        string description();

        string stringDefaultValue();

        string stringConstraint();

        bool hidden();

        bool guiHidden();

        bool required();


        Type typeOf();

        string helpString();

        void toXML(XmlWriter writer);

        XElement DataCollectionXML();
    }
}
