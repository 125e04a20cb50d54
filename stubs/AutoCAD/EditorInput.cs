/*
 * Stand-in for the AutoCAD editor (not AutoCAD itself): it keeps the drawing's current view as
 * plain fields and writes command-line messages to the console. Nothing is drawn, so Regen and
 * UpdateScreen have nothing to redraw.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

public sealed class Editor {
    /// <summary>
    /// A new drawing shows a 400 × 300 plan view centred on the origin.
    /// </summary>
    private ViewTableRecord _view = new() { CenterPoint = Point2d.Origin, Width = 400, Height = 300 };

    public ViewTableRecord GetCurrentView() => _view.Copy();

    public void SetCurrentView(ViewTableRecord view) {
        if (view is null) throw new ArgumentNullException(nameof(view));
        _view = view.Copy();
    }

    public void Regen() {
    }

    public void UpdateScreen() {
    }

    public void WriteMessage(string message) => Console.Write(message);
}
