/*
 * Hosts the price calculator screen, creating its own PriceCalculatorViewModel as data context.
 */
using System.Windows.Controls;
using GarriTra.ViewModels;

namespace GarriTra.Views
{
    public partial class PriceCalculatorView : UserControl
    {
        public PriceCalculatorView()
        {
            InitializeComponent();
            DataContext = new PriceCalculatorViewModel();
        }
    }
}
