using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Rhino;

namespace Syronix.Settings
{
    /// <summary>
    /// The QZFG fit deviation, kept per unit system. Null means Automatic.
    /// </summary>
    internal static class QzfgPreferences
    {
        private const string FileName = "qzfg.xml";

        /// <summary>
        /// A missing or unreadable file, or a value that is not a positive finite number, gives
        /// Automatic.
        /// </summary>
        internal static double? Load(UnitSystem units)
        {
            return PreferencesFile.PositiveNumber(PreferencesFile.Read(FileName)?.Elements("FitDeviation")
                .FirstOrDefault(e => (string)e.Attribute("units") == units.ToString()));
        }

        /// <summary>
        /// Replaces only this unit system's value; Automatic removes it.
        /// </summary>
        internal static void Save(UnitSystem units, double? fitDeviation)
        {
            var document = PreferencesFile.Read(FileName) ?? new XElement("QzfgPreferences", new XAttribute("version", "1"));
            document.Elements("FitDeviation").Where(e => (string)e.Attribute("units") == units.ToString()).Remove();
            if (fitDeviation.HasValue)
                document.Add(new XElement("FitDeviation", new XAttribute("units", units.ToString()),
                    fitDeviation.Value.ToString("R", CultureInfo.InvariantCulture)));
            PreferencesFile.Write(FileName, document);
        }
    }
}
