/*
 * Gathers a list of text files and merges them into one timestamped file in an output folder.
 * AddFiles fills Files and, on first use, picks the output folder. RemoveSelectedFiles and
 * ClearAll shrink the list and refresh the two list commands. Merge checks the folder, hands a
 * copy of the list to FileService.MergeFilesAsync, and mirrors its per-file callback into
 * CurrentFile, Progress and StatusMessage. At the end it records the file count and the line count
 * of the output. IsProcessing is held for the whole run, and MergeCommand is allowed only with at
 * least two files and an existing folder.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GarriTra.Services;

namespace GarriTra.ViewModels
{
    public class MergeViewModel : ViewModelBase
    {
        private double _progress;
        private bool _isProcessing;
        private ObservableCollection<string> _files = new ObservableCollection<string>();
        private string _outputDirectory = "";
        private string _statusMessage = "就绪";
        private string _currentFile = "";
        private int _mergedFileCount;
        private long _totalLines;

        /// <summary>
        /// The view fills this with the highlighted entries of Files. The setter lets it be
        /// replaced, which is why the gate below allows for null.
        /// </summary>
        public ObservableCollection<string> SelectedFiles { get; set; } = new ObservableCollection<string>();

        public MergeViewModel()
        {
            AddFilesCommand = new RelayCommand(AddFiles);
            // When SelectedFiles is null, ?. yields null, the comparison is false, and the command
            // is disabled.
            RemoveSelectedFilesCommand = new RelayCommand(RemoveSelectedFiles, () => SelectedFiles?.Count > 0);
            ClearAllCommand = new RelayCommand(ClearAll, () => Files.Count > 0);
            SelectOutputDirectoryCommand = new RelayCommand(SelectOutputDirectory);
            MergeCommand = new RelayCommand(Merge, CanMerge);
        }

        public ObservableCollection<string> Files
        {
            get => _files;
            set => SetProperty(ref _files, value);
        }

        public string OutputDirectory
        {
            get => _outputDirectory;
            set => SetProperty(ref _outputDirectory, value);
        }

        public double Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set => SetProperty(ref _isProcessing, value);
        }

        public string CurrentFile
        {
            get => _currentFile;
            set => SetProperty(ref _currentFile, value);
        }

        public int MergedFileCount
        {
            get => _mergedFileCount;
            set => SetProperty(ref _mergedFileCount, value);
        }

        public long TotalLines
        {
            get => _totalLines;
            set => SetProperty(ref _totalLines, value);
        }

        public RelayCommand AddFilesCommand { get; }
        public RelayCommand RemoveSelectedFilesCommand { get; }
        public RelayCommand ClearAllCommand { get; }
        public RelayCommand SelectOutputDirectoryCommand { get; }
        public RelayCommand MergeCommand { get; }

        private void AddFiles()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "文本文件 (*.txt)|*.txt|CSV文件 (*.csv)|*.csv|所有文件 (*.*)|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog() == true)
            {
                foreach (var file in dialog.FileNames)
                {
                    // Contains uses ordinary string equality, so an exact repeat of a path is
                    // skipped. The same path in different letter case is still added.
                    if (!Files.Contains(file))
                    {
                        Files.Add(file);
                    }
                }

                // The folder is filled in only while it is empty. It comes from the first chosen
                // file, so a folder the user already set is never overwritten.
                if (string.IsNullOrEmpty(OutputDirectory) && dialog.FileNames.Length > 0)
                {
                    OutputDirectory = System.IO.Path.GetDirectoryName(dialog.FileNames[0]);
                }
            }
        }

        private void RemoveSelectedFiles()
        {
            // A snapshot is looped over, so the loop is not affected if SelectedFiles changes as
            // items leave Files.
            var selected = SelectedFiles.ToList();
            foreach (var file in selected)
            {
                Files.Remove(file);
            }
            SelectedFiles.Clear();
            RemoveSelectedFilesCommand.RaiseCanExecuteChanged();
            ClearAllCommand.RaiseCanExecuteChanged();
        }

        private void ClearAll()
        {
            Files.Clear();
            SelectedFiles.Clear();
            RemoveSelectedFilesCommand.RaiseCanExecuteChanged();
            ClearAllCommand.RaiseCanExecuteChanged();
        }

        private void SelectOutputDirectory()
        {
            // A save dialog stands in for a folder picker. The user browses to a folder and
            // confirms the placeholder name. Only the directory part of the returned path is kept,
            // and no file is created.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = "选择文件夹",
                Filter = "文件夹|_.txt",
                Title = "选择输出文件夹"
            };

            if (dialog.ShowDialog() == true)
            {
                OutputDirectory = System.IO.Path.GetDirectoryName(dialog.FileName);
            }
        }

        private async void Merge()
        {
            if (IsProcessing) return;

            try
            {
                IsProcessing = true;
                Progress = 0;
                StatusMessage = "正在合并...";

                // CanMerge already checked the folder, but it can vanish before the click. The
                // exception goes to the catch below and is shown as an error.
                if (string.IsNullOrEmpty(OutputDirectory) || !System.IO.Directory.Exists(OutputDirectory))
                {
                    throw new InvalidOperationException("请选择有效的输出目录");
                }

                // The name includes the time down to the second, in the form yyyyMMdd_HHmmss. Two
                // merges into the same folder within one second get the same name.
                var outputFile = System.IO.Path.Combine(OutputDirectory, $"merged_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                var fileCount = Files.Count;

                // The service receives a copy of the list, so changes to Files during the await do
                // not change which files are merged. fileCount is also taken before the await for
                // the same reason.
                await FileService.MergeFilesAsync(Files.ToList(), outputFile, 
                    (fileName, progress) =>
                    {
                        CurrentFile = fileName;
                        Progress = progress;
                        StatusMessage = $"正在合并: {fileName}";
                    });

                // Progress is set to 100 after the await, whatever the last callback reported.
                // TotalLines is read back from the written output file.
                Progress = 100;
                MergedFileCount = fileCount;
                TotalLines = FileService.EstimateLineCount(outputFile);
                StatusMessage = "合并完成";
                MessageBox.Show($"合并完成!\n输出文件: {outputFile}", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusMessage = $"错误: {ex.Message}";
                MessageBox.Show($"合并失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsProcessing = false;
            }
        }

        private bool CanMerge()
        {
            // At least two files are needed, so with one file the command stays disabled.
            return !IsProcessing && Files.Count > 1 && !string.IsNullOrEmpty(OutputDirectory) && System.IO.Directory.Exists(OutputDirectory);
        }
    }
}
