/*
 * Runs when the assembly loads. It prints a load message with the assembly version to the active
 * document's command line. Outside the console host it adds two buttons to the shared ribbon tab,
 * which launch TR and TR_REBUILD. Ribbon failures are caught and reported rather than rethrown, so
 * the commands stay usable without the buttons. The button icons are vector WPF drawings scaled to
 * the requested pixel size.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Culvert.Acad
{
    /// <summary>
    /// Точка входа плагина PrilaRel.Culvert (один всей экосистемы PrilaRel). Кнопка — на
    /// общей вкладке ленты PrilaRel → группе «Автомобильные дороги»; команда TR повторяет её
    /// в командной строке. Под accoreconsole кнопку регистрировать нельзя.
    /// </summary>
    public sealed class PluginApp : IExtensionApplication
    {
        public void Initialize()
        {
            // The editor is null when no document is open at load time. Every message below uses
            // ?. so that loading then continues silently.
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                // ToString(3) prints the major, minor and build fields. The catch also covers a
                // version defined with fewer than three fields, for which this call throws.
                var v = typeof(PluginApp).Assembly.GetName().Version;
                ed?.WriteMessage($"\nВодопропускные ж/б трубы (шифр 1484) {v.ToString(3)} загружены. " +
                                 "Команда: TR, вкладка PrilaRel");
            }
            catch (Exception) { /* нет версии — безразлично */ }

            // The console host has no ribbon, so registration is skipped there. The load message
            // has already been written by this point.
            if (IsConsole())
                return;
            try
            {
                RegisterRibbon();
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\nPrilaRel: кнопки на ленте недоступны — {ex.Message}");
            }
        }

        public void Terminate()
        {
        }

        // Вызов вынесен в отдельный NoInlining-метод: если общая сборка ленты не
        // загружается, исключение перехватывается в Initialize.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RegisterRibbon()
        {
            // Кнопки трубы — в секции «Автомобильные дороги» общей вкладки PrilaRel.
            PrilaRel.Shared.Ribbon.PrilaRelRibbon.Register(
                PrilaRel.Shared.Ribbon.PrilaRelRibbon.Sections.Roads,
                new PrilaRel.Shared.Ribbon.PrilaRelRibbon.ButtonSpec
                {
                    Id = "PRILAREL_TR",
                    Text = "Трубы ж/б",
                    Command = "TR",
                    ToolTipTitle = "Водопропускные ж/б трубы",
                    ToolTip = "Открыть палитру: чертёж круглой железобетонной трубы " +
                              "по шифру 1484 по отметкам лотка и параметрам насыпи.",
                    ToolTipExpanded = "Продольный разрез, план, фасад оголовка, сечение, " +
                                      "спецификация блоков и ведомости объёмов работ.",
                    Image16 = Icon(16), Image32 = Icon(32), Large = true,
                },
                new PrilaRel.Shared.Ribbon.PrilaRelRibbon.ButtonSpec
                {
                    Id = "PRILAREL_TR_REBUILD",
                    Text = "Перестроить ж/б трубы",
                    Command = "TR_REBUILD",
                    ToolTipTitle = "Перестроить все ж/б трубы",
                    ToolTip = "Перестроить чертежи всех железобетонных труб этого чертежа " +
                              "по сохранённым параметрам.",
                    Image16 = Icon(16), Image32 = Icon(32), Large = false,
                });
        }

        /// <summary>Иконка кнопки ленты: насыпь с сечением трубы.</summary>
        static ImageSource Icon(double s)
        {
            // Every coordinate is a fraction of s, so the same shapes fit both the 16- and
            // 32-pixel icons. k keeps the feet of the slopes off the edges: for s = 32 the base
            // runs from 1.28 to 30.72.
            const double k = 0.04; // внутренний отступ
            var g = new DrawingGroup();

            // фон — прозрачный
            g.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new System.Windows.Rect(0, 0, s, s))));

            // насыпь (амбер)
            var soil = new SolidColorBrush(Color.FromRgb(0xC9, 0x8A, 0x4B));
            // Invariant formatting writes decimal points. Decimal commas from the current culture
            // would clash with the comma separators that Geometry.Parse expects between
            // coordinates.
            g.Children.Add(new GeometryDrawing(soil, null, Geometry.Parse(System.FormattableString.Invariant(
                $"M {s * k},{s * 0.86} L {s * 0.3},{s * 0.22} L {s * 0.7},{s * 0.22} L {s * (1 - k)},{s * 0.86} Z"))));

            // труба (разрез) — белое кольцо с синим контуром
            var pipe = new SolidColorBrush(Color.FromRgb(0x2F, 0x6F, 0xEB));
            g.Children.Add(new GeometryDrawing(Brushes.White,
                new Pen(pipe, s * 0.09), new EllipseGeometry(new System.Windows.Point(s * 0.5, s * 0.64), s * 0.17, s * 0.17)));

            // Freezing makes the image immutable, so it can be used from threads other than the
            // one that created it.
            var img = new DrawingImage(g);
            img.Freeze();
            return img;
        }

        static bool IsConsole()
        {
            try
            {
                // The console host is detected by process name. If the process can't be queried,
                // the host is treated as the full application.
                return System.Diagnostics.Process.GetCurrentProcess()
                    .ProcessName.StartsWith("accoreconsole", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }
    }
}
