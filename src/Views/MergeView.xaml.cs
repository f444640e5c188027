/*
 * Hosts the merge screen with its own MergeViewModel and keeps the view model's Files and
 * SelectedFiles in step with drag-and-drop and list selection.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using GarriTra.ViewModels;

namespace GarriTra.Views
{
    public partial class MergeView : UserControl
    {
        public MergeView()
        {
            InitializeComponent();
            DataContext = new MergeViewModel();
        }

        private void ListBox_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                var vm = DataContext as MergeViewModel;
                if (vm != null)
                {
                    foreach (var file in files)
                    {
                        // Only paths that exist as files are added, so dropped folders are
                        // skipped, and a path already in the list is not added twice.
                        if (File.Exists(file) && !vm.Files.Contains(file))
                        {
                            vm.Files.Add(file);
                        }
                    }
                }
            }
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = sender as ListBox;
            var vm = DataContext as MergeViewModel;
            if (listBox != null && vm != null)
            {
                // Rebuilds SelectedFiles from the ListBox on each change, so it mirrors the
                // current selection.
                vm.SelectedFiles.Clear();
                foreach (var item in listBox.SelectedItems)
                {
                    vm.SelectedFiles.Add(item as string);
                }
            }
        }
    }
}
