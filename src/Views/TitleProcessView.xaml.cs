/*
 * This control creates its own TitleProcessViewModel, and its cancel button forwards to that view
 * model's Cancel method.
 */
using System.Windows.Controls;
using GarriTra.ViewModels;

namespace GarriTra.Views
{
    public partial class TitleProcessView : UserControl
    {
        public TitleProcessView()
        {
            InitializeComponent();
            DataContext = new TitleProcessViewModel();
        }

        /// <summary>
        /// If DataContext is no longer a TitleProcessViewModel, the click does nothing.
        /// </summary>
        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (DataContext as TitleProcessViewModel)?.Cancel();
        }
    }
}
