using System;
using System.Windows.Input;
using FirstFloor.ModernUI.Presentation;
using MinoFen.Commands;

namespace MinoFen.ViewModels
{
    /// <summary>
    /// The page the window shows; RegistrationWindow points it at ExtendedSettings. NavigateCommand
    /// (the main window's menu) shows the page its parameter names.
    /// </summary>
    public class MainWindowViewModel : NotifyPropertyChanged
    {
        private Uri mainContentSource = new Uri("/Views/TalviZas.xaml", UriKind.Relative);

        public MainWindowViewModel()
        {
            NavigateCommand = new DelegateCommand(page => MainContentSource = new Uri((string)page, UriKind.Relative));
        }

        public ICommand NavigateCommand { get; private set; }

        public Uri MainContentSource
        {
            get { return mainContentSource; }
            set
            {
                mainContentSource = value;
                OnPropertyChanged("MainContentSource");
            }
        }
    }
}
