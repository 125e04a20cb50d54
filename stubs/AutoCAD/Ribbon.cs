/*
 * Stand-in for the AdWindows ribbon (not AutoCAD itself): the ribbon exists from the start and
 * holds plain collections of tabs, panels and items.
 */
using System.Collections.ObjectModel;

namespace Autodesk.Windows;

public static class ComponentManager {
    /// <summary>
    /// AutoCAD leaves this null until its ribbon is created; this stub never does, so a read that
    /// succeeds here may meet null in AutoCAD.
    /// </summary>
    public static RibbonControl Ribbon { get; } = new();
}

public sealed class RibbonControl {
    public Collection<RibbonTab> Tabs { get; } = [];
}

public sealed class RibbonTab {
    public string Id { get; set; }
    public string Title { get; set; }
    public Collection<RibbonPanel> Panels { get; } = [];
}

public sealed class RibbonPanel {
    public RibbonPanelSource Source { get; set; }
}

public sealed class RibbonPanelSource {
    public string Id { get; set; }
    public string Title { get; set; }
    public Collection<RibbonItem> Items { get; } = [];
}

public enum RibbonItemSize {
    Standard,
    Large
}

public class RibbonItem {
    public string Id { get; set; }
}

public sealed class RibbonButton : RibbonItem {
    public string Text { get; set; }
    public bool ShowText { get; set; }
    public bool ShowImage { get; set; }
    public RibbonItemSize Size { get; set; }
    public System.Windows.Controls.Orientation Orientation { get; set; }
    public System.Windows.Media.ImageSource Image { get; set; }
    public System.Windows.Media.ImageSource LargeImage { get; set; }
    public object ToolTip { get; set; }
    public object CommandParameter { get; set; }
    public System.Windows.Input.ICommand CommandHandler { get; set; }
}
