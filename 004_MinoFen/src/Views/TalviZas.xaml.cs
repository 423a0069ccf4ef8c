/*
 * Code-behind that forwards the control's Loaded, Unloaded, MouseEnter and MouseLeave events to
 * TalviZasViewModel commands, always with a null parameter.
 */
using MinoFen.ViewModels;
using EpbSharedLib.SharedClasses;
using System.Windows;
using System.Windows.Controls;

namespace MinoFen.Views
{
    /// <summary>
    /// Interaction logic for TalviZas.xaml
    /// </summary>
    public partial class TalviZas : UserControl
    {
        public TalviZas()
        {
            InitializeComponent();
            var viewModel = new TalviZasViewModel();
            DataContext = viewModel;
            // The handlers capture the local view model, so they keep calling it even if
            // DataContext is replaced later.
            Loaded += (s, e) => viewModel.UCLoadedCommand.Execute(null);
            Unloaded += (s, e) => viewModel.UCUnloadedCommand.Execute(null);
            MouseEnter += (s, e) => viewModel.MouseEnterPanicButtonsCommand.Execute(null);
            MouseLeave += (s, e) => viewModel.MouseLeavePanicButtonsCommand.Execute(null);
        }
    }
}
