/*
 * Reads the format number from the version attribute of a settings document's root element, and
 * refuses documents newer than the caller can read.
 */
using System;
using System.IO;
using System.Xml;

namespace AdvancedSurfaceTools
{
    /// <summary>Thrown when saved settings have a newer format than this version reads.</summary>
    public sealed class NewerSettingsException : InvalidOperationException
    {
        public NewerSettingsException(string message) : base(message) { }
    }

    public static class SettingsVersion
    {
        /// <summary>0 when the string is not versioned settings XML.</summary>
        public static int Of(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return 0;
            try
            {
                // DTDs are refused and no resolver is set, so reading stays within the given
                // string.
                using (var x = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
                    { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    if (x.MoveToContent() != XmlNodeType.Element) return 0;
                    // A missing, empty or non-integer version attribute gives 0, as does malformed
                    // XML through the catch.
                    return int.TryParse(x.GetAttribute("version"), out var v) ? v : 0;
                }
            }
            catch (XmlException) { return 0; }
        }

        public static void Check(string xml, int current, string tool)
        {
            int file = Of(xml);
            // Equal or older formats, and unversioned text (0), pass without a throw.
            if (file > current)
                throw new NewerSettingsException(string.Format(
                    "These {0} settings were made with a newer version of the VelleRel add-in (format {1}; this version reads up to {2}). "
                        + "Update the add-in (vellerel.example) to rebuild or edit them. Nothing was changed.",
                    tool, file, current));
        }
    }
}
