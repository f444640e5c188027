/*
 * Code-behind for the main window: a left-button press on the title bar drags the window, and two
 * buttons open the settings and feedback windows as modal dialogs owned by it.
 */
using System.Windows;
using System.Windows.Input;

namespace GarriTra.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove throws InvalidOperationException when the left button is already up by
                // the time it runs; the press is then ignored.
                try
                {
                    DragMove();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            new SettingsWindow { Owner = this }.ShowDialog();
        }

        private void Feedback_Click(object sender, RoutedEventArgs e)
        {
            new FeedbackWindow { Owner = this }.ShowDialog();
        }
    }
}
