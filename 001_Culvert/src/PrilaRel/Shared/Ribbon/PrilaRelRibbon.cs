using System;
using System.Linq;
using System.Windows.Media;
using Autodesk.Windows;
using Kartogram.Civil.Infrastructure;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace PrilaRel.Shared.Ribbon
{
    /// <summary>
    /// Общая вкладка PrilaRel на ленте AutoCAD: по панели на секцию, в панели — кнопки плагинов.
    /// </summary>
    internal static class PrilaRelRibbon
    {
        public const string TabId = "PRILAREL_TAB";

        /// <summary>Секции вкладки (заголовки панелей).</summary>
        public static class Sections
        {
            public const string Roads = "Автомобильные дороги";
        }

        /// <summary>Кнопка ленты, запускающая команду в активном чертеже.</summary>
        public sealed class ButtonSpec
        {
            public string Id { get; set; }
            public string Text { get; set; }
            public string Command { get; set; }
            public string ToolTipTitle { get; set; }
            public string ToolTip { get; set; }
            public string ToolTipExpanded { get; set; }
            public ImageSource Image16 { get; set; }
            public ImageSource Image32 { get; set; }
            public bool Large { get; set; }
        }

        /// <summary>
        /// Finds or makes the PrilaRel tab and the section's panel, then adds each button whose Id
        /// the panel does not hold yet, so a repeated load adds nothing twice.
        /// </summary>
        public static void Register(string section, params ButtonSpec[] buttons)
        {
            var ribbon = ComponentManager.Ribbon ?? throw new InvalidOperationException("лента не загружена");
            var tab = ribbon.FindTab(TabId);
            if (tab == null)
            {
                tab = new RibbonTab { Id = TabId, Title = "PrilaRel" };
                ribbon.Tabs.Add(tab);
            }
            string panelId = TabId + "_" + section;
            var panel = tab.Panels.FirstOrDefault(p => p.Source?.Id == panelId);
            if (panel == null)
            {
                panel = new RibbonPanel { Source = new RibbonPanelSource { Id = panelId, Title = section } };
                tab.Panels.Add(panel);
            }
            foreach (var b in buttons)
            {
                if (panel.Source.Items.Any(i => i.Id == b.Id))
                    continue;
                string command = b.Command + " ";
                panel.Source.Items.Add(new RibbonButton
                {
                    Id = b.Id,
                    Text = b.Text,
                    ShowText = true,
                    ShowImage = true,
                    Image = b.Image16,
                    LargeImage = b.Image32,
                    Size = b.Large ? RibbonItemSize.Large : RibbonItemSize.Standard,
                    ToolTip = new RibbonToolTip { Title = b.ToolTipTitle, Content = b.ToolTip, ExpandedContent = b.ToolTipExpanded },
                    // Run in the active drawing as if typed on the command line.
                    CommandHandler = new RelayCommand(() =>
                        App.DocumentManager.MdiActiveDocument?.SendStringToExecute(command, true, false, true)),
                });
            }
        }
    }
}
