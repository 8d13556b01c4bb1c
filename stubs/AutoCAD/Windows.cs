// Stand-in for AutoCAD (not the real API): the palette set and the ribbon. The console host shows
// no window and has no ribbon: ComponentManager.Ribbon stays null.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 1, ShowAutoHideButton = 2, ShowCloseButton = 4 }

    [Flags]
    public enum DockSides { None = 0, Left = 1, Right = 2, Top = 4, Bottom = 8 }

    public class PaletteSet
    {
        private readonly List<(string Name, System.Windows.UIElement Visual)> _palettes = new List<(string, System.Windows.UIElement)>();

        /// <summary>
        /// The command name and GUID are dropped, while AutoCAD uses the GUID to keep the set's
        /// size and position between sessions.
        /// </summary>
        public PaletteSet(string name, string command, Guid id) { Name = name; }

        public string Name { get; }
        public PaletteSetStyles Style { get; set; }
        public Size MinimumSize { get; set; }
        public Size Size { get; set; }
        public DockSides DockEnabled { get; set; }
        public bool Visible { get; set; }

        public void AddVisual(string name, System.Windows.UIElement control) => _palettes.Add((name, control));
    }
}

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; }
    }

    public sealed class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        public RibbonTab FindTab(string id) => Tabs.Find(t => t.Id == id);
    }

    public sealed class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public sealed class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public sealed class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public enum RibbonItemSize { Standard, Large }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public object ToolTip { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
    }

    public sealed class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public object ExpandedContent { get; set; }
    }
}
