/*
 * Code-behind for the cancel-send control. It passes the panic button view model, the button being
 * sent and the send delay straight to a new CancelSendWindowViewModel, which becomes its data
 * context.
 */
#region

using System.Windows;
using System.Windows.Controls;
using EpbSharedLib.DispatcherSrvc;
using MinoFen.ViewModels;

#endregion

namespace MinoFen.Views
{
    /// <summary>
    ///     Interaction logic for CancelSendWindow.xaml
    /// </summary>
    public partial class CancelSendWindow : UserControl
    {
        public CancelSendWindow(PanicButtonViewModel pbViewModel, ButtonData sendButton, int sendDelay)
        {
            InitializeComponent();

            DataContext = new CancelSendWindowViewModel(pbViewModel, sendButton, sendDelay);
        }
    }
}
