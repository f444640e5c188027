/*
 * Holds the state for a line-deduplication screen: the user either picks a file or types text, and
 * Process sends one of them to ProcessingService and shows the duplicate and unique lines with
 * their counts. A chosen file takes priority over the text box. Progress and StatusMessage are
 * updated by the service's progress callback while the call is awaited. IsProcessing is set for
 * the whole run and blocks a second run from starting. Clear resets every field to its starting
 * value, and the two export commands write the result texts through SaveToFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GarriTra.Models;
using GarriTra.Services;

namespace GarriTra.ViewModels
{
    public class DeduplicateViewModel : ViewModelBase
    {
        private double _progress;
        private bool _isProcessing;
        private long _totalCount;
        private long _duplicateCount;
        private long _uniqueCount;
        private string _originalText = "";
        private string _duplicateText = "";
        private string _uniqueText = "";
        private string _statusMessage = "就绪";
        private string _selectedFilePath = "";

        public DeduplicateViewModel()
        {
            LoadFileCommand = new RelayCommand(LoadFile);
            ProcessCommand = new RelayCommand(Process, CanProcess);
            // These gates read the backing fields directly, so an export is allowed only while the
            // matching result text is non-empty.
            ExportUniqueCommand = new RelayCommand(ExportUnique, () => !string.IsNullOrEmpty(_uniqueText));
            ExportDuplicatesCommand = new RelayCommand(ExportDuplicates, () => !string.IsNullOrEmpty(_duplicateText));
            ClearCommand = new RelayCommand(Clear);
        }

        public string OriginalText
        {
            get => _originalText;
            set
            {
                // Process may be possible only when there is text, so a change to OriginalText
                // asks the view to re-query CanProcess; it does so only when SetProperty reports a
                // change.
                if (SetProperty(ref _originalText, value))
                {
                    ProcessCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string DuplicateText
        {
            get => _duplicateText;
            set => SetProperty(ref _duplicateText, value);
        }

        public string UniqueText
        {
            get => _uniqueText;
            set => SetProperty(ref _uniqueText, value);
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

        public string SelectedFilePath
        {
            get => _selectedFilePath;
            set => SetProperty(ref _selectedFilePath, value);
        }

        public long TotalCount
        {
            get => _totalCount;
            set => SetProperty(ref _totalCount, value);
        }

        public long DuplicateCount
        {
            get => _duplicateCount;
            set => SetProperty(ref _duplicateCount, value);
        }

        public long UniqueCount
        {
            get => _uniqueCount;
            set => SetProperty(ref _uniqueCount, value);
        }

        public RelayCommand LoadFileCommand { get; }
        public RelayCommand ProcessCommand { get; }
        public RelayCommand ExportUniqueCommand { get; }
        public RelayCommand ExportDuplicatesCommand { get; }
        public RelayCommand ClearCommand { get; }

        private void LoadFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "文本文件 (*.txt)|*.txt|CSV文件 (*.csv)|*.csv|所有文件 (*.*)|*.*",
                Multiselect = false
            };

            if (dialog.ShowDialog() == true)
            {
                SelectedFilePath = dialog.FileName;
                // The text box gets only a one-line description of the file (its name and size in
                // bytes), not its contents. Process reads the file itself through
                // SelectedFilePath.
                OriginalText = $"[文件: {System.IO.Path.GetFileName(SelectedFilePath)} - {new System.IO.FileInfo(SelectedFilePath).Length:N0} 字节]";
            }
        }

        private async void Process()
        {
            // Process is async void and can be re-entered from the UI while a run is awaited, so
            // this guard drops a second call.
            if (IsProcessing) return;

            try
            {
                IsProcessing = true;
                Progress = 0;
                StatusMessage = "正在处理...";

                // The file branch wins whenever the path is set and the file still exists. The
                // text is used only when there is no such file.
                if (!string.IsNullOrEmpty(SelectedFilePath) && System.IO.File.Exists(SelectedFilePath))
                {
                    var result = await ProcessingService.DeduplicateFromFileAsync(
                        SelectedFilePath,
                        progress =>
                        {
                            Progress = progress.Percentage;
                            StatusMessage = progress.Message;
                        });

                    DuplicateText = string.Join(Environment.NewLine, result.DuplicateLines);
                    UniqueText = string.Join(Environment.NewLine, result.UniqueLines);
                    TotalCount = result.TotalLines;
                    DuplicateCount = result.DuplicateCount;
                    UniqueCount = result.UniqueCount;
                    StatusMessage = "处理完成";
                }
                else if (!string.IsNullOrEmpty(OriginalText))
                {
                    // Lines are split on both CR and LF, and empty entries are dropped, so blank
                    // lines never reach the service. For example, "a\r\n\r\nb" becomes ["a", "b"],
                    // and TotalCount then counts 2 lines. Lines that hold only spaces are kept.
                    var lines = new List<string>(OriginalText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                    var result = await ProcessingService.DeduplicateAsync(
                        lines,
                        progress =>
                        {
                            Progress = progress.Percentage;
                            StatusMessage = progress.Message;
                        });

                    DuplicateText = string.Join(Environment.NewLine, result.DuplicateLines);
                    UniqueText = string.Join(Environment.NewLine, result.UniqueLines);
                    TotalCount = result.TotalLines;
                    DuplicateCount = result.DuplicateCount;
                    UniqueCount = result.UniqueCount;
                    StatusMessage = "处理完成";
                }
                else
                {
                    StatusMessage = "没有输入数据";
                }
            }
            catch (Exception ex)
            {
                // Any failure from the service or from reading the file ends here. The error
                // appears both in the status bar and in a dialog, and finally still clears
                // IsProcessing.
                StatusMessage = $"错误: {ex.Message}";
                MessageBox.Show($"处理失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsProcessing = false;
            }
        }

        private bool CanProcess()
        {
            // The file is checked on disk each time the command is queried, so a file deleted
            // after selection disables the command unless the text box still holds text.
            return !IsProcessing && (!string.IsNullOrEmpty(OriginalText) || (!string.IsNullOrEmpty(SelectedFilePath) && System.IO.File.Exists(SelectedFilePath)));
        }

        private void ExportUnique()
        {
            SaveToFile(UniqueText, "去重结果.txt");
        }

        private void ExportDuplicates()
        {
            SaveToFile(DuplicateText, "重复数据.txt");
        }

        private void Clear()
        {
            // Setting OriginalText through its property also refreshes ProcessCommand's
            // availability.
            OriginalText = "";
            DuplicateText = "";
            UniqueText = "";
            SelectedFilePath = "";
            Progress = 0;
            StatusMessage = "就绪";
            TotalCount = 0;
            DuplicateCount = 0;
            UniqueCount = 0;
        }

        /// <summary>
        /// When the dialog is cancelled, nothing is written and no message is shown. The default
        /// file name is only a suggestion the user can change.
        /// </summary>
        private void SaveToFile(string content, string defaultFileName)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = defaultFileName,
                Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                // A write error (locked, read-only or denied file) is shown instead of escaping
                // the command.
                try
                {
                    System.IO.File.WriteAllText(dialog.FileName, content);
                    MessageBox.Show("文件已保存", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"保存失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
