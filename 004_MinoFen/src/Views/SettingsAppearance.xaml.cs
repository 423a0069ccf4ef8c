/*
 * Code-behind for the appearance settings view; it loads the XAML and uses a new
 * SettingsAppearanceViewModel as the data context.
 */
using FirstFloor.ModernUI.Presentation;
using MinoFen.ViewModels;

namespace MinoFen.Views
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for SettingsAppearance.xaml
    /// </summary>
    public partial class SettingsAppearance
    {
        public SettingsAppearance()
        {
            InitializeComponent();  
            DataContext = new SettingsAppearanceViewModel();
        }
    }
}
