/*
 * Lets the user shuffle a set of lines and optionally drop repeats, then export the result; the
 * lines come from a chosen file or from typed text. LoadFile stores a path and puts a size banner
 * into OriginalText. ProcessShuffle reads the file if it still exists and otherwise splits
 * OriginalText into lines. The shuffle itself runs in Services.ProcessingService.ShuffleAsync,
 * whose callback feeds Progress and StatusMessage. IsProcessing is shared by ProcessShuffle's
 * re-entry guard and CanShuffle, and the three counts describe only the most recent run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace GarriTra.ViewModels
{
    public class ShuffleViewModel : ViewModelBase
    {
        private double _progress;
        private bool _isProcessing;
        private bool _deduplicateBeforeShuffle;
        /// <summary>
        /// Figures from the last run: lines read, lines removed as repeats, and lines in the
        /// shuffled output.
        /// </summary>
        private long _originalCount;
        private long _deduplicatedCount;
        private long _remainingCount;
        
        private string _originalText = "";
        public string OriginalText
        {
            get => _originalText;
            set
            {
                // CanShuffle reads OriginalText, so both shuffle commands are told to re-query,
                // but only when the value actually changed.
                if (SetProperty(ref _originalText, value))
                {
                    ShuffleCommand.RaiseCanExecuteChanged();
                    ShuffleAndDedupCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string _shuffledText = "";
        public string ShuffledText
        {
            get => _shuffledText;
            set => SetProperty(ref _shuffledText, value);
        }

        public double Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        private string _statusMessage = "就绪";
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

        private int _shuffleTimes = 3;
        public int ShuffleTimes
        {
            get => _shuffleTimes;
            set
            {
                // A value outside 1 to 10 is ignored; the old value stays and no change
                // notification is raised.
                if (value >= 1 && value <= 10)
                    SetProperty(ref _shuffleTimes, value);
            }
        }

        public bool DeduplicateBeforeShuffle
        {
            get => _deduplicateBeforeShuffle;
            set => SetProperty(ref _deduplicateBeforeShuffle, value);
        }

        private string _selectedFilePath = "";
        public string SelectedFilePath
        {
            get => _selectedFilePath;
            set => SetProperty(ref _selectedFilePath, value);
        }

        public long OriginalCount
        {
            get => _originalCount;
            set => SetProperty(ref _originalCount, value);
        }

        public long DeduplicatedCount
        {
            get => _deduplicatedCount;
            set => SetProperty(ref _deduplicatedCount, value);
        }

        public long RemainingCount
        {
            get => _remainingCount;
            set => SetProperty(ref _remainingCount, value);
        }

        public RelayCommand LoadFileCommand { get; }
        public RelayCommand ShuffleCommand { get; }
        public RelayCommand ShuffleAndDedupCommand { get; }
        public RelayCommand ExportCommand { get; }
        public RelayCommand ClearCommand { get; }

        public ShuffleViewModel()
        {
            LoadFileCommand = new RelayCommand(LoadFile);
            ShuffleCommand = new RelayCommand(Shuffle, CanShuffle);
            ShuffleAndDedupCommand = new RelayCommand(ShuffleAndDedup, CanShuffle);
            // Export stays disabled until a run has produced non-empty shuffled text.
            ExportCommand = new RelayCommand(Export, () => !string.IsNullOrEmpty(_shuffledText));
            ClearCommand = new RelayCommand(Clear);
        }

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
                // The banner shows the file name and its byte size in N0 format, so a 1234567-byte
                // file reads as 1,234,567. Because the banner is non-empty, it also satisfies
                // CanShuffle.
                OriginalText = $"[文件: {Path.GetFileName(SelectedFilePath)} - {new FileInfo(SelectedFilePath).Length:N0} 字节]";
            }
        }

        /// <summary>
        /// async void because it is a command handler; ProcessShuffle catches every exception
        /// itself, so none escapes to the dispatcher. The plain shuffle drops repeats when the
        /// deduplicate-before-shuffle option is on.
        /// </summary>
        private async void Shuffle()
        {
            await ProcessShuffle(DeduplicateBeforeShuffle);
        }

        /// <summary>
        /// Always removes repeats, whatever DeduplicateBeforeShuffle is set to.
        /// </summary>
        private async void ShuffleAndDedup()
        {
            await ProcessShuffle(true);
        }

        private async Task ProcessShuffle(bool deduplicate)
        {
            // A second call during a run returns at once and leaves the current run's state
            // untouched.
            if (IsProcessing) return;

            try
            {
                IsProcessing = true;
                Progress = 0;
                StatusMessage = "正在打乱...";

                long originalLineCount = 0;
                List<string> inputLines;

                // The file path wins over OriginalText. If the file was deleted after it was
                // selected, the text branch is used instead.
                if (!string.IsNullOrEmpty(SelectedFilePath) && File.Exists(SelectedFilePath))
                {
                    inputLines = await Services.FileService.ReadAllLinesAsync(SelectedFilePath, 100000,
                        count =>
                        {
                            // This callback only reports the running count of loaded lines;
                            // progress is left at 0 while the file loads.
                            StatusMessage = $"已加载 {count:N0} 行";
                        });
                    originalLineCount = inputLines.Count;
                }
                else if (!string.IsNullOrEmpty(OriginalText))
                {
                    // Splitting on CR or LF with RemoveEmptyEntries accepts either line ending and
                    // drops blank lines. For example, "a\r\n\r\nb" gives two lines, and blank
                    // lines never count toward OriginalCount.
                    inputLines = new List<string>(OriginalText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                    originalLineCount = inputLines.Count;
                }
                else
                {
                    // Reached with no usable file and empty text. The finally block still runs
                    // after this return.
                    StatusMessage = "没有输入数据";
                    IsProcessing = false;
                    return;
                }

                OriginalCount = originalLineCount;

                // The service receives the pass count and the dedup flag, and each progress report
                // it sends carries both a percentage and a message.
                var result = await Services.ProcessingService.ShuffleAsync(inputLines, ShuffleTimes, deduplicate,
                    progressReport =>
                    {
                        Progress = progressReport.Progress;
                        StatusMessage = progressReport.Message;
                    });

                ShuffledText = string.Join(Environment.NewLine, result.ShuffledLines);
                
                if (deduplicate)
                {
                    // Repeats removed = lines in minus lines out; for example, 1000 in and 940 out
                    // gives 60.
                    DeduplicatedCount = originalLineCount - result.TotalCount;
                }
                else
                {
                    DeduplicatedCount = 0;
                }
                
                RemainingCount = result.TotalCount;
                // Set to 100 regardless of the last value the service reported.
                Progress = 100;
                StatusMessage = "处理完成";
            }
            catch (Exception ex)
            {
                // The error shows in the status bar and in a dialog, so the async void caller
                // never sees it.
                StatusMessage = $"错误: {ex.Message}";
                MessageBox.Show($"处理失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsProcessing = false;
            }
        }

        /// <summary>
        /// Any non-empty OriginalText enables shuffling, including the file banner. The file check
        /// hits the disk every time the command is queried.
        /// </summary>
        private bool CanShuffle()
        {
            return !IsProcessing && 
                   (!string.IsNullOrEmpty(OriginalText) || 
                    (!string.IsNullOrEmpty(SelectedFilePath) && File.Exists(SelectedFilePath)));
        }

        private void Export()
        {
            // Offers a default file name; the user can change it in the dialog.
            SaveToFile(ShuffledText, "打乱结果.txt");
        }

        private void Clear()
        {
            OriginalText = "";
            ShuffledText = "";
            // Clearing the path is what stops ProcessShuffle from reading the old file on the next
            // run.
            SelectedFilePath = "";
            Progress = 0;
            StatusMessage = "就绪";
            OriginalCount = 0;
            DeduplicatedCount = 0;
            RemainingCount = 0;
        }

        private void SaveToFile(string content, string defaultFileName)
        {
            // The dialog returns true only on confirmation; a cancel leaves everything unchanged.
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
                    File.WriteAllText(dialog.FileName, content);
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
