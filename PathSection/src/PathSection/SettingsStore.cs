/*
 * Keeps model options for the session and persists them as XML. Save remembers the options in
 * memory and writes the file. Load returns a copy of the remembered options when there are any,
 * and otherwise reads the file, using defaults for missing elements or on any read error. Write
 * saves through a temporary file that then replaces or becomes the target.
 */
using System;
using System.IO;
using System.Globalization;
using System.Xml.Linq;

namespace PathSection
{
    internal static class SettingsStore
    {
        /// <summary>
        /// Once set by Remember or Save, Load stops reading the file for the rest of the session.
        /// </summary>
        private static ModelOptions sessionOptions;

        internal static void Remember(ModelOptions options)
        {
            sessionOptions = options.Copy();
            // JoinOutput is forced true here and on load, so the saved value is never read back.
            sessionOptions.JoinOutput = true;
        }

        internal static string FileName
        {
            get
            {
                // PATHSECTION_SETTINGS_DIRECTORY, when set, replaces the default folder under
                // local application data.
                return Path.Combine(Environment.GetEnvironmentVariable("PATHSECTION_SETTINGS_DIRECTORY") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PathSection3D"), "settings.xml");
            }
        }

        internal static ModelOptions Load()
        {
            if (sessionOptions != null) return sessionOptions.Copy();
            try
            {
                // A missing file yields defaults without any message.
                if (!File.Exists(FileName)) return new ModelOptions();
                var document = XElement.Load(FileName);
                return new ModelOptions
                {
                    AuxiliaryCuts = (bool?)document.Element("AuxiliaryCuts") ?? true,
                    AutomaticDirection = (bool?)document.Element("AutomaticDirection") ?? true,
                    FlipSide = (bool?)document.Element("FlipSide") ?? false,
                    JoinOutput = true,
                    HeightAxis = Math.Max(0, Math.Min(4, (int?)document.Element("HeightAxis") ?? 0)),
                    Elevation = (double?)document.Element("Elevation") ?? 0.0,
                    OffsetX = (double?)document.Element("OffsetX") ?? 0.0,
                    OffsetY = (double?)document.Element("OffsetY") ?? 0.0,
                    AssociationMaxError = (double?)document.Element("AssociationMaxError") ?? 0.0
                };
            }
            catch (Exception ex)
            {
                // Malformed XML or a value that fails conversion ends up here; the message is
                // reported and defaults are returned.
                Rhino.RhinoApp.WriteLine("设置读取失败，使用默认值：{0}", ex.Message);
                return new ModelOptions();
            }
        }

        internal static void Save(ModelOptions options)
        {
            // Remember runs before the write, so the session keeps these options even if writing
            // throws.
            Remember(options);
            // Doubles use round-trip format with invariant culture so they parse back the same
            // under any locale.
            var document = new XElement("PathSectionSettings", new XAttribute("version", "1"),
                new XElement("AuxiliaryCuts", options.AuxiliaryCuts),
                new XElement("AutomaticDirection", options.AutomaticDirection),
                new XElement("FlipSide", options.FlipSide),
                new XElement("JoinOutput", options.JoinOutput), new XElement("HeightAxis", options.HeightAxis), new XElement("Elevation", options.Elevation.ToString("R", CultureInfo.InvariantCulture)),
                new XElement("OffsetX", options.OffsetX.ToString("R", CultureInfo.InvariantCulture)), new XElement("OffsetY", options.OffsetY.ToString("R", CultureInfo.InvariantCulture)));
            document.Add(new XElement("AssociationMaxError", options.AssociationMaxError.ToString("R", CultureInfo.InvariantCulture)));
            Write(FileName, document);
        }

        /// <summary>
        /// Saves an XML file in place; the command preferences beside the settings file are written
        /// through it too.
        /// </summary>
        internal static void Write(string file, XElement document)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Saving to a sibling .tmp file first keeps a failed save from leaving the target
            // half-written.
            string temporary = file + ".tmp";
            try
            {
                document.Save(temporary);
                // File.Replace swaps the temporary file over an existing target with no backup;
                // File.Move is used when there is no target yet.
                if (File.Exists(file)) File.Replace(temporary, file, null);
                else File.Move(temporary, file);
            }
            finally
            {
                // Removes a temporary file left behind when Save, Replace or Move failed.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
