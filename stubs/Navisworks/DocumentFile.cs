/*
 * Stand-in for the Navisworks API (see Api.cs): reads this stand-in's own document file, a plain
 * JSON object:
 * {
 *   "title": "Tour A", "units": "Millimeters",
 *   "camera": { "position": [x,y,z], "direction": [x,y,z], "up": [x,y,z],
 *               "projection": "Perspective", "heightField": 0.785 },
 *   "models": [ { "fileName": "...", "sourceFileName": "...", "creator": "...", "sourceGuid": "...",
 *                 "root": ITEM } ],
 *   "savedViewpoints": [ { "name": "Nord", "guid": "...", "camera": {...}, "clipping": {...} },
 *                        { "name": "Dossier", "children": [ ... ] } ]
 * }
 * ITEM = { "name": "...", "instanceGuid": "...", "box": [minX,minY,minZ,maxX,maxY,maxZ],
 *          "properties": { "Catégorie": { "Propriété": "valeur" } }, "children": [ ITEM ] }
 * Lengths are in the document units.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Autodesk.Navisworks.Api
{
    internal static class DocumentFile
    {
        internal static Document Load(string path)
        {
            var root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            var document = new Document
            {
                FileName = Path.GetFullPath(path),
                Title = Text(root, "title") ?? Path.GetFileName(path),
                Units = (Units)Enum.Parse(typeof(Units), Text(root, "units") ?? "Meters", true)
            };
            foreach (var entry in List(root, "models"))
            {
                var model = new Model
                {
                    FileName = Text(entry, "fileName") ?? string.Empty,
                    SourceFileName = Text(entry, "sourceFileName") ?? string.Empty,
                    Creator = Text(entry, "creator") ?? string.Empty,
                    SourceGuid = Guid.TryParse(Text(entry, "sourceGuid"), out var guid) ? guid : Guid.Empty
                };
                model.RootItem = Item((Dictionary<string, object>)entry["root"], model, null);
                document.Models.List.Add(model);
            }
            if (root.TryGetValue("camera", out var camera))
                document.CurrentViewpoint.CopyFrom(ReadCamera((Dictionary<string, object>)camera));
            ReadSaved(List(root, "savedViewpoints"), document.SavedViewpoints.Value);
            return document;
        }

        private static ModelItem Item(Dictionary<string, object> entry, Model model, ModelItem parent)
        {
            var item = new ModelItem
            {
                DisplayName = Text(entry, "name") ?? string.Empty,
                InstanceGuid = Guid.TryParse(Text(entry, "instanceGuid"), out var guid) ? guid : Guid.Empty,
                Model = model,
                Parent = parent
            };
            if (entry.TryGetValue("box", out var box))
            {
                var b = Numbers(box);
                item.Box = new BoundingBox3D(new Point3D(b[0], b[1], b[2]), new Point3D(b[3], b[4], b[5]));
            }
            if (entry.TryGetValue("properties", out var properties))
            {
                foreach (var category in (Dictionary<string, object>)properties)
                {
                    // Name and DisplayName both take the JSON key here, for categories and their
                    // properties alike; in Navisworks they differ, an internal name beside a
                    // localized display name, so a lookup by either that matches here may not
                    // match there.
                    var read = new PropertyCategory { Name = category.Key, DisplayName = category.Key };
                    foreach (var property in (Dictionary<string, object>)category.Value)
                        read.PropertyList.Add(new DataProperty { Name = property.Key, DisplayName = property.Key, Value = new VariantData(Convert.ToString(property.Value, System.Globalization.CultureInfo.InvariantCulture)) });
                    item.Categories.Add(read);
                }
            }
            foreach (var child in List(entry, "children")) item.ChildList.Add(Item(child, model, item));
            return item;
        }

        private static void ReadSaved(IEnumerable<Dictionary<string, object>> entries, SavedItemCollection target)
        {
            foreach (var entry in entries)
            {
                // A saved item with no readable guid gets a new random one on every load, while a
                // Navisworks saved item keeps the guid stored with it from one opening to the
                // next.
                var guid = Guid.TryParse(Text(entry, "guid"), out var parsed) ? parsed : Guid.NewGuid();
                if (entry.ContainsKey("children"))
                {
                    var group = new GroupItem { DisplayName = Text(entry, "name") ?? string.Empty, Guid = guid };
                    ReadSaved(List(entry, "children"), group.Children);
                    target.Add(group);
                    continue;
                }
                var saved = new SavedViewpoint { DisplayName = Text(entry, "name") ?? string.Empty, Guid = guid };
                if (entry.TryGetValue("camera", out var camera)) saved.Viewpoint = ReadCamera((Dictionary<string, object>)camera);
                if (entry.TryGetValue("clipping", out var clipping) && clipping != null)
                    saved.ClippingPlanes = clipping as string ?? new JavaScriptSerializer().Serialize(clipping);
                target.Add(saved);
            }
        }

        private static Viewpoint ReadCamera(Dictionary<string, object> entry)
        {
            var viewpoint = new Viewpoint();
            var p = Numbers(entry["position"]);
            viewpoint.Position = new Point3D(p[0], p[1], p[2]);
            if (entry.TryGetValue("projection", out var projection))
                viewpoint.Projection = (ViewpointProjection)Enum.Parse(typeof(ViewpointProjection), (string)projection, true);
            if (entry.TryGetValue("heightField", out var height)) viewpoint.HeightField = Convert.ToDouble(height);
            var d = entry.TryGetValue("direction", out var direction) ? Numbers(direction) : new double[] { 0, 0, -1 };
            var u = entry.TryGetValue("up", out var up) ? Numbers(up) : new double[] { 0, 1, 0 };
            viewpoint.AlignDirection(new Vector3D(d[0], d[1], d[2]));
            viewpoint.AlignUp(new Vector3D(u[0], u[1], u[2]));
            return viewpoint;
        }

        internal static double[] Numbers(object value)
        {
            return ((IEnumerable)value).Cast<object>().Select(Convert.ToDouble).ToArray();
        }

        private static string Text(Dictionary<string, object> entry, string key)
        {
            return entry.TryGetValue(key, out var value) && value != null ? Convert.ToString(value) : null;
        }

        private static IEnumerable<Dictionary<string, object>> List(Dictionary<string, object> entry, string key)
        {
            return entry.TryGetValue(key, out var value) && value is IEnumerable list
                ? list.OfType<Dictionary<string, object>>()
                : Enumerable.Empty<Dictionary<string, object>>();
        }
    }
}
