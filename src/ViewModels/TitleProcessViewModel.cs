/*
 * Backs a view that cleans a list of titles against a list of forbidden words, one entry per line
 * in each. ProcessAsync validates the inputs and rebuilds the regex cache from the word list. It
 * then runs ProcessTitle over every title on a worker thread, counting kept-but-changed and
 * dropped lines and updating progress as it goes. The kept lines are joined into OutputResult only
 * when the run completes. Each run owns a fresh CancellationTokenSource that Clear and Cancel
 * signal and that the finally block disposes.
 */
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;

namespace GarriTra.ViewModels;

/// <summary>
/// 处理模式枚举
/// </summary>
public enum TitleProcessMode
{
    /// <summary>替换违禁词为指定字符</summary>
    Replace,
    /// <summary>直接删除违禁词</summary>
    DeleteWord,
    /// <summary>删除包含违禁词的整行</summary>
    DeleteLine
}

/// <summary>
/// 标题处理ViewModel
/// </summary>
public class TitleProcessViewModel : ViewModelBase
{
    private string _forbiddenWords = "";
    private string _inputTitles = "";
    private string _outputResult = "";
    private TitleProcessMode _selectedMode = TitleProcessMode.Replace;
    private string _replaceText = "*";
    private bool _isProcessing;
    private string _statusText = "就绪";
    private int _totalLines;
    private int _processedLines;
    private double _progress;
    private int _totalTitleCount;
    private int _processedTitleCount;
    private int _modifiedCount;
    private int _deletedCount;
    /// <summary>
    /// Keyed case-insensitively, so words differing only in case share one regex; BuildRegexCache
    /// refills it at the start of each run.
    /// </summary>
    private Dictionary<string, Regex> _regexCache = new(StringComparer.OrdinalIgnoreCase);
    private List<string>? _cachedForbiddenWords;
    private string? _lastForbiddenWordsInput;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// 违禁词
    /// </summary>
    public string ForbiddenWords
    {
        get => _forbiddenWords;
        set => SetProperty(ref _forbiddenWords, value);
    }

    /// <summary>
    /// 输入标题列表（多行或单行文本）
    /// </summary>
    public string InputTitles
    {
        get => _inputTitles;
        set
        {
            // Raises the change notification on every assignment, even for an equal value, and
            // keeps TotalTitleCount in step.
            _inputTitles = value;
            OnPropertyChanged();
            UpdateTitleCount();
        }
    }

    /// <summary>
    /// 输出结果
    /// </summary>
    public string OutputResult
    {
        get => _outputResult;
        set => SetProperty(ref _outputResult, value);
    }

    /// <summary>
    /// 处理模式
    /// </summary>
    public TitleProcessMode SelectedMode
    {
        get => _selectedMode;
        set
        {
            _selectedMode = value;
            OnPropertyChanged();
            // IsReplaceMode is computed from the mode, so its change is raised here for bindings.
            OnPropertyChanged(nameof(IsReplaceMode));
        }
    }

    /// <summary>
    /// 是否为替换模式
    /// </summary>
    public bool IsReplaceMode => SelectedMode == TitleProcessMode.Replace;

    /// <summary>
    /// 替换文本
    /// </summary>
    public string ReplaceText
    {
        get => _replaceText;
        set => SetProperty(ref _replaceText, value);
    }

    /// <summary>
    /// 是否正在处理
    /// </summary>
    public bool IsProcessing
    {
        get => _isProcessing;
        set => SetProperty(ref _isProcessing, value);
    }

    /// <summary>
    /// 进度 (0-100)
    /// </summary>
    public double Progress
    {
        get => _progress;
        set => SetProperty(ref _progress, value);
    }

    /// <summary>
    /// 状态文本
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// 标题总数
    /// </summary>
    public int TotalTitleCount
    {
        get => _totalTitleCount;
        set => SetProperty(ref _totalTitleCount, value);
    }

    /// <summary>
    /// 已处理标题数
    /// </summary>
    public int ProcessedTitleCount
    {
        get => _processedTitleCount;
        set => SetProperty(ref _processedTitleCount, value);
    }

    /// <summary>
    /// 修改数量
    /// </summary>
    public int ModifiedCount
    {
        get => _modifiedCount;
        set => SetProperty(ref _modifiedCount, value);
    }

    /// <summary>
    /// 删除数量
    /// </summary>
    public int DeletedCount
    {
        get => _deletedCount;
        set => SetProperty(ref _deletedCount, value);
    }

    /// <summary>
    /// 处理命令
    /// </summary>
    public RelayCommand ProcessCommand { get; }

    /// <summary>
    /// 清空命令
    /// </summary>
    public RelayCommand ClearCommand { get; }

    /// <summary>
    /// 复制结果命令
    /// </summary>
    public RelayCommand CopyResultCommand { get; }

    public TitleProcessViewModel()
    {
        // Processing is offered only while idle and with some input text; the copy command needs a
        // non-empty result.
        ProcessCommand = new RelayCommand(async () => await ProcessAsync(), () => !IsProcessing && !string.IsNullOrEmpty(InputTitles));
        ClearCommand = new RelayCommand(Clear);
        CopyResultCommand = new RelayCommand(CopyResult, () => !string.IsNullOrEmpty(OutputResult));
    }

    private void UpdateTitleCount()
    {
        if (string.IsNullOrEmpty(InputTitles))
        {
            TotalTitleCount = 0;
            return;
        }

        // Splitting on both CR and LF with empty entries removed counts non-empty lines:
        // "a\r\n\r\nb" gives 2. Whitespace-only lines still count.
        var lines = InputTitles.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        TotalTitleCount = lines.Length;
    }

    private async Task ProcessAsync()
    {
        if (string.IsNullOrEmpty(InputTitles))
        {
            MessageBox.Show("请输入标题内容", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrEmpty(ForbiddenWords))
        {
            MessageBox.Show("请输入违禁词", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 解析违禁词
        var forbiddenList = ForbiddenWords
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim())
            .Where(w => !string.IsNullOrEmpty(w))
            .ToList();

        // Trimming and dropping blank lines can leave nothing, for example input of only spaces
        // and newlines; duplicate words are kept in the list.
        if (forbiddenList.Count == 0)
        {
            MessageBox.Show("请输入有效的违禁词", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Counters are reset so they describe this run only; TotalTitleCount is left alone because
        // it already follows InputTitles.
        IsProcessing = true;
        Progress = 0;
        ProcessedTitleCount = 0;
        ModifiedCount = 0;
        DeletedCount = 0;

        // The loop below reads the token from this field. The finally block disposes and clears
        // it, so Cancel after the run does nothing.
        _cts = new CancellationTokenSource();

        // 构建正则缓存
        BuildRegexCache(forbiddenList);

        try
        {
            StatusText = "处理中...";

            // Titles are split the same way as in UpdateTitleCount, so the run covers exactly
            // TotalTitleCount lines; titles are not trimmed.
            var titles = InputTitles.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            _totalLines = titles.Length;
            var results = new List<string>();

            await Task.Run(() =>
            {
                for (int i = 0; i < titles.Length; i++)
                {
                    // Cancellation is polled per title; Clear or Cancel ends the run as cancelled,
                    // and the partial results are dropped.
                    _cts.Token.ThrowIfCancellationRequested();

                    var title = titles[i];
                    var processed = ProcessTitle(title, forbiddenList);

                    // A null result means the line is dropped; only a kept line that was changed
                    // adds to ModifiedCount.
                    if (processed != null)
                    {
                        results.Add(processed);
                        if (processed != title)
                            ModifiedCount++;
                    }
                    else
                    {
                        DeletedCount++;
                    }

                    var current = i + 1;
                    // Progress is published every 1000 titles and at the last one. For 2500 titles
                    // it updates at 1000, 2000 and 2500, which is 40, 80 and 100 percent.
                    if (current % 1000 == 0 || current == _totalLines)
                    {
                        ProcessedTitleCount = current;
                        Progress = (double)current / _totalLines * 100;
                    }
                }
            }, _cts.Token);

            // Reached only when the loop finishes, so ProcessedTitleCount equals the title count
            // here.
            OutputResult = string.Join(Environment.NewLine, results);
            StatusText = $"完成！共处理 {ProcessedTitleCount} 条，修改 {ModifiedCount} 条，删除 {DeletedCount} 条";
        }
        catch (OperationCanceledException)
        {
            StatusText = "已取消";
        }
        catch (Exception ex)
        {
            StatusText = $"错误: {ex.Message}";
            MessageBox.Show($"处理失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsProcessing = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// 构建正则表达式缓存
    /// </summary>
    private void BuildRegexCache(List<string> forbiddenList)
    {
        _regexCache.Clear();
        _cachedForbiddenWords = forbiddenList;
        foreach (var word in forbiddenList)
        {
            if (!_regexCache.ContainsKey(word))
            {
                // Regex.Escape makes each word match literally, so a word such as "a.b" matches
                // only that text.
                _regexCache[word] = new Regex(Regex.Escape(word), RegexOptions.IgnoreCase | RegexOptions.Compiled);
            }
        }
    }

    private string? ProcessTitle(string title, List<string> forbiddenList)
    {
        // 检查是否包含违禁词（使用原始标题进行匹配）
        bool hasForbidden = false;
        // A quick case-insensitive containment test; titles with no forbidden word are returned
        // unchanged and never touch the regexes.
        foreach (var word in forbiddenList)
        {
            if (title.Contains(word, StringComparison.OrdinalIgnoreCase))
            {
                hasForbidden = true;
                break;
            }
        }

        if (!hasForbidden)
            return title; // 无违禁词，保留原文

        switch (SelectedMode)
        {
            case TitleProcessMode.Replace:
                // 替换违禁词
                var replaced = title;
                // Words are applied in list order to the already-replaced text, so order matters.
                // With "ab" before "abc" and ReplaceText "*", the title "abc" becomes "*c", and
                // "abc" then no longer matches. Each match is replaced as a whole by ReplaceText,
                // which Regex.Replace treats as a substitution pattern, so "$" sequences in it are
                // interpreted.
                foreach (var word in forbiddenList)
                {
                    if (_regexCache.TryGetValue(word, out var regex))
                    {
                        replaced = regex.Replace(replaced, ReplaceText);
                    }
                }
                return replaced;

            case TitleProcessMode.DeleteWord:
                // 删除违禁词
                var deleted = title;
                foreach (var word in forbiddenList)
                {
                    if (_regexCache.TryGetValue(word, out var regex))
                    {
                        deleted = regex.Replace(deleted, "");
                    }
                }
                // The result is trimmed; a title made only of forbidden words becomes an empty
                // string, which is still kept and counted as modified.
                return deleted.Trim();

            case TitleProcessMode.DeleteLine:
                // Null tells ProcessAsync to drop the line and count it as deleted.
                return null; // 删除整行

            default:
                return title;
        }
    }

    private void Clear()
    {
        // Cancellation is signalled before the fields are reset; SelectedMode and ReplaceText are
        // not reset.
        _cts?.Cancel();
        ForbiddenWords = "";
        InputTitles = "";
        OutputResult = "";
        TotalTitleCount = 0;
        ProcessedTitleCount = 0;
        ModifiedCount = 0;
        DeletedCount = 0;
        Progress = 0;
        StatusText = "就绪";
    }

    private void CopyResult()
    {
        if (!string.IsNullOrEmpty(OutputResult))
        {
            Clipboard.SetText(OutputResult);
            StatusText = "已复制到剪贴板";
        }
    }

    /// <summary>
    /// Signals the current run, if any; between runs _cts is null and this does nothing.
    /// </summary>
    public void Cancel()
    {
        _cts?.Cancel();
    }
}
