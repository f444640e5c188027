/*
 * This control creates its own SplitViewModel. Its two radio buttons set the view model's
 * SplitMode in code: the count option sets 0 and the lines option sets 1.
 */
using System.Windows.Controls;
using GarriTra.ViewModels;

namespace GarriTra.Views
{
    public partial class SplitView : UserControl
    {
        public SplitView()
        {
            InitializeComponent();
            DataContext = new SplitViewModel();

            // 初始化单选框事件
            rbByCount.Checked += (s, e) =>
            {
                // The type check means nothing happens if DataContext has been replaced with an
                // object of another type.
                if (DataContext is SplitViewModel vm)
                {
                    vm.SplitMode = 0;
                }
            };

            rbByLines.Checked += (s, e) =>
            {
                if (DataContext is SplitViewModel vm)
                {
                    vm.SplitMode = 1;
                }
            };
        }
    }
}
