using System.Xml.Serialization;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;
using System.Resources;
using System.Windows;
using System.Xml.XPath;
using System.Xml.Xsl;
using CDM;
using System.Xml.Schema;
using System.Reflection.Emit;
using System.Dynamic;

namespace CDM
{
    /// <summary>
    /// Unknown is 0 and the rest count up by position, so Invalid is 15. Inserting a member shifts
    /// every later value.
    /// </summary>
    public enum CDMOutLogOption
    {
        Unknown = 0,
        Other,
        Results,
        Subtests,
        Actions,
        Warnings,
        Status,
        DeviceErrors,
        ServiceErrors,
        SettingData,
        Statistics,
        HardwareConfiguration,
        SoftwareConfiguration,
        References,
        Debug,
        Invalid,
    }
}
