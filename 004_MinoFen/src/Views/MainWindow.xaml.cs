/*
 * Main window code-behind; it binds a new MainWindowViewModel. Update runs the ClickOnce check,
 * which can install an update and relaunch the app.
 */
#region

using FirstFloor.ModernUI.Windows.Controls;
using MinoFen.ViewModels;

#endregion

namespace MinoFen.Views
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();

            DataContext = new MainWindowViewModel();
        }

        public void Update()
        {
            var myUpdate = new AutoUpdateManager();
            // The result is not returned here; any restart is scheduled inside the update manager.
            myUpdate.CheckForUpdates();
        }
    }
}
