using System.ComponentModel;
using System.Windows.Controls;
using GalneRex.ViewModels;

namespace GalneRex.Pages
{
    /// <summary>
    /// Interaction logic for AlertView.xaml
    /// </summary>
    public partial class AlertView : UserControl
    {
        public AlertView()
        {
            InitializeComponent();
            // The application's AlertMessage must be set before this view is built, because the
            // view model reads it once here.
            DataContext = new AlertViewViewModel(((App)System.Windows.Application.Current).AlertMessage);
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AlertViewViewModel.StopAlertAudio();
        }

        /// <summary>
        /// Audio is also stopped when the window closes, not only through the button, and the view
        /// model stops reacting.
        /// </summary>
        public void WindowOnClosing(object sender, CancelEventArgs cancelEventArgs)
        {
            AlertViewViewModel.StopAlertAudio();
            (DataContext as AlertViewViewModel)?.DoCleanup();
        }

    }
}
