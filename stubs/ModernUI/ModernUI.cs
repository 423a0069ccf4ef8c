// Stand-in for FirstFloor.ModernUI (Modern UI for WPF), which is not served as a package.
// Written from its callers in 003_GalneRex and 004_MinoFen, with only the members they use:
// NotifyPropertyChanged, ModernWindow (ContentSource navigation that loads the page and asks its
// IContent, the page itself or else its DataContext), ModernDialog.ShowMessage, IContent and its
// navigation event args, Resources.NavigationFailed, and the XAML namespace
// http://firstfloorsoftware.com/ModernUI.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using FirstFloor.ModernUI.Windows;
using FirstFloor.ModernUI.Windows.Navigation;

[assembly: XmlnsDefinition("http://firstfloorsoftware.com/ModernUI", "FirstFloor.ModernUI.Presentation")]
[assembly: XmlnsDefinition("http://firstfloorsoftware.com/ModernUI", "FirstFloor.ModernUI.Windows")]
[assembly: XmlnsDefinition("http://firstfloorsoftware.com/ModernUI", "FirstFloor.ModernUI.Windows.Controls")]
[assembly: XmlnsDefinition("http://firstfloorsoftware.com/ModernUI", "FirstFloor.ModernUI.Windows.Navigation")]
[assembly: XmlnsPrefix("http://firstfloorsoftware.com/ModernUI", "mui")]

namespace FirstFloor.ModernUI
{
    /// <summary>The library's text resources its callers read.</summary>
    public static class Resources
    {
        public static string NavigationFailed => "Navigation failed";
    }
}

namespace FirstFloor.ModernUI.Presentation
{
    /// <summary>Base class of view models: raises PropertyChanged for a named property.</summary>
    public abstract class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace FirstFloor.ModernUI.Windows
{
    /// <summary>Content that takes part in the navigation of a ModernWindow.</summary>
    public interface IContent
    {
        void OnFragmentNavigation(FragmentNavigationEventArgs e);
        void OnNavigatedFrom(NavigationEventArgs e);
        void OnNavigatedTo(NavigationEventArgs e);
        void OnNavigatingFrom(NavigatingCancelEventArgs e);
    }
}

namespace FirstFloor.ModernUI.Windows.Navigation
{
    public class FragmentNavigationEventArgs : EventArgs
    {
    }

    public class NavigationEventArgs : EventArgs
    {
    }

    public class NavigatingCancelEventArgs : CancelEventArgs
    {
    }
}

namespace FirstFloor.ModernUI.Windows.Controls
{
    /// <summary>
    /// A window whose content is the page named by ContentSource. Setting ContentSource asks the
    /// current page whether it may be left, loads the new page (query cut off) and
    /// tells both pages of the change; a refused navigation puts the old source back.
    /// </summary>
    public class ModernWindow : Window
    {
        public static readonly DependencyProperty ContentSourceProperty = DependencyProperty.Register(
            "ContentSource", typeof(Uri), typeof(ModernWindow), new PropertyMetadata(null, OnContentSourceChanged));

        private bool reverting;

        public Uri ContentSource
        {
            get { return (Uri)GetValue(ContentSourceProperty); }
            set { SetValue(ContentSourceProperty, value); }
        }

        private static void OnContentSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ModernWindow)d).Navigate((Uri)e.OldValue, (Uri)e.NewValue);
        }

        private static IContent AsContent(object page)
        {
            return page as IContent ?? (page as FrameworkElement)?.DataContext as IContent;
        }

        private void Navigate(Uri oldSource, Uri newSource)
        {
            if (reverting)
                return;

            var oldContent = AsContent(Content);
            if (oldContent != null)
            {
                var cancelArgs = new NavigatingCancelEventArgs();
                oldContent.OnNavigatingFrom(cancelArgs);
                if (cancelArgs.Cancel)
                {
                    // SetCurrentValue keeps a binding of ContentSource in place.
                    reverting = true;
                    SetCurrentValue(ContentSourceProperty, oldSource);
                    reverting = false;
                    return;
                }
            }

            object page = null;
            if (newSource != null)
            {
                var text = newSource.OriginalString;
                var query = text.IndexOf('?');
                if (query >= 0)
                    text = text.Substring(0, query);
                try
                {
                    page = Application.LoadComponent(new Uri(text, UriKind.Relative));
                }
                catch (Exception exc)
                {
                    page = new TextBlock { Text = FirstFloor.ModernUI.Resources.NavigationFailed + ": " + exc.Message, TextWrapping = TextWrapping.Wrap };
                }
            }

            var args = new NavigationEventArgs();
            oldContent?.OnNavigatedFrom(args);
            Content = page;
            var newContent = AsContent(page);
            newContent?.OnNavigatedTo(args);
        }
    }

    /// <summary>A message dialog.</summary>
    public class ModernDialog : Window
    {
        /// <summary>Shows the text with the buttons asked for and returns the one the user chose.</summary>
        public static MessageBoxResult ShowMessage(string text, string title, MessageBoxButton button)
        {
            return MessageBox.Show(text, title, button);
        }
    }
}
