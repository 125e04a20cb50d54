/*
 * Stand-in for the AutoCAD database types (not AutoCAD itself): a drawing's file name, a view
 * record holding the plain view fields, the current layout name and 2D extents.
 */
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed class Database {
    internal Database(string fileName) => Filename = fileName;
    public string Filename { get; }
}

/// <summary>
/// A detached copy of a view: edits change nothing until Editor.SetCurrentView takes them.
/// </summary>
public sealed class ViewTableRecord : IDisposable {
    public Point2d CenterPoint { get; set; }
    public Point3d Target { get; set; }
    public Vector3d ViewDirection { get; set; } = new(0, 0, 1);
    public double Width { get; set; }
    public double Height { get; set; }
    public double ViewTwist { get; set; }

    internal ViewTableRecord Copy() => (ViewTableRecord)MemberwiseClone();

    public void Dispose() {
    }
}

/// <summary>
/// The layouts of the active drawing; a new drawing opens on Model.
/// </summary>
public sealed class LayoutManager {
    public static LayoutManager Current => ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Layouts;
    public string CurrentLayout { get; set; } = "Model";
}

public readonly struct Extents2d {
    public Extents2d(Point2d min, Point2d max) {
        MinPoint = min;
        MaxPoint = max;
    }

    public Point2d MinPoint { get; }
    public Point2d MaxPoint { get; }
}
