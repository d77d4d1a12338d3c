using System;
using System.Globalization;
using System.Xml.Linq;

namespace Syronix.Settings
{
    /// <summary>The KHK cut sizes and the keep-original choice, kept across sessions.</summary>
    internal static class KhkPreferences
    {
        private const string FileName = "khk.xml";
        private const double DefaultLongCut = 10.0;
        private const double DefaultShortCut = 5.0;

        /// <summary>
        /// A missing or unreadable file, or a size that is not a positive finite number, gives the
        /// defaults.
        /// </summary>
        internal static void Load(out double longCut, out double shortCut, out bool keepOriginal)
        {
            var document = PreferencesFile.Read(FileName);
            longCut = PreferencesFile.PositiveNumber(document?.Element("LongCut")) ?? DefaultLongCut;
            shortCut = PreferencesFile.PositiveNumber(document?.Element("ShortCut")) ?? DefaultShortCut;
            keepOriginal = false;
            try { keepOriginal = (bool?)document?.Element("KeepOriginal") ?? false; }
            catch (FormatException) { }
        }

        internal static void Save(double longCut, double shortCut, bool keepOriginal)
        {
            PreferencesFile.Write(FileName, new XElement("KhkPreferences", new XAttribute("version", "1"),
                new XElement("LongCut", longCut.ToString("R", CultureInfo.InvariantCulture)),
                new XElement("ShortCut", shortCut.ToString("R", CultureInfo.InvariantCulture)),
                new XElement("KeepOriginal", keepOriginal)));
        }
    }
}
