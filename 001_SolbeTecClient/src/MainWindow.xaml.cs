using System.Windows;
using SolbeTec.Client.Helper;

namespace SolbeTec.Client
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: one tab per panel, and an operation area that shows
    /// while OperationManager runs an operation.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly WindowStateManager _windowStateManager;

        public MainWindow()
        {
            // Created first, so that it sees the window's Initialized event.
            _windowStateManager = new WindowStateManager(this);

            InitializeComponent();

            OperationManager.Instance.ShowMethod = () => spOperation.Visibility = Visibility.Visible;
            OperationManager.Instance.HideMethod = () => spOperation.Visibility = Visibility.Collapsed;
            OperationManager.Instance.UpdateMethod = (caption, detail, percent) =>
            {
                tblOperationCaption.Text = caption;
                tblOperationDetail.Text = detail;
                pbOperation.Value = percent;
            };
        }
    }
}
