using System.Windows.Controls;

namespace GarriTra.Views
{
    public partial class DeduplicateView : UserControl
    {
        public DeduplicateView()
        {
            // The main window sets DataContext to MainViewModel.DeduplicateViewModel.
            InitializeComponent();
        }
    }
}
