/*
 * This control builds its own ShuffleViewModel and uses it as its DataContext.
 */
using System.Windows.Controls;
using GarriTra.ViewModels;

namespace GarriTra.Views
{
    public partial class ShuffleView : UserControl
    {
        public ShuffleView()
        {
            InitializeComponent();
            DataContext = new ShuffleViewModel();
        }
    }
}
