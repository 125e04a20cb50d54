/*
 * Declares plain result holders for web-model exports and fragment manifests. It also provides a
 * reader that returns a Navisworks data property's display text, trimmed. The reader reports false
 * for a null property, blank text or a value that throws when read.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed class NavisworksWebModelExportResult
    {
        public string Label { get; set; }
        public string GlbPath { get; set; }
        public long ByteLength { get; set; }
        public string Sha256 { get; set; }
        public string WorkingDirectory { get; set; }
    }

    internal sealed class NavisworksFragmentManifestResult
    {
        public string Path { get; set; }
        public string Sha256 { get; set; }
    }

    internal static class NavisworksPropertyReader
    {
        public static bool TryGetDisplayString(DataProperty property, out string value)
        {
            // The out value is always set, and it is left empty on every false path.
            value = string.Empty;
            if (property == null)
                return false;
            try
            {
                // For example, a value displayed as "  " trims to "" and returns false. Any
                // exception from reading the value is caught and also gives false.
                value = (property.Value.ToDisplayString() ?? string.Empty).Trim();
                return value.Length != 0;
            }
            catch (Exception)
            {
                value = string.Empty;
                return false;
            }
        }
    }
}
