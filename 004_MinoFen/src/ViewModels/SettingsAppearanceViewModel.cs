using System.Windows;
using System.Windows.Media;
using FirstFloor.ModernUI.Presentation;

namespace MinoFen.ViewModels
{
    /// <summary>
    /// The appearance settings: the accent colour (the application's "Accent" brush, which the
    /// main window's menu bar shows) and the font size of the main window.
    /// </summary>
    public class SettingsAppearanceViewModel : NotifyPropertyChanged
    {
        private const string FontLarge = "large";
        private const string FontSmall = "small";

        public Color[] AccentColors { get; } =
        {
            Color.FromRgb(0x1b, 0xa1, 0xe2), // blue
            Color.FromRgb(0x33, 0x99, 0x33), // green
            Color.FromRgb(0xe5, 0x14, 0x00), // red
            Color.FromRgb(0xf0, 0x96, 0x09), // orange
            Color.FromRgb(0x8c, 0xbf, 0x26), // lime
            Color.FromRgb(0xa2, 0x00, 0xff)  // purple
        };

        public string[] FontSizes { get; } = { FontLarge, FontSmall };

        public Color SelectedAccentColor
        {
            get { return ((SolidColorBrush)Application.Current.Resources["Accent"]).Color; }
            set
            {
                Application.Current.Resources["Accent"] = new SolidColorBrush(value);
                OnPropertyChanged("SelectedAccentColor");
            }
        }

        public string SelectedFontSize
        {
            get { return Application.Current.MainWindow.FontSize > 12 ? FontLarge : FontSmall; }
            set
            {
                Application.Current.MainWindow.FontSize = value == FontLarge ? 14 : 12;
                OnPropertyChanged("SelectedFontSize");
            }
        }
    }
}
