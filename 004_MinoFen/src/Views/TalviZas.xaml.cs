using MinoFen.Properties;
using MinoFen.ViewModels;
using EpbSharedLib.SharedClasses;
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows;
using System.Windows.Controls;

namespace MinoFen.Views
{
    /// <summary>
    /// Interaction logic for TalviZas.xaml
    /// </summary>
    public partial class TalviZas : UserControl
    {
        /// <summary>
        /// Each instance creates its own view model, so state is not shared between instances.
        /// </summary>
        public TalviZas()
        {
            InitializeComponent();
            DataContext = new TalviZasViewModel();
        }
    }
}
