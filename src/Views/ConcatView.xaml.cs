using System.Windows.Controls;

namespace GarriTra.Views
{
    public partial class ConcatView : UserControl
    {
        public ConcatView()
        {
            // The main window sets DataContext to MainViewModel.ConcatViewModel.
            InitializeComponent();
        }
    }
}
