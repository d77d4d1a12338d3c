using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Syronix.Settings
{
    /// <summary>
    /// An XML file of command preferences beside the LPSW settings file, so
    /// PATHSECTION_SETTINGS_DIRECTORY moves them together.
    /// </summary>
    internal static class PreferencesFile
    {
        private static string PathOf(string name) =>
            Path.Combine(Path.GetDirectoryName(PathSection.SettingsStore.FileName), name);

        /// <summary>
        /// Null when the file is missing or unreadable, so the caller falls back to its defaults.
        /// </summary>
        internal static XElement Read(string name)
        {
            try
            {
                var file = PathOf(name);
                return File.Exists(file) ? XElement.Load(file) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The element's number when it is positive and finite; otherwise null, so the caller
        /// keeps its default.
        /// </summary>
        internal static double? PositiveNumber(XElement element)
        {
            return element != null && double.TryParse(element.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                && Geometry.FlangeWidthMath.IsPositiveFinite(value) ? value : (double?)null;
        }

        /// <summary>
        /// Written the way the LPSW settings are, so a failed write leaves the previous
        /// preferences whole.
        /// </summary>
        internal static void Write(string name, XElement document) =>
            PathSection.SettingsStore.Write(PathOf(name), document);
    }
}
