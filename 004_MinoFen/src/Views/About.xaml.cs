/*
 * Code-behind for the About view; it loads the XAML and uses a new AboutViewModel as the data
 * context.
 */
using MinoFen.ViewModels;
using GalneRex.ViewModels;

namespace MinoFen.Views
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About
    {
        public About()
        {
            InitializeComponent();
            DataContext = new AboutViewModel();
        }
    }
}
