/*
 * A view model for joining lines into URLs: input comes from a chosen file or from typed text, and
 * ProcessingService.ConcatUrlsAsync builds one URL per line for the selected platform. The result
 * is written to OutputText, which Export can save. SelectedFilePath and InputText are shared state
 * that both CanConcat and Concat read, and a selected file that still exists takes priority over
 * typed text. IsProcessing stops a second run from starting while one is still awaiting. Clear
 * returns all of this state, except the platform choice, to its starting values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using GarriTra.Models;
using GarriTra.Services;

namespace GarriTra.ViewModels
{
    public class ConcatViewModel : ViewModelBase
    {
        private string _inputText = "";
        private string _outputText = "";
        private int _selectedPlatformIndex;
        private string _customTemplate = "";
        private double _progress;
        /// <summary>
        /// Clear sets the status back to this same starting text.
        /// </summary>
        private string _statusMessage = "就绪";
        private bool _isProcessing;
        private string _selectedFilePath = "";
        private long _totalCount;

        public ConcatViewModel()
        {
            // The list is a copy, and a position in it is used directly as a Platform value,
            // because Concat casts SelectedPlatformIndex to Platform.
            PlatformNames = new List<string>(PlatformUrls.Names);

            LoadFileCommand = new RelayCommand(LoadFile);
            ConcatCommand = new RelayCommand(Concat, CanConcat);
            // Export is enabled only while there is output text to write.
            ExportCommand = new RelayCommand(Export, () => !string.IsNullOrEmpty(_outputText));
            ClearCommand = new RelayCommand(Clear);
        }

        #region 属性

        public List<string> PlatformNames { get; }

        public string InputText
        {
            get => _inputText;
            set
            {
                // The inputs that decide CanConcat are InputText, SelectedPlatformIndex and
                // CustomTemplate, so each of their setters raises the change only when the value
                // really changed.
                if (SetProperty(ref _inputText, value))
                {
                    ConcatCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string OutputText
        {
            get => _outputText;
            set => SetProperty(ref _outputText, value);
        }

        public int SelectedPlatformIndex
        {
            get => _selectedPlatformIndex;
            set
            {
                if (SetProperty(ref _selectedPlatformIndex, value))
                {
                    // IsCustomPlatform is computed from the index, so its change is announced here
                    // for the template box to update.
                    OnPropertyChanged(nameof(IsCustomPlatform));
                    ConcatCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string CustomTemplate
        {
            get => _customTemplate;
            set
            {
                if (SetProperty(ref _customTemplate, value))
                {
                    ConcatCommand.RaiseCanExecuteChanged();
                }
            }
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

        /// <summary>
        /// The list index of the custom entry is the value of Platform.Custom, as Concat's cast
        /// assumes.
        /// </summary>
        public bool IsCustomPlatform => SelectedPlatformIndex == (int)Platform.Custom;

        public long TotalCount
        {
            get => _totalCount;
            set => SetProperty(ref _totalCount, value);
        }

        #endregion

        #region 命令

        public RelayCommand LoadFileCommand { get; }
        public RelayCommand ConcatCommand { get; }
        public RelayCommand ExportCommand { get; }
        public RelayCommand ClearCommand { get; }

        #endregion

        #region 命令实现

        private void LoadFile()
        {
            // Choosing a file does not read it. It only records the path and puts a label with the
            // name and byte size into InputText. Because that label is not empty, CanConcat will
            // accept it as input.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "文本文件 (*.txt)|*.txt|CSV文件 (*.csv)|*.csv|所有文件 (*.*)|*.*",
                Multiselect = false
            };

            if (dialog.ShowDialog() == true)
            {
                SelectedFilePath = dialog.FileName;
                var fileInfo = new FileInfo(SelectedFilePath);
                InputText = $"[文件: {Path.GetFileName(SelectedFilePath)} - {fileInfo.Length:N0} 字节]";
            }
        }

        /// <summary>
        /// This is async void, so errors are handled inside it: the catch puts the message in the
        /// status and also shows it in a box. The IsProcessing guard stops a second click from
        /// starting a second run while the first one is awaiting.
        /// </summary>
        private async void Concat()
        {
            if (IsProcessing)
                return;

            try
            {
                IsProcessing = true;
                Progress = 0;
                StatusMessage = "正在拼接...";

                List<string> lines;

                // The file is checked again here, at run time. If the file has been deleted since
                // it was chosen, the method falls back to splitting InputText, which at that point
                // holds the file label.
                if (!string.IsNullOrEmpty(SelectedFilePath) && File.Exists(SelectedFilePath))
                {
                    // The callback puts the running count of loaded lines into the status.
                    lines = await FileService.ReadAllLinesAsync(
                        SelectedFilePath,
                        100000,
                        count => StatusMessage = $"已加载 {count:N0} 条");
                }
                else if (!string.IsNullOrEmpty(InputText))
                {
                    // Text is split on both CR and LF, and empty entries are dropped. For example,
                    // "a\r\n\r\nb" gives ["a","b"]. Lines that hold only spaces are not empty, so
                    // they are kept.
                    lines = new List<string>(InputText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                }
                else
                {
                    StatusMessage = "没有输入数据";
                    // This early return sets IsProcessing to false before leaving, and the finally
                    // block sets it again.
                    IsProcessing = false;
                    return;
                }

                var platform = (Platform)SelectedPlatformIndex;
                // A template is passed only for the custom platform. Every other platform gets
                // null.
                string? customTemplate = platform == Platform.Custom ? CustomTemplate : null;

                var result = await ProcessingService.ConcatUrlsAsync(
                    lines,
                    platform,
                    customTemplate,
                    progress =>
                    {
                        Progress = progress.Percentage;
                        StatusMessage = progress.Message;
                    });

                // Each URL goes on its own line, using the platform's newline.
                OutputText = string.Join(Environment.NewLine, result.Urls);
                TotalCount = result.TotalCount;
                // Progress is forced to 100 after the service returns, whatever the last value it
                // reported was.
                Progress = 100;
                StatusMessage = "拼接完成";
            }
            catch (Exception ex)
            {
                StatusMessage = $"错误: {ex.Message}";
                MessageBox.Show($"拼接失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsProcessing = false;
            }
        }

        private bool CanConcat()
        {
            if (IsProcessing)
                return false;

            // Any non-empty InputText counts as input, and so does a selected file that still
            // exists.
            bool hasInput = !string.IsNullOrEmpty(InputText) ||
                           (!string.IsNullOrEmpty(SelectedFilePath) && File.Exists(SelectedFilePath));

            if (!hasInput)
                return false;

            // The custom template has to contain the exact text "{id}". The match is ordinal, so
            // "{ID}" fails.
            if (IsCustomPlatform && (string.IsNullOrWhiteSpace(CustomTemplate) || !CustomTemplate.Contains("{id}")))
                return false;

            return true;
        }

        private void Export()
        {
            SaveToFile(OutputText, "拼接结果.txt");
        }

        private void Clear()
        {
            InputText = "";
            OutputText = "";
            // With both the path and the text cleared, CanConcat returns false until new input is
            // given.
            SelectedFilePath = "";
            CustomTemplate = "";
            Progress = 0;
            StatusMessage = "就绪";
            TotalCount = 0;
        }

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
                    // WriteAllText replaces any existing file and writes UTF-8 without a
                    // byte-order mark.
                    File.WriteAllText(dialog.FileName, content);
                    MessageBox.Show("文件已保存", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"保存失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion
    }
}
