/*
 * Stand-in for the Navisworks API (see Api.cs): the host's FBX export. The stand-in's own entry
 * Document.ExportFbx(items, path) writes a small ASCII FBX 7.4 file holding one box mesh per
 * exported item (the items and their descendants that carry a box), in document units.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Navisworks.Api
{
    public static class DocumentFbxExport
    {
        /// <summary>Writes the items' boxes as an ASCII FBX 7.4 file; returns the number of meshes written.</summary>
        public static int ExportFbx(this Document document, IEnumerable<ModelItem> items, string path)
        {
            var boxed = items.SelectMany(item => item.DescendantsAndSelf).Where(item => item.Box != null && !item.Hidden).Distinct().ToList();
            var text = new StringBuilder();
            text.AppendLine("; FBX 7.4.0 project file");
            text.AppendLine("FBXHeaderExtension:  {\n\tFBXHeaderVersion: 1003\n\tFBXVersion: 7400\n\tCreator: \"Navisworks stand-in\"\n}");
            text.AppendLine("GlobalSettings:  {\n\tVersion: 1000\n\tProperties70:  {\n\t\tP: \"UpAxis\", \"int\", \"Integer\", \"\",2\n\t\tP: \"FrontAxis\", \"int\", \"Integer\", \"\",1\n\t\tP: \"CoordAxis\", \"int\", \"Integer\", \"\",0\n\t\tP: \"UnitScaleFactor\", \"double\", \"Number\", \"\"," + Number(UnitConversion.ScaleFactor(document.Units, Units.Centimeters)) + "\n\t}\n}");
            text.AppendLine("Definitions:  {\n\tVersion: 100\n\tCount: " + (boxed.Count * 2 + 1) + "\n\tObjectType: \"GlobalSettings\" {\n\t\tCount: 1\n\t}\n\tObjectType: \"Model\" {\n\t\tCount: " + boxed.Count + "\n\t}\n\tObjectType: \"Geometry\" {\n\t\tCount: " + boxed.Count + "\n\t}\n}");
            text.AppendLine("Objects:  {");
            var connections = new StringBuilder();
            long id = 1000;
            foreach (var item in boxed)
            {
                long geometry = ++id, model = ++id;
                var b = item.Box;
                var vertices = new List<double>();
                for (var i = 0; i < 8; i++)
                {
                    vertices.Add((i & 1) == 0 ? b.Min.X : b.Max.X);
                    vertices.Add((i & 2) == 0 ? b.Min.Y : b.Max.Y);
                    vertices.Add((i & 4) == 0 ? b.Min.Z : b.Max.Z);
                }
                // Six quads; the last index of each polygon is stored as -(index + 1).
                var faces = new[] { 0, 2, 3, -2, 4, 5, 7, -7, 0, 1, 5, -5, 2, 6, 7, -4, 0, 4, 6, -3, 1, 3, 7, -6 };
                var name = (item.DisplayName ?? string.Empty).Replace("\"", "'");
                text.AppendLine("\tGeometry: " + geometry + ", \"Geometry::" + name + "\", \"Mesh\" {");
                text.AppendLine("\t\tVertices: *" + vertices.Count + " {\n\t\t\ta: " + string.Join(",", vertices.Select(Number)) + "\n\t\t}");
                text.AppendLine("\t\tPolygonVertexIndex: *" + faces.Length + " {\n\t\t\ta: " + string.Join(",", faces) + "\n\t\t}");
                text.AppendLine("\t\tGeometryVersion: 124\n\t}");
                // DefaultAttributeIndex 0 makes the connected geometry the node's attribute; readers default it to -1.
                text.AppendLine("\tModel: " + model + ", \"Model::" + name + "\", \"Mesh\" {\n\t\tVersion: 232\n\t\tProperties70:  {\n\t\t\tP: \"DefaultAttributeIndex\", \"int\", \"Integer\", \"\",0\n\t\t}\n\t}");
                connections.AppendLine("\tC: \"OO\"," + geometry + "," + model);
                connections.AppendLine("\tC: \"OO\"," + model + ",0");
            }
            text.AppendLine("}");
            text.AppendLine("Connections:  {");
            text.Append(connections);
            text.AppendLine("}");
            File.WriteAllText(path, text.ToString().Replace("\r\n", "\n"), new UTF8Encoding(false));
            return boxed.Count;
        }

        private static string Number(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
