/*
 * Sets up the main window's state: its title, its size and its maximized flag, plus the window
 * commands. It also creates one view model for each tool page. Minimize and Close act on
 * Application.Current.MainWindow directly. Maximize only toggles a bound flag.
 */
using System.Windows;
using GarriTra.Models;

namespace GarriTra.ViewModels
{
    public enum FileNameFormat
    {
        NumberName,
        NameNumber,
        NumberOnly
    }

    public class MainViewModel : ViewModelBase
    {
        private string _windowTitle = "GarriTra - 文本处理工具箱";
        private double _windowWidth = 1200;
        private double _windowHeight = 800;
        private bool _isMaximized;

        public MainViewModel()
        {
            // Each tool view model is created once here and exposed through a get-only property,
            // so each page keeps its state for the life of this object.
            DeduplicateViewModel = new DeduplicateViewModel();
            ShuffleViewModel = new ShuffleViewModel();
            MergeViewModel = new MergeViewModel();
            SplitViewModel = new SplitViewModel();
            ConcatViewModel = new ConcatViewModel();

            MinimizeCommand = new RelayCommand(Minimize);
            MaximizeCommand = new RelayCommand(Maximize);
            CloseCommand = new RelayCommand(Close);
        }

        public string WindowTitle
        {
            get => _windowTitle;
            set => SetProperty(ref _windowTitle, value);
        }

        public double WindowWidth
        {
            get => _windowWidth;
            set => SetProperty(ref _windowWidth, value);
        }

        public double WindowHeight
        {
            get => _windowHeight;
            set => SetProperty(ref _windowHeight, value);
        }

        public bool IsMaximized
        {
            get => _isMaximized;
            set => SetProperty(ref _isMaximized, value);
        }

        public DeduplicateViewModel DeduplicateViewModel { get; }
        public ShuffleViewModel ShuffleViewModel { get; }
        public MergeViewModel MergeViewModel { get; }
        public SplitViewModel SplitViewModel { get; }
        public ConcatViewModel ConcatViewModel { get; }

        public System.Windows.Input.ICommand MinimizeCommand { get; }
        public System.Windows.Input.ICommand MaximizeCommand { get; }
        public System.Windows.Input.ICommand CloseCommand { get; }

        private void Minimize()
        {
            // SetCurrentValue keeps the window's IsMaximized trigger in force.
            Application.Current.MainWindow.SetCurrentValue(Window.WindowStateProperty, WindowState.Minimized);
        }

        private void Maximize()
        {
            // Only the flag changes here, and the window follows it through its IsMaximized
            // trigger. A second call restores the window.
            IsMaximized = !IsMaximized;
        }

        private void Close()
        {
            Application.Current.MainWindow.Close();
        }
    }
}
