/*
 * Defines the two AutoCAD commands of the plugin. TR shows the palette through PaletteHost.
 * TR_REBUILD rebuilds, one by one, every culvert saved in the active drawing that already has a
 * drawing, reports each failure on the command line, and ends with a count.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Culvert.Acad.Model;
using Culvert.Acad.Services;
using Culvert.Acad.Storage;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Culvert.Acad
{
    /// <summary>
    /// Команда TR — открывает палитру. Параметры сквозные: хранятся в чертеже и
    /// подставляются при следующем открытии.
    /// </summary>
    public sealed class Commands
    {
        [CommandMethod("PRILAREL_CULVERT", "TR", CommandFlags.Modal)]
        public void ShowPalette()
        {
            PaletteHost.Show();
        }

        /// <summary>Перестраивает все построенные трубы текущего чертежа по сохранённым параметрам.</summary>
        [CommandMethod("PRILAREL_CULVERT", "TR_REBUILD", CommandFlags.Modal)]
        public void RebuildAll()
        {
            var doc = App.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            var ed = doc.Editor;
            // The license is checked before anything is loaded, so an unlicensed session only gets
            // the denial reason.
            if (!CulvertService.License.CanUse)
            {
                ed.WriteMessage("\n" + CulvertService.License.DenyReason());
                return;
            }
            // Only settings with HasDrawing are rebuilt. Parameters saved without a drawing are
            // skipped and are not counted in the total.
            var culverts = CulvertStore.LoadAll(doc.Database).FindAll(s => s.HasDrawing);
            if (culverts.Count == 0)
            {
                ed.WriteMessage("\nВ чертеже нет построенных труб.");
                return;
            }
            int done = 0;
            foreach (var settings in culverts)
            {
                // Each build has its own try, so one failing culvert does not stop the rest. For
                // example, 3 found with 1 failing prints "2 из 3". User errors print their message
                // alone; other exceptions get an error prefix.
                try
                {
                    CulvertService.Build(doc, settings);
                    done++;
                }
                catch (UserException ex)
                {
                    ed.WriteMessage($"\n«{settings.Name}»: {ex.Message}");
                }
                catch (Exception ex)
                {
                    ed.WriteMessage($"\n«{settings.Name}»: ошибка — {ex.Message}");
                }
            }
            ed.WriteMessage($"\nПерестроено труб: {done} из {culverts.Count}.");
        }
    }
}
