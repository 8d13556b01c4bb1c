/*
 * WPF view of the palette, bound to the view model it receives. Its theme is switched at runtime
 * by swapping a resource dictionary.
 */
using System;
using System.Windows.Controls;

namespace Culvert.Acad.UI
{
    public partial class CulvertPalette : UserControl
    {
        public CulvertPalette(CulvertViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        /// <summary>
        /// Переключает тему заменой первого объединённого словаря ресурсов,
        /// без пересоздания контрола.
        /// </summary>
        public void ApplyTheme(bool dark)
        {
            var uri = new Uri("/Culvert.Acad;component/UI/Themes/" + (dark ? "Dark" : "Light") + ".xaml",
                              UriKind.Relative);
            // Slot 0 is replaced in place, so the XAML must declare the theme dictionary first
            // among the merged dictionaries.
            Resources.MergedDictionaries[0] = (System.Windows.ResourceDictionary)System.Windows.Application.LoadComponent(uri);
        }
    }
}
