using System;
using System.Windows;
using System.Windows.Controls;
using MinoFen.ViewModels;

namespace MinoFen.Views
{
    public partial class Home : UserControl
    {
        private static readonly object ViewModelLock = new object();
        private static UserInfoViewModel cachedViewModel = null;

        public Home()
        {
            InitializeComponent();

            // Subscribe to profile update events to refresh data
            EventAggregator.EventAggregatorExtensions.Subscribe(this,
                EventAggregator.EventEnum.UpdateCompleted,
                HandleUpdateCompleted);
        }

        private void HandleUpdateCompleted(EventAggregator.EventMessage eventMessage)
        {
            // Clear cached profile data on update
            ClearCachedViewModel();
        }

        /// <summary>
        /// Clears the cached profile view model. Call this after profile updates.
        /// </summary>
        public static void ClearCachedViewModel()
        {
            lock (ViewModelLock)
            {
                cachedViewModel = null;
            }
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Check if view-only mode is requested via application property or window URL
            bool isViewOnly = ResolveViewOnlyMode();
            
            var viewModel = await GetViewModelAsync();
            // IsReadOnly is set after the await, so it is recomputed for each load.
            viewModel.IsReadOnly = isViewOnly;
            DataContext = viewModel;
        }

        /// <summary>
        /// Determines if the profile should be in view-only mode.
        /// Checks application properties or current navigation URL.
        /// </summary>
        private bool ResolveViewOnlyMode()
        {
            // Check property set by window
            if (Application.Current != null && Application.Current.Properties.Contains("UserInfoViewMode"))
            {
                try
                {
                    if (Application.Current.Properties["UserInfoViewMode"] is bool viewOnly)
                    {
                        return viewOnly;
                    }
                }
                finally
                {
                    // Clean up after reading
                    Application.Current.Properties.Remove("UserInfoViewMode");
                }
            }

            // Check if current URL has viewOnly parameter (for window display)
            var window = Application.Current?.MainWindow as FirstFloor.ModernUI.Windows.Controls.ModernWindow;
            if (window != null && window.ContentSource != null)
            {
                var url = window.ContentSource.ToString();
                var queryIndex = url.IndexOf('?');
                // Requires at least one character after '?', so a URL ending in '?' falls through
                // to false.
                if (queryIndex >= 0 && queryIndex < url.Length - 1)
                {
                    var queryString = url.Substring(queryIndex + 1);
                    // This is a substring match on the whole query, so any parameter text
                    // containing "viewonly=true" also turns view-only mode on.
                    if (!string.IsNullOrEmpty(queryString) && 
                        queryString.IndexOf("viewonly=true", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private System.Threading.Tasks.Task<UserInfoViewModel> GetViewModelAsync()
        {
            // The view model is constructed on a thread-pool thread; after the await, the rest of
            // UserControl_Loaded resumes on the UI thread, where DataContext is set.
            return System.Threading.Tasks.Task.Run(() =>
            {
                lock (ViewModelLock)
                {
                    // A new instance replaces the cached one on every load, so a cleared cache is
                    // refilled by the next load.
                    cachedViewModel = new UserInfoViewModel();
                    return cachedViewModel;
                }
            });
        }
    }
}
