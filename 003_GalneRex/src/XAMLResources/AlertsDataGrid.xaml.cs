using System.Windows.Controls;
using GalneRex.ViewModels;

namespace GalneRex.XAMLResources
{
    /// <summary>
    /// Interaction logic for AlertsDataGrid.xaml
    /// </summary>
    public partial class AlertsDataGrid : UserControl
    {
        public AlertsDataGrid()
        {
            InitializeComponent();
            // The view model fills the grid from AlertsList.xml and handles its double-click.
            DataContext = new AlertsDataGridViewModel(AlertsDg);
        }
    }
}
