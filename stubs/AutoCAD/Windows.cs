/*
 * Stand-in for the AutoCAD window types (not AutoCAD itself): the host windows have no native
 * handle, and a palette set only keeps the visuals it hosts and whether it is shown.
 */
using System.Drawing;

namespace Autodesk.AutoCAD.Windows;

public class Window {
    public IntPtr Handle => IntPtr.Zero;

    public void Focus() {
    }
}

[Flags]
public enum PaletteSetStyles {
    ShowPropertiesMenu = 1,
    ShowAutoHideButton = 2,
    ShowCloseButton = 4
}

public sealed class PaletteSet : IDisposable {
    private readonly List<KeyValuePair<string, System.Windows.UIElement>> _visuals = [];

    public PaletteSet(string name, Guid id) {
    }

    public Size MinimumSize { get; set; }
    public Size Size { get; set; }
    public PaletteSetStyles Style { get; set; }
    public bool Visible { get; set; }

    public void AddVisual(string name, System.Windows.UIElement element) => _visuals.Add(new KeyValuePair<string, System.Windows.UIElement>(name, element));

    public void Dispose() {
        Visible = false;
        _visuals.Clear();
    }
}
