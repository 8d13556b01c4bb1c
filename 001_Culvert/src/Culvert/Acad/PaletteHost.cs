/*
 * Keeps one lazily created palette set for the whole session. The first Show builds the view
 * model, the WPF view and the PaletteSet, then hooks the theme and document events. Every Show
 * makes the set visible and reloads the culvert list from the active drawing. The static fields
 * are shared by all documents, so one view model serves whichever drawing is active.
 */
using System;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Windows;
using Culvert.Acad.UI;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Culvert.Acad
{
    /// <summary>
    /// Палитра трубы: PaletteSet с постоянным GUID и WPF-контролом во вкладке.
    /// </summary>
    internal static class PaletteHost
    {
        /// <summary>
        /// The fixed GUID lets AutoCAD treat this as the same palette set across sessions, so its
        /// saved size and dock state can be restored.
        /// </summary>
        private static readonly Guid PaletteGuid = new Guid("A3C5D7E9-1B2F-4A6C-8D0E-2F4A6C8E0B1D");

        private static PaletteSet _set;
        private static CulvertPalette _view;
        private static CulvertViewModel _vm;

        public static void Show()
        {
            if (_set == null)
                Create();
            _set.Visible = true;
            _vm.Reload();
        }

        private static void Create()
        {
            _vm = new CulvertViewModel();
            _view = new CulvertPalette(_vm);

            _set = new PaletteSet("Водопропускные трубы", "TR", PaletteGuid)
            {
                Style = PaletteSetStyles.ShowPropertiesMenu
                      | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton,
                MinimumSize = new Size(320, 400),
                DockEnabled = DockSides.Left | DockSides.Right,
            };
            _set.AddVisual("Водопропускные трубы", _view);

            // Слишком узкий набор (например, при первом создании) получает исходный размер.
            if (_set.Size.Width < 340)
                _set.Size = new Size(360, 820);

            ApplyTheme();
            // These handlers are attached only once, inside Create, and they read the static
            // fields, so they stay valid for the whole session.
            App.SystemVariableChanged += (s, e) =>
            {
                if (string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase))
                    ApplyTheme();
            };

            // Switching documents reloads only while the palette is visible. When the last drawing
            // closes, Reload clears the list and shows that no drawing is open.
            App.DocumentManager.DocumentActivated += (s, e) => { if (_set.Visible) _vm.Reload(); };
            App.DocumentManager.DocumentDestroyed += (s, e) => { if (App.DocumentManager.Count == 0) _vm.Reload(); };
        }

        /// <summary>Тема по COLORTHEME: 0 — тёмная, 1 — светлая.</summary>
        private static void ApplyTheme()
        {
            bool dark;
            // Any failure while reading COLORTHEME falls back to the dark theme.
            try { dark = Convert.ToInt32(App.GetSystemVariable("COLORTHEME")) == 0; }
            catch (Exception) { dark = true; }
            _view.ApplyTheme(dark);
        }
    }
}
