// Stand-in for Hardcodet.Wpf.TaskbarNotification's TaskbarIcon, which is not served as a package.
// Written from its callers in 003_GalneRex (App.xaml's "NotifyIcon" resource, NotifyIconViewModel)
// with only the members they use: IconSource and ToolTipText set in XAML, Icon, ShowBalloonTip,
// CloseBalloon and Dispose. The tray icon itself is WinForms' NotifyIcon; a right click opens the
// element's WPF ContextMenu with the element's DataContext.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>A tray icon shown in the notification area for as long as it is not disposed.</summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
            "IconSource", typeof(ImageSource), typeof(TaskbarIcon), new PropertyMetadata(null, OnIconSourceChanged));

        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
            "ToolTipText", typeof(string), typeof(TaskbarIcon), new PropertyMetadata(null, OnToolTipTextChanged));

        private readonly Forms.NotifyIcon notifyIcon;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public TaskbarIcon()
        {
            notifyIcon = new Forms.NotifyIcon { Visible = true };
            notifyIcon.MouseUp += NotifyIconMouseUp;
        }

        /// <summary>The icon shown in the tray, made from IconSource.</summary>
        public Icon Icon
        {
            get { return notifyIcon.Icon; }
            set { notifyIcon.Icon = value; }
        }

        public ImageSource IconSource
        {
            get { return (ImageSource)GetValue(IconSourceProperty); }
            set { SetValue(IconSourceProperty, value); }
        }

        public string ToolTipText
        {
            get { return (string)GetValue(ToolTipTextProperty); }
            set { SetValue(ToolTipTextProperty, value); }
        }

        private static void OnIconSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var source = e.NewValue as ImageSource;
            if (source == null)
            {
                ((TaskbarIcon)d).Icon = null;
                return;
            }
            // The image's pack URI names the icon file among the application's resources.
            var info = Application.GetResourceStream(new Uri(source.ToString()));
            ((TaskbarIcon)d).Icon = new Icon(info.Stream);
        }

        private static void OnToolTipTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TaskbarIcon)d).notifyIcon.Text = (string)e.NewValue;
        }

        private void NotifyIconMouseUp(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button != Forms.MouseButtons.Right || ContextMenu == null)
                return;

            ContextMenu.DataContext = DataContext;
            ContextMenu.Placement = PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;
            // The menu's window comes to the front, so a click elsewhere closes it.
            var source = PresentationSource.FromVisual(ContextMenu) as HwndSource;
            if (source != null)
                SetForegroundWindow(source.Handle);
        }

        /// <summary>Shows a balloon with the title, message and icon over the tray icon.</summary>
        public void ShowBalloonTip(string title, string message, Icon customIcon, bool largeIcon = false)
        {
            notifyIcon.BalloonTipTitle = title;
            notifyIcon.BalloonTipText = message;
            // WinForms' balloon takes no icon of its own: it stands beside the tray icon.
            notifyIcon.BalloonTipIcon = Forms.ToolTipIcon.None;
            notifyIcon.ShowBalloonTip(10000);
        }

        /// <summary>Closes the balloon shown, if any, by hiding and showing the icon again.</summary>
        public void CloseBalloon()
        {
            if (!notifyIcon.Visible)
                return;
            notifyIcon.Visible = false;
            notifyIcon.Visible = true;
        }

        /// <summary>Takes the icon out of the notification area.</summary>
        public void Dispose()
        {
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }
    }
}
