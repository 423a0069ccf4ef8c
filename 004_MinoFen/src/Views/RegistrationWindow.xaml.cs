/*
 * Window that hosts registration. It reuses MainWindowViewModel but points its content at
 * ExtendedSettings.xaml, so the registration form fills the window.
 */
using System;
using System.Windows;
using MinoFen.ViewModels;
using EpbSharedLib.SharedClasses;

namespace MinoFen.Views
{
    /// <summary>
    /// Interaction logic for RegistrationWindow.xaml
    /// </summary>
    public partial class RegistrationWindow
    {
        /// <summary>
        /// Relative URI into this assembly's XAML pages; the view model receives it as the content
        /// source.
        /// </summary>
        public Uri MainContentSource = new Uri("/Views/ExtendedSettings.xaml", UriKind.Relative);

        public RegistrationWindow()
        {
            ELogger.LogMethodStart();
            InitializeComponent();

            var winViewModel = new MainWindowViewModel();
            // Set before DataContext is assigned, so bindings read the registration page from the
            // start.
            winViewModel.MainContentSource = MainContentSource;
            DataContext = winViewModel;
            ELogger.LogMethodEnd();
        }
        #region Overrides
        
        /// <summary>
        /// Gracefully shuts down
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnClosed(EventArgs e)
        {
            ELogger.LogMethodStart(); //<------------------------
            base.OnClosed(e);
            // Closing this window shuts down the whole application, whatever other windows or
            // shutdown mode exist.
            Application.Current.Shutdown();
            ELogger.LogMethodEnd(); //<------------------------
        }
        #endregion
    }
}
