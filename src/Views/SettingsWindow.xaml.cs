/*
 * A settings window that is its own binding source. It loads AppSettings from settings.json in the
 * application folder, and its four properties read and write that object directly. Edits stay in
 * memory until Save writes the whole object back. It also shows the assembly version and the total
 * size of the Cache folder, can empty that folder after the user confirms, and switches between
 * three panels based on the list item's tag. The constructor loads the settings before setting
 * DataContext, so the bindings read the loaded values. It also calls InitializeComponent first,
 * because the version and cache helpers write to named elements.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reflection;

namespace GarriTra.Views
{
    public partial class SettingsWindow : Window, INotifyPropertyChanged
    {
        private readonly string _settingsFilePath;
        /// <summary>
        /// This object is the only store for the settings. The bound properties write into it, and
        /// SaveSettings serializes it.
        /// </summary>
        private AppSettings _settings;

        #region 属性绑定

        /// <summary>
        /// Each setter changes the settings only when the value differs, and then raises
        /// PropertyChanged. It does not save to disk.
        /// </summary>
        public string DefaultOutputDirectory
        {
            get => _settings.DefaultOutputDirectory;
            set
            {
                if (_settings.DefaultOutputDirectory != value)
                {
                    _settings.DefaultOutputDirectory = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool AutoOpenOutput
        {
            get => _settings.AutoOpenOutput;
            set
            {
                if (_settings.AutoOpenOutput != value)
                {
                    _settings.AutoOpenOutput = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool ShowDetailedProgress
        {
            get => _settings.ShowDetailedProgress;
            set
            {
                if (_settings.ShowDetailedProgress != value)
                {
                    _settings.ShowDetailedProgress = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool KeepOriginalFiles
        {
            get => _settings.KeepOriginalFiles;
            set
            {
                if (_settings.KeepOriginalFiles != value)
                {
                    _settings.KeepOriginalFiles = value;
                    OnPropertyChanged();
                }
            }
        }

        #endregion

        public SettingsWindow()
        {
            InitializeComponent();

            _settingsFilePath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "settings.json");

            _settings = LoadSettings();
            DataContext = this;

            LoadVersionInfo();
            UpdateCacheSize();
        }

        /// <summary>加载设置</summary>
        private AppSettings LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsFilePath))
                {
                    string json = File.ReadAllText(_settingsFilePath);
                    // A file that holds JSON null gives null, which becomes the defaults. Any read
                    // or parse error is caught below and also gives the defaults. Properties
                    // missing from the JSON keep the initial values set in AppSettings.
                    return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                }
            }
            catch
            {
                // 忽略加载失败，使用默认设置
            }

            return new AppSettings();
        }

        /// <summary>保存设置，失败时返回 false</summary>
        private bool SaveSettings()
        {
            try
            {
                string json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // The whole file is overwritten with indented JSON. Returning false on failure
                // stops the save button from showing its success message.
                File.WriteAllText(_settingsFilePath, json);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存设置失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>加载版本信息</summary>
        private void LoadVersionInfo()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null)
            {
                VersionRun.Text = $"{version.Major}.{version.Minor}.{version.Build}";
            }
        }

        /// <summary>更新缓存大小</summary>
        private void UpdateCacheSize()
        {
            try
            {
                string cacheDir = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Cache");

                if (Directory.Exists(cacheDir))
                {
                    // GetDirectorySize swallows its own errors. A failure while listing gives 0,
                    // and a failure partway through gives a partial sum. So the "cannot calculate"
                    // text below appears only for errors outside that call.
                    long size = GetDirectorySize(cacheDir);
                    CacheSizeText.Text = $"当前缓存大小：{FormatSize(size)}";
                }
                else
                {
                    CacheSizeText.Text = "当前缓存大小：0 KB";
                }
            }
            catch
            {
                CacheSizeText.Text = "当前缓存大小：无法计算";
            }
        }

        /// <summary>获取目录大小</summary>
        private long GetDirectorySize(string path)
        {
            long size = 0;

            try
            {
                // All subfolders are searched, so the total counts every file in the tree.
                var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    size += fileInfo.Length;
                }
            }
            catch
            {
                // 忽略获取失败
            }

            return size;
        }

        /// <summary>格式化大小</summary>
        private string FormatSize(long bytes)
        {
            // The thresholds are powers of 1024, and the integer division rounds down. For
            // example, 1023 gives "1023 B", 1536 gives "1 KB", and 5 GB of bytes gives "5 GB".
            if (bytes < 1024)
                return $"{bytes} B";
            if (bytes < 1024 * 1024)
                return $"{bytes / 1024} KB";
            if (bytes < 1024 * 1024 * 1024)
                return $"{bytes / (1024 * 1024)} MB";

            return $"{bytes / (1024 * 1024 * 1024)} GB";
        }

        #region 事件处理

        /// <summary>设置类型选择</summary>
        private void SettingsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This event can fire while InitializeComponent is still building the window, before
            // the panel fields are assigned. The null check skips that early call.
            if (GeneralPanel == null || CachePanel == null || AboutPanel == null)
                return;

            var selectedItem = SettingsListBox.SelectedItem as ListBoxItem;
            if (selectedItem != null)
            {
                string? tag = selectedItem.Tag?.ToString();

                // A tag that matches none of the three names hides every panel. When nothing is
                // selected, the General panel is shown.
                GeneralPanel.Visibility = tag == "General" ? Visibility.Visible : Visibility.Collapsed;
                CachePanel.Visibility = tag == "Cache" ? Visibility.Visible : Visibility.Collapsed;
                AboutPanel.Visibility = tag == "About" ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                GeneralPanel.Visibility = Visibility.Visible;
                CachePanel.Visibility = Visibility.Collapsed;
                AboutPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>浏览输出目录</summary>
        private void BrowseOutputDirectory_Click(object sender, RoutedEventArgs e)
        {
            // A file dialog is used to pick a folder. Turning off file-existence and name checks
            // lets the user accept the placeholder file name inside the wanted folder.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择输出目录",
                CheckFileExists = false,
                CheckPathExists = true,
                FileName = "选择文件夹",
                ValidateNames = false,
                InitialDirectory = string.IsNullOrEmpty(DefaultOutputDirectory)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                    : DefaultOutputDirectory
            };

            if (dialog.ShowDialog() == true)
            {
                // The folder is taken from the returned path. For example, "D:\out\选择文件夹" gives
                // "D:\out".
                DefaultOutputDirectory = Path.GetDirectoryName(dialog.FileName) ?? "";
            }
        }

        /// <summary>保存设置</summary>
        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            if (SaveSettings())
                MessageBox.Show("设置已保存", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>刷新缓存</summary>
        private void RefreshCache_Click(object sender, RoutedEventArgs e)
        {
            UpdateCacheSize();
        }

        /// <summary>清理缓存</summary>
        private void ClearCache_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "确定要清理缓存吗？\n清理缓存不会影响已完成的处理结果。",
                "确认清理",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    string cacheDir = Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory,
                        "Cache");

                    if (Directory.Exists(cacheDir))
                    {
                        // The folder is deleted with all its contents and then created again
                        // empty. If it did not exist, nothing is created, and the success message
                        // is still shown.
                        Directory.Delete(cacheDir, true);
                        Directory.CreateDirectory(cacheDir);
                    }

                    UpdateCacheSize();
                    MessageBox.Show("缓存已清理", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"清理缓存失败：{ex.Message}", "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>关闭按钮</summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>标题栏拖动</summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    // DragMove throws InvalidOperationException when the left button is no longer
                    // pressed, so that case is ignored.
                    DragMove();
                }
                catch (InvalidOperationException)
                {
                    // 忽略拖动错误
                }
            }
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // CallerMemberName fills in the name of the property that called this method.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }

    /// <summary>应用设置模型</summary>
    public class AppSettings
    {
        public string DefaultOutputDirectory { get; set; } = "";
        /// <summary>
        /// These initial values are the defaults used when there is no settings file, when it can't
        /// be read, or when a property is missing from it.
        /// </summary>
        public bool AutoOpenOutput { get; set; } = true;
        public bool ShowDetailedProgress { get; set; } = true;
        public bool KeepOriginalFiles { get; set; }
    }
}
