/*
 * Stand-in for the AutoCAD graphics system (not AutoCAD itself): each drawing has one viewport
 * whose extents are normalized (0..1), as AutoCAD gives them, and whose snapshot is a plain
 * generated image of the requested size.
 */
using System.Drawing;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsSystem;

public sealed class Manager {
    private readonly View _view = new();

    public View GetCurrentAcGsView(int viewportNumber) => _view;
}

public sealed class View {
    public bool IsValid => true;
    public Extents2d ViewportExtents => new(Point2d.Origin, new Point2d(1, 1));

    /// <summary>
    /// A white image of the rectangle's size with a grey frame.
    /// </summary>
    public Bitmap GetSnapshot(Rectangle rectangle) {
        var bitmap = new Bitmap(rectangle.Width, rectangle.Height);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.White);
        graphics.DrawRectangle(Pens.Gray, 0, 0, rectangle.Width - 1, rectangle.Height - 1);
        return bitmap;
    }
}
