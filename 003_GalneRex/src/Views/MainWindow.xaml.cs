namespace GalneRex.Views
{
    /// <summary>
    /// The alerts window: its content is the page named by ContentSource, the alerts grid first.
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
