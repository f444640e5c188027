/*
 * Splits lines into several output files, either into a set number of files or in fixed-size
 * chunks of lines, taking the lines from a chosen file or from pasted text. InputMode picks the
 * source and SplitMode the strategy; changing the source, the file or the output directory clears
 * the figures from the previous run. Split validates its inputs, creates a new timestamped
 * subfolder under OutputDirectory, then either streams the file through SplitFileByCount or
 * SplitFileByLines or slices the in-memory text. Every output path comes from GetOutputFileName,
 * whose pattern FileNameFormatIndex selects and the two preview properties display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace GarriTra.ViewModels
{
    public class SplitViewModel : ViewModelBase
    {
        /// <summary>
        /// 0 selects file input and 1 selects pasted text; IsFileMode and IsInputMode are derived
        /// from it.
        /// </summary>
        private int _inputMode;
        /// <summary>
        /// 0 splits into FileCount files; any other value starts a new file every LinesPerFile
        /// lines.
        /// </summary>
        private int _splitMode;
        private double _progress;
        private bool _isProcessing;
        private long _totalLines;
        private int _outputFileCount;
        private string _selectedFile = "";
        private string _inputText = "";
        private string _outputDirectory = "";
        private int _fileCount = 5;
        private long _linesPerFile = 10000;
        private string _statusMessage = "就绪";
        /// <summary>
        /// Serves both as the selected index into FileNameFormatNames and, when cast, as a
        /// FileNameFormat value.
        /// </summary>
        private int _fileNameFormatIndex = 1;
        /// <summary>
        /// When not blank, this replaces the source-derived base name in every output name.
        /// </summary>
        private string _customFileName = "";

        public List<string> FileNameFormatNames { get; } = new()
        {
            "序号_文件名",
            "文件名_序号",
            "仅序号"
        };

        public SplitViewModel()
        {
            SelectFileCommand = new RelayCommand(SelectFile);
            SelectOutputDirectoryCommand = new RelayCommand(SelectOutputDirectory);
            SplitCommand = new RelayCommand(Split, CanSplit);
        }

        public int InputMode
        {
            get => _inputMode;
            set
            {
                // The two derived flags have no backing fields, so they are announced here. The
                // previous run's figures are cleared, and SplitCommand is re-queried because
                // CanSplit branches on the mode.
                if (SetProperty(ref _inputMode, value))
                {
                    OnPropertyChanged(nameof(IsFileMode));
                    OnPropertyChanged(nameof(IsInputMode));
                    SplitCommand.RaiseCanExecuteChanged();
                    Progress = 0;
                    TotalLines = 0;
                    OutputFileCount = 0;
                    StatusMessage = "就绪";
                }
            }
        }

        public bool IsFileMode => InputMode == 0;
        public bool IsInputMode => InputMode == 1;

        public string SelectedFile
        {
            get => _selectedFile;
            set
            {
                // A new source file invalidates the previous run's figures and may change whether
                // splitting is allowed.
                if (SetProperty(ref _selectedFile, value))
                {
                    Progress = 0;
                    TotalLines = 0;
                    OutputFileCount = 0;
                    StatusMessage = "就绪";
                    SplitCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string InputText
        {
            get => _inputText;
            set
            {
                // Unlike the file and directory setters, this one only re-queries the command and
                // leaves the run figures alone.
                if (SetProperty(ref _inputText, value))
                    SplitCommand.RaiseCanExecuteChanged();
            }
        }

        public string OutputDirectory
        {
            get => _outputDirectory;
            set
            {
                if (SetProperty(ref _outputDirectory, value))
                {
                    Progress = 0;
                    TotalLines = 0;
                    OutputFileCount = 0;
                    StatusMessage = "就绪";
                    SplitCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public int SplitMode
        {
            get => _splitMode;
            // This has no side effects; the mode is read only when Split runs.
            set => SetProperty(ref _splitMode, value);
        }

        public int FileCount
        {
            get => _fileCount;
            set
            {
                // A value outside 2 to 100 is ignored and the old value stays.
                if (value >= 2 && value <= 100)
                    SetProperty(ref _fileCount, value);
            }
        }

        public long LinesPerFile
        {
            get => _linesPerFile;
            set
            {
                // Only values from 100 to 10,000,000 are accepted; anything else is ignored.
                if (value >= 100 && value <= 10000000)
                    SetProperty(ref _linesPerFile, value);
            }
        }

        public int FileNameFormatIndex
        {
            get => _fileNameFormatIndex;
            set
            {
                // Both previews depend on this and on CustomFileName, so both are announced again.
                if (SetProperty(ref _fileNameFormatIndex, value))
                {
                    OnPropertyChanged(nameof(PreviewFileName1));
                    OnPropertyChanged(nameof(PreviewFileName2));
                }
            }
        }

        public string CustomFileName
        {
            get => _customFileName;
            set
            {
                if (SetProperty(ref _customFileName, value))
                {
                    OnPropertyChanged(nameof(PreviewFileName1));
                    OnPropertyChanged(nameof(PreviewFileName2));
                }
            }
        }

        public string PreviewFileName1 => GetPreviewFileName(1);
        public string PreviewFileName2 => GetPreviewFileName(2);

        /// <summary>
        /// The preview always ends in .txt, while real output keeps the source extension in file
        /// mode. For example, orders.csv in name_number form previews as orders_1.txt but is
        /// written as orders_1.csv. Any unknown index falls back to the name_number pattern.
        /// </summary>
        private string GetPreviewFileName(int index)
        {
            string baseName = GetBaseFileName();
            string ext = ".txt";

            return (FileNameFormat)FileNameFormatIndex switch
            {
                FileNameFormat.NumberName => $"{index}_{baseName}{ext}",
                FileNameFormat.NameNumber => $"{baseName}_{index}{ext}",
                FileNameFormat.NumberOnly => $"{index}{ext}",
                _ => $"{baseName}_{index}{ext}"
            };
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

        public long TotalLines
        {
            get => _totalLines;
            set => SetProperty(ref _totalLines, value);
        }

        public int OutputFileCount
        {
            get => _outputFileCount;
            set => SetProperty(ref _outputFileCount, value);
        }

        public RelayCommand SelectFileCommand { get; }
        public RelayCommand SelectOutputDirectoryCommand { get; }
        public RelayCommand SplitCommand { get; }

        private string GetBaseFileName()
        {
            // Priority order: a non-blank custom name, then the source file name without its
            // extension in file mode, then the fixed name data.
            if (!string.IsNullOrWhiteSpace(CustomFileName))
                return CustomFileName;
            
            if (IsFileMode && !string.IsNullOrEmpty(SelectedFile))
                return Path.GetFileNameWithoutExtension(SelectedFile);
            
            return "data";
        }

        private string GetOutputFileName(string outputDir, int index, int totalCount)
        {
            string baseName = GetBaseFileName();
            // For example, index 3, base name orders, source orders.csv and number_name format
            // give 3_orders.csv inside outputDir. In text mode the extension is .txt.
            string ext = IsFileMode && !string.IsNullOrEmpty(SelectedFile) 
                ? Path.GetExtension(SelectedFile) 
                : ".txt";
            
            string fileName = (FileNameFormat)FileNameFormatIndex switch
            {
                FileNameFormat.NumberName => $"{index}_{baseName}{ext}",
                FileNameFormat.NameNumber => $"{baseName}_{index}{ext}",
                FileNameFormat.NumberOnly => $"{index}{ext}",
                _ => $"{baseName}_{index}{ext}"
            };

            return Path.Combine(outputDir, fileName);
        }

        private void SelectFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "文本文件 (*.txt)|*.txt|CSV文件 (*.csv)|*.csv|所有文件 (*.*)|*.*",
                Multiselect = false
            };

            if (dialog.ShowDialog() == true)
            {
                SelectedFile = dialog.FileName;
                // The output folder defaults to the source's folder only when none has been chosen
                // yet.
                if (string.IsNullOrEmpty(OutputDirectory))
                {
                    OutputDirectory = Path.GetDirectoryName(SelectedFile);
                }
            }
        }

        private void SelectOutputDirectory()
        {
            // A save dialog stands in as a folder picker; the chosen file name is discarded and
            // only its directory is kept.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = "选择文件夹",
                Filter = "文件夹|_.txt",
                Title = "选择输出文件夹"
            };

            if (dialog.ShowDialog() == true)
            {
                OutputDirectory = Path.GetDirectoryName(dialog.FileName);
            }
        }

        private async void Split()
        {
            // A re-entrant call returns immediately; the finally below resets the flag only for
            // the run that set it.
            if (IsProcessing) return;

            try
            {
                IsProcessing = true;
                Progress = 0;
                StatusMessage = "正在拆分...";

                // Checked again at run time; the exception carries the message to the catch below.
                if (string.IsNullOrEmpty(OutputDirectory) || !Directory.Exists(OutputDirectory))
                {
                    throw new InvalidOperationException("请选择有效的输出目录");
                }

                // Each run writes into a new subfolder named from the local time to the second, so
                // earlier results stay untouched; two runs in the same second share one folder.
                string outputSubDir = Path.Combine(OutputDirectory, $"split_{DateTime.Now:yyyyMMdd_HHmmss}");
                Directory.CreateDirectory(outputSubDir);

                if (IsFileMode)
                {
                    if (string.IsNullOrEmpty(SelectedFile) || !File.Exists(SelectedFile))
                        throw new InvalidOperationException("请选择有效的源文件");

                    TotalLines = Services.FileService.EstimateLineCount(SelectedFile);

                    if (SplitMode == 0)
                    {
                        OutputFileCount = FileCount;
                        await SplitFileByCount(SelectedFile, outputSubDir, FileCount);
                    }
                    else
                    {
                        // The expected file count, which GetOutputFileName receives; for example,
                        // 25,000 lines at 10,000 per file gives 3.
                        OutputFileCount = (int)Math.Ceiling((double)TotalLines / LinesPerFile);
                        await SplitFileByLines(SelectedFile, outputSubDir, LinesPerFile);
                    }
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(InputText))
                        throw new InvalidOperationException("请输入要拆分的数据");

                    // Same splitting rule as the shuffle view: CR or LF ends a line, and blank
                    // lines are dropped before counting.
                    var lines = InputText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    TotalLines = lines.Count;

                    if (SplitMode == 0)
                    {
                        OutputFileCount = FileCount;
                        // Using the ceiling fills earlier files and leaves the last one short. For
                        // example, 23 lines into 5 files gives 5 per file: 5, 5, 5, 5, 3. With
                        // fewer lines than files, a slice starts past the end and the loop stops;
                        // 3 lines into 5 files writes only 3 files.
                        int linesPerFile = (int)Math.Ceiling((double)lines.Count / FileCount);
                        for (int i = 0; i < FileCount; i++)
                        {
                            int start = i * linesPerFile;
                            int count = Math.Min(linesPerFile, lines.Count - start);
                            if (count <= 0) break;

                            var batch = lines.GetRange(start, count);
                            var outputFile = GetOutputFileName(outputSubDir, i + 1, FileCount);
                            
                            await File.WriteAllLinesAsync(outputFile, batch);
                            // Progress is measured in files written, not lines.
                            Progress = ((i + 1) * 100.0) / FileCount;
                            StatusMessage = $"拆分进度: {Progress:F1}%";
                        }
                    }
                    else
                    {
                        // In-memory chunking: the batch is flushed when it reaches LinesPerFile or
                        // at the last line. For example, 250 lines at 100 per file gives 100, 100,
                        // 50 and an expected count of 3.
                        OutputFileCount = (int)Math.Ceiling((double)lines.Count / LinesPerFile);
                        int fileIndex = 0;
                        var currentBatch = new List<string>();

                        for (int i = 0; i < lines.Count; i++)
                        {
                            currentBatch.Add(lines[i]);

                            if (currentBatch.Count >= LinesPerFile || i == lines.Count - 1)
                            {
                                fileIndex++;
                                var outputFile = GetOutputFileName(outputSubDir, fileIndex, OutputFileCount);
                                
                                await File.WriteAllLinesAsync(outputFile, currentBatch);
                                currentBatch.Clear();
                                
                                // Updated only when a file is flushed, with progress measured in
                                // lines consumed so far.
                                Progress = ((i + 1) * 100.0) / lines.Count;
                                StatusMessage = $"拆分进度: {Progress:F1}%";
                            }
                        }
                    }
                }

                // Set to 100 at the end, since the streaming paths update progress only every
                // 10,000 lines.
                Progress = 100;
                StatusMessage = "拆分完成";
                MessageBox.Show($"拆分完成!\n输出目录: {outputSubDir}", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusMessage = $"错误: {ex.Message}";
                MessageBox.Show($"拆分失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsProcessing = false;
            }
        }

        /// <summary>
        /// Streams the source once. Each of the first fileCount-1 files closes after linesPerFile
        /// lines, computed by integer division, and every remaining line goes into the last file.
        /// For example, 1003 lines into 4 files gives 250, 250, 250, 253. If the line estimate
        /// differs from the real count, the last file absorbs the difference.
        /// </summary>
        private async Task SplitFileByCount(string sourceFile, string outputDir, int fileCount)
        {
            long totalLines = Services.FileService.EstimateLineCount(sourceFile);
            long linesPerFile = totalLines / fileCount;
            long currentLine = 0;
            int currentFileIndex = 1;
            long linesInCurrentFile = 0;
            var currentBatch = new List<string>();

            await foreach (var line in Services.FileService.ReadLinesAsync(sourceFile))
            {
                currentBatch.Add(line);
                currentLine++;
                linesInCurrentFile++;

                if (currentFileIndex < fileCount && linesInCurrentFile >= linesPerFile)
                {
                    var outputFile = GetOutputFileName(outputDir, currentFileIndex, fileCount);
                    
                    await File.WriteAllLinesAsync(outputFile, currentBatch);
                    currentBatch.Clear();
                    currentFileIndex++;
                    linesInCurrentFile = 0;
                }

                // The UI is refreshed every 10,000 lines; with a zero estimate it shows 50.
                if (currentLine % 10000 == 0)
                {
                    Progress = totalLines > 0 ? (currentLine * 100.0) / totalLines : 50;
                    StatusMessage = $"拆分进度: {Progress:F1}%";
                }
            }

            // Writes the final file with everything after the last cut, including the remainder
            // from integer division.
            if (currentBatch.Count > 0)
            {
                var outputFile = GetOutputFileName(outputDir, currentFileIndex, fileCount);
                await File.WriteAllLinesAsync(outputFile, currentBatch);
            }
        }

        /// <summary>
        /// Streams the source and writes a file each time linesPerFile lines have been collected,
        /// numbering files from 1; any leftover lines go into one last, shorter file. Names take
        /// OutputFileCount from Split as the total.
        /// </summary>
        private async Task SplitFileByLines(string sourceFile, string outputDir, long linesPerFile)
        {
            long totalLines = Services.FileService.EstimateLineCount(sourceFile);
            long currentLine = 0;
            int fileIndex = 0;
            long linesInCurrentFile = 0;
            var currentBatch = new List<string>();

            await foreach (var line in Services.FileService.ReadLinesAsync(sourceFile))
            {
                currentBatch.Add(line);
                currentLine++;
                linesInCurrentFile++;

                // Resetting the counter after each flush starts the next file from zero.
                if (linesInCurrentFile >= linesPerFile)
                {
                    fileIndex++;
                    var outputFile = GetOutputFileName(outputDir, fileIndex, OutputFileCount);
                    
                    await File.WriteAllLinesAsync(outputFile, currentBatch);
                    currentBatch.Clear();
                    linesInCurrentFile = 0;
                }

                if (currentLine % 10000 == 0)
                {
                    // The same 10,000-line throttle and zero-estimate fallback as
                    // SplitFileByCount.
                    Progress = totalLines > 0 ? (currentLine * 100.0) / totalLines : 50;
                    StatusMessage = $"拆分进度: {Progress:F1}%";
                }
            }

            // Runs only for a remainder; if the line count is an exact multiple, the loop has
            // already written every file.
            if (currentBatch.Count > 0)
            {
                fileIndex++;
                var outputFile = GetOutputFileName(outputDir, fileIndex, OutputFileCount);
                await File.WriteAllLinesAsync(outputFile, currentBatch);
            }
        }

        /// <summary>
        /// Mirrors Split's own checks, so the button is off whenever Split would throw on these
        /// inputs. The directory and file checks touch the disk on every query.
        /// </summary>
        private bool CanSplit()
        {
            if (IsProcessing) return false;
            if (string.IsNullOrEmpty(OutputDirectory) || !Directory.Exists(OutputDirectory)) return false;

            if (IsFileMode)
            {
                return !string.IsNullOrEmpty(SelectedFile) && File.Exists(SelectedFile);
            }
            else
            {
                return !string.IsNullOrWhiteSpace(InputText);
            }
        }
    }
}
