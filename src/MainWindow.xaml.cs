/*
 * Code-behind for the launcher window. It loads the launcher settings and the client's config.ini
 * into two in-memory objects and mirrors them into the controls. Changes are written back in two
 * ways: at once for the quick resolution and display mode, or when the settings overlay is saved
 * after validation. Update and repair both run through RunUpdateWorkflowAsync, which drives
 * ClientUpdaterService with a new cancellation source per run and feeds its progress and log lines
 * back onto the UI thread. The _isInitializing flag mutes selection and check handlers while code
 * sets control values, and _isUpdating gates the buttons that start or cancel a run.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DorsaTia.Models;
using DorsaTia.Services;
using Microsoft.Win32;

namespace DorsaTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Owned by this window and disposed in Window_Closing; this one instance serves every
        /// update and repair run.
        /// </summary>
        private readonly ClientUpdaterService _updater = new ClientUpdaterService();
        /// <summary>
        /// Replaced by LauncherSettings.Load in Window_Loaded; its client directory, update URL and
        /// flags feed the update, launch and folder actions.
        /// </summary>
        private LauncherSettings _settings = new LauncherSettings();
        /// <summary>
        /// Reassigned from config.ini in LoadClientState, so edits made to it but not yet saved are
        /// dropped when that method runs; the quick handlers and the settings save edit it and then
        /// write it out.
        /// </summary>
        private GameConfig _config = new GameConfig();
        /// <summary>
        /// Recreated at the start of each update run and disposed at the start of the next; it is
        /// cancelled from the update button while a run is active and on window close.
        /// </summary>
        private CancellationTokenSource? _updateCts;
        /// <summary>
        /// Starts true so handlers raised while the window is being built do nothing.
        /// LoadClientState and OpenSettingsBtn_Click set it again while they fill controls, so
        /// those changes are not treated as user edits that save config.ini.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// True from just after the directory check in RunUpdateWorkflowAsync until its finally
        /// block; while set, the update button acts as cancel and repair and play clicks return.
        /// </summary>
        private bool _isUpdating;

        public MainWindow()
        {
            InitializeComponent();
            PopulateResolutionCombos();
        }

        #region 生命周期与初始化

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Settings are loaded before LoadClientState because the config.ini path and the local
            // version both come from the client directory they hold.
            _settings = LauncherSettings.Load();
            LoadClientState();
            AppendLog($"启动器已就绪。客户端目录: {_settings.ClientDirectory}");

            // Awaited first, so an automatic update starts only after the status check has
            // finished, and not at all if the user started a run while it was pending.
            await RefreshServerStatusAsync();

            if (!_isUpdating && _settings.AutoCheckUpdateOnStart && Directory.Exists(_settings.ClientDirectory))
            {
                // Silent mode suppresses both the up-to-date toast and the connection-failure
                // toast for this startup check; a failure still shows in the status text and the
                // log.
                await RunUpdateWorkflowAsync(fullVerify: false, silentIfUpToDate: true);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancels any running update before the updater it uses is disposed.
            _updateCts?.Cancel();
            _updater.Dispose();
        }

        /// <summary>
        /// Both resolution combos are bound to the same GameConfig.Presets list, so
        /// SelectMatchingResolution can select an item from that list in either one.
        /// </summary>
        private void PopulateResolutionCombos()
        {
            QuickResolutionCombo.ItemsSource = GameConfig.Presets;
            SettingsResolutionCombo.ItemsSource = GameConfig.Presets;
        }

        /// <summary>
        /// Rereads config.ini and the local version for the current client directory and mirrors
        /// them into the version badge, path hint, quick controls and play button. The guard flag
        /// is set around these changes so the quick handlers do not write the file back; the
        /// finally clears it even if loading throws.
        /// </summary>
        private void LoadClientState()
        {
            _isInitializing = true;
            try
            {
                _config = IniConfigService.Load(_settings.ClientDirectory);

                var version = ClientUpdaterService.ReadLocalVersion(_settings.ClientDirectory);
                VersionBadgeText.Text = $"V16.1 · v{version}";

                ClientPathHintText.Text = _settings.ClientDirectory;

                SelectMatchingResolution(QuickResolutionCombo, _config.Width, _config.Height);
                QuickWindowedRadio.IsChecked = _config.WindowedMode;
                QuickFullscreenRadio.IsChecked = !_config.WindowedMode;
                RefreshPlayButtonState();
            }
            finally
            {
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Play counts as available only when the directory exists and holds the game executable at
        /// its top level.
        /// </summary>
        private bool HasGameExecutable()
        {
            return Directory.Exists(_settings.ClientDirectory) &&
                   File.Exists(Path.Combine(_settings.ClientDirectory, "maplestory.exe"));
        }

        /// <summary>
        /// When the executable is missing, the play button doubles as a download button, and
        /// clicking it starts an update into the directory.
        /// </summary>
        private void RefreshPlayButtonState()
        {
            if (HasGameExecutable())
            {
                PlayBtnIcon.Text = "▶";
                PlayBtnLabel.Text = "开始游戏";
            }
            else
            {
                PlayBtnIcon.Text = "⬇";
                PlayBtnLabel.Text = "下载客户端";
                // Skipped during a run so the updater's progress text is not overwritten.
                // RunUpdateWorkflowAsync clears _isUpdating before calling this, so a run that
                // ends without the executable replaces its cancel or failure text with this
                // prompt.
                if (!_isUpdating)
                {
                    StatusText.Text = "当前目录未检测到客户端，点击“下载客户端”可从 0 自动获取";
                    UpdateProgressBar.Value = 0;
                    SpeedAndPercentText.Text = "未安装";
                }
            }
        }

        /// <summary>
        /// Selects the preset whose width and height both match, else the first preset, which needs
        /// Presets to hold at least one entry. A config of 1000 × 700 with no such preset shows
        /// Presets[0], while the config itself keeps 1000 × 700 whenever the caller has set the
        /// guard flag.
        /// </summary>
        private static void SelectMatchingResolution(System.Windows.Controls.ComboBox combo, int width, int height)
        {
            var match = GameConfig.Presets.FirstOrDefault(r => r.Width == width && r.Height == height);
            combo.SelectedItem = match ?? GameConfig.Presets[0];
        }

        /// <summary>
        /// Writes the in-memory config to config.ini in the client directory. A missing directory
        /// or a thrown save is reported as a toast instead of propagating, and a success toast
        /// appears only when a message is passed, so PlayBtn_Click saves without one.
        /// </summary>
        private void SaveConfigSilently(string? toastMessage = null)
        {
            if (!Directory.Exists(_settings.ClientDirectory))
            {
                ShowToast("客户端目录不存在，请先在设置中指定路径");
                return;
            }

            try
            {
                IniConfigService.Save(_settings.ClientDirectory, _config);
                if (!string.IsNullOrEmpty(toastMessage))
                {
                    ShowToast(toastMessage);
                }
            }
            catch (Exception ex)
            {
                ShowToast($"保存 config.ini 失败: {ex.Message}");
            }
        }

        #endregion

        #region 服务器与状态

        /// <summary>
        /// Shows amber while checking, then green or red from result.IsOnline with the service's
        /// summary text. The address and port come from config.ini through _config, so they change
        /// when settings are saved or the config is reloaded.
        /// </summary>
        private async Task RefreshServerStatusAsync()
        {
            SetServerPill(System.Windows.Media.Color.FromRgb(0xF5, 0xB8, 0x41), "检测服务器状态...");
            var result = await ServerStatusService.CheckAsync(_config.ServerIpAddress, _config.ServerIpPort);
            if (result.IsOnline)
            {
                SetServerPill(System.Windows.Media.Color.FromRgb(0x36, 0xD3, 0x99), result.Summary);
            }
            else
            {
                SetServerPill(System.Windows.Media.Color.FromRgb(0xF8, 0x71, 0x71), result.Summary);
            }
        }

        /// <summary>
        /// The dot and label are named inside the button's ControlTemplate, so they have no
        /// generated fields and are found through Template.FindName; ApplyTemplate first makes sure
        /// the template parts exist. A part that is not found is left unchanged.
        /// </summary>
        private void SetServerPill(System.Windows.Media.Color dotColor, string text)
        {
            ServerStatusBtn.ApplyTemplate();
            if (ServerStatusBtn.Template.FindName("ServerDot", ServerStatusBtn) is System.Windows.Shapes.Ellipse dot)
            {
                dot.Fill = new System.Windows.Media.SolidColorBrush(dotColor);
            }

            if (ServerStatusBtn.Template.FindName("ServerStatusLabel", ServerStatusBtn) is System.Windows.Controls.TextBlock label)
            {
                label.Text = text;
            }
        }

        #endregion

        #region 快捷主控区

        /// <summary>
        /// A preset chosen here is written to config.ini at once, without opening the settings
        /// overlay.
        /// </summary>
        private void QuickResolutionCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            if (QuickResolutionCombo.SelectedItem is not ResolutionOption option) return;

            _config.Width = option.Width;
            _config.Height = option.Height;
            SaveConfigSilently($"分辨率已设为 {option.DisplayName}");
        }

        /// <summary>
        /// Both radios share this handler. Checked fires for the one being selected, so reading the
        /// windowed radio alone gives the mode.
        /// </summary>
        private void QuickDisplayMode_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            _config.WindowedMode = QuickWindowedRadio.IsChecked == true;
            SaveConfigSilently(_config.WindowedMode ? "已切换为窗口化模式" : "已切换为全屏模式");
        }

        /// <summary>
        /// While a run is active this button acts as cancel: it signals the token and returns,
        /// leaving the running workflow to handle the cancellation.
        /// </summary>
        private async void UpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating)
            {
                _updateCts?.Cancel();
                return;
            }
            await RunUpdateWorkflowAsync(fullVerify: false, silentIfUpToDate: false);
        }

        /// <summary>
        /// Repair runs the same workflow with fullVerify set; when nothing is updated, its toast
        /// reports a passed check instead of up to date. Clicks during a run are ignored.
        /// </summary>
        private async void RepairBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            await RunUpdateWorkflowAsync(fullVerify: true, silentIfUpToDate: false);
        }

        private async Task RunUpdateWorkflowAsync(bool fullVerify, bool silentIfUpToDate)
        {
            // A missing directory ends the run before any state changes; PlayBtn_Click creates the
            // directory first so a fresh install can pass this check.
            if (!Directory.Exists(_settings.ClientDirectory))
            {
                StatusText.Text = "未找到客户端目录，请在设置中选择正确的路径";
                ShowToast("客户端目录不存在");
                return;
            }

            _isUpdating = true;
            // Disposing the previous run's source here, not in its finally, keeps _updateCts
            // usable for the Cancel in Window_Closing after a run has ended.
            _updateCts?.Dispose();
            _updateCts = new CancellationTokenSource();

            UpdateBtn.Content = "⏹ 取消更新";
            RepairBtn.IsEnabled = false;
            PlayBtn.IsEnabled = false;
            UpdateProgressBar.Value = 0;
            SpeedAndPercentText.Text = "0%";

            // Progress<T> captures the UI synchronization context where it is created, so this
            // callback runs on the UI thread and may touch controls. The bar value is clamped to
            // 0–100, and speed is shown only while downloading at a positive rate; a percentage of
            // 42.6 displays as 43%.
            var progress = new Progress<UpdateProgressInfo>(info =>
            {
                StatusText.Text = info.StatusText;
                UpdateProgressBar.Value = Math.Clamp(info.Percentage, 0, 100);

                if (info.SpeedBytesPerSec > 0 && info.Stage == UpdateStage.Downloading)
                {
                    SpeedAndPercentText.Text = $"{ClientUpdaterService.FormatBytes((long)info.SpeedBytesPerSec)}/s · {info.Percentage:0}%";
                }
                else
                {
                    SpeedAndPercentText.Text = $"{info.Percentage:0}%";
                }
            });

            try
            {
                // The log callback goes through Dispatcher.BeginInvoke because the updater may
                // call it off the UI thread, where AppendLog could not touch the text box. The
                // parallel download count and whether config.ini is kept come from the launcher
                // settings.
                var result = await _updater.UpdateAsync(
                    _settings.ClientDirectory,
                    _settings.UpdateServerUrl,
                    fullVerify,
                    _settings.PreserveConfigOnUpdate,
                    _settings.ConcurrentDownloads,
                    progress,
                    msg => Dispatcher.BeginInvoke(new Action(() => AppendLog(msg))),
                    _updateCts.Token);

                // The badge takes the returned version whether or not any files changed.
                VersionBadgeText.Text = $"V16.1 · v{result.Version}";

                if (result.Updated)
                {
                    // An update may have replaced config.ini, so the state is reloaded from disk
                    // before the toast.
                    LoadClientState();
                    ShowToast($"更新完成 · v{result.Version}");
                }
                else if (!silentIfUpToDate)
                {
                    ShowToast(fullVerify ? "客户端校验通过，文件完好" : "客户端已是最新版本");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the update button or from window close lands here;
                // TaskCanceledException also derives from OperationCanceledException.
                StatusText.Text = "更新已取消";
                SpeedAndPercentText.Text = "已取消";
                AppendLog("用户取消了更新操作。");
            }
            catch (Exception ex)
            {
                StatusText.Text = $"更新失败：{ex.Message}";
                SpeedAndPercentText.Text = "失败";
                AppendLog($"更新出错: {ex.Message}");
                // The startup check stays quiet on failure; manual runs also get a toast.
                if (!silentIfUpToDate)
                {
                    ShowToast("无法连接更新服务器，请检查网络或设置");
                }
            }
            finally
            {
                // Runs after success, cancel or failure, restoring the buttons before
                // RefreshPlayButtonState chooses between play and download.
                _isUpdating = false;
                UpdateBtn.Content = "🔄 检查更新";
                RepairBtn.IsEnabled = true;
                PlayBtn.IsEnabled = true;
                RefreshPlayButtonState();
            }
        }

        private async void PlayBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;

            // Creating a missing directory lets RunUpdateWorkflowAsync download the client into it
            // from scratch.
            if (!Directory.Exists(_settings.ClientDirectory))
            {
                Directory.CreateDirectory(_settings.ClientDirectory);
            }

            var gameExe = Path.Combine(_settings.ClientDirectory, "maplestory.exe");
            if (!File.Exists(gameExe))
            {
                // With no executable the click becomes a download, and this call does not launch
                // the game afterwards.
                await RunUpdateWorkflowAsync(fullVerify: false, silentIfUpToDate: false);
                return;
            }

            // The in-memory config is flushed to config.ini before launch so the game reads the
            // latest quick settings. A failed save is only shown as a toast, and the launch goes
            // ahead.
            SaveConfigSilently();

            try
            {
                // Shell execution with the client directory as working directory starts the game
                // as a separate process that the launcher does not wait on.
                var startInfo = new ProcessStartInfo
                {
                    FileName = gameExe,
                    WorkingDirectory = _settings.ClientDirectory,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
                AppendLog($"已启动客户端: {gameExe} ({_config.Width}x{_config.Height}, {(_config.WindowedMode ? "窗口化" : "全屏")})");
                ShowToast("正在启动 GardaVan 冒险岛...");

                // Closing here runs Window_Closing, which disposes the updater.
                if (_settings.CloseLauncherAfterStart)
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                AppendLog($"启动失败: {ex.Message}");
                MessageBox.Show($"启动游戏失败：\n{ex.Message}", "GardaVan 冒险岛启动器", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 设置面板

        /// <summary>
        /// Copies _config and _settings into the overlay controls under the guard flag, so the
        /// resolution combo's handler does not overwrite the width and height boxes. Nothing is
        /// written until Save. Cancel only hides the overlay, and the next open refills the
        /// controls from the stored values.
        /// </summary>
        private void OpenSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            _isInitializing = true;
            try
            {
                SelectMatchingResolution(SettingsResolutionCombo, _config.Width, _config.Height);
                CustomWidthBox.Text = _config.Width.ToString(CultureInfo.InvariantCulture);
                CustomHeightBox.Text = _config.Height.ToString(CultureInfo.InvariantCulture);

                SettingsWindowedToggle.IsChecked = _config.WindowedMode;
                SettingsRemoveLogosToggle.IsChecked = _config.RemoveLogos;
                SettingsChineseToggle.IsChecked = _config.SwitchChinese;
                SettingsBigLoginToggle.IsChecked = _config.BigLoginFrame;
                SettingsCustomLoginToggle.IsChecked = _config.CustomLoginFrame;

                MsgAmountBox.Text = _config.MsgAmount.ToString(CultureInfo.InvariantCulture);
                // The combo index and the stored ImeType run in opposite directions: a stored 0
                // selects the second item and any other value the first. SaveSettingsBtn_Click
                // maps back, so a stored 2 becomes 1 after a save.
                ImeTypeCombo.SelectedIndex = _config.ImeType == 0 ? 1 : 0;
                SettingsTubiToggle.IsChecked = _config.UseTubi;
                SettingsClimbAutoToggle.IsChecked = _config.ClimbSpeedAuto;
                SettingsTalkRepeatToggle.IsChecked = _config.TalkRepeat;
                SettingsVirtuProtectToggle.IsChecked = _config.UseVirtuProtect;
                // Invariant culture with "0.0#" shows 1 as 1.0 and 1.25 as 1.25, matching the
                // invariant parse used on save.
                ClimbSpeedBox.Text = _config.ClimbSpeed.ToString("0.0#", CultureInfo.InvariantCulture);
                TalkTimeBox.Text = _config.TalkTime.ToString(CultureInfo.InvariantCulture);

                ClientDirBox.Text = _settings.ClientDirectory;
                ServerIpBox.Text = _config.ServerIpAddress;
                ServerPortBox.Text = _config.ServerIpPort.ToString(CultureInfo.InvariantCulture);
                UpdateServerUrlBox.Text = _settings.UpdateServerUrl;
                PreserveConfigToggle.IsChecked = _settings.PreserveConfigOnUpdate;
                AutoCheckUpdateToggle.IsChecked = _settings.AutoCheckUpdateOnStart;
                CloseAfterStartToggle.IsChecked = _settings.CloseLauncherAfterStart;
            }
            finally
            {
                _isInitializing = false;
            }

            SettingsOverlay.Visibility = Visibility.Visible;
        }

        private void CloseSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            SettingsOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the panel whose tab radio is checked. The null check covers a Checked event raised
        /// while InitializeComponent has not yet assigned the panel fields.
        /// </summary>
        private void SettingsTab_Changed(object sender, RoutedEventArgs e)
        {
            if (PanelDisplay is null || PanelGameplay is null || PanelServer is null) return;
            PanelDisplay.Visibility = TabDisplayRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelGameplay.Visibility = TabGameplayRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelServer.Visibility = TabServerRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The preset combo is a shortcut that fills the width and height boxes. Those boxes, which
        /// may also hold a custom size, are what SaveSettingsBtn_Click reads.
        /// </summary>
        private void SettingsResolutionCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            if (SettingsResolutionCombo.SelectedItem is not ResolutionOption option) return;

            CustomWidthBox.Text = option.Width.ToString(CultureInfo.InvariantCulture);
            CustomHeightBox.Text = option.Height.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only the text box changes here; the new directory is checked and stored on save. The
        /// dialog starts in the typed folder when it exists, else in a fixed drive root.
        /// </summary>
        private void BrowseClientDirBtn_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "选择 GardaVan 冒险岛客户端目录（包含 maplestory.exe）",
                InitialDirectory = Directory.Exists(ClientDirBox.Text) ? ClientDirBox.Text : @"D:\"
            };
            if (dialog.ShowDialog(this) == true)
            {
                ClientDirBox.Text = dialog.FolderName;
            }
        }

        /// <summary>
        /// Opens the file in Notepad for hand editing. _config is not reloaded from those edits,
        /// and the next save from the launcher writes its in-memory values through
        /// IniConfigService.Save.
        /// </summary>
        private void OpenConfigIniBtn_Click(object sender, RoutedEventArgs e)
        {
            var configPath = Path.Combine(_settings.ClientDirectory, "config.ini");
            if (!File.Exists(configPath))
            {
                ShowToast("未找到 config.ini");
                return;
            }
            Process.Start(new ProcessStartInfo("notepad.exe", $"\"{configPath}\"") { UseShellExecute = true });
        }

        /// <summary>
        /// Fills only the display and gameplay controls, leaves the server tab alone, and saves
        /// nothing. The boxes are set before SelectMatchingResolution; if the selection changes,
        /// its handler refills them with the chosen preset's size, which differs from 1280 × 720
        /// only when no such preset exists.
        /// </summary>
        private void ResetDefaultsBtn_Click(object sender, RoutedEventArgs e)
        {
            CustomWidthBox.Text = "1280";
            CustomHeightBox.Text = "720";
            SelectMatchingResolution(SettingsResolutionCombo, 1280, 720);
            SettingsWindowedToggle.IsChecked = true;
            SettingsRemoveLogosToggle.IsChecked = true;
            SettingsChineseToggle.IsChecked = true;
            SettingsBigLoginToggle.IsChecked = true;
            SettingsCustomLoginToggle.IsChecked = true;
            MsgAmountBox.Text = "10";
            ImeTypeCombo.SelectedIndex = 0;
            SettingsTubiToggle.IsChecked = true;
            SettingsClimbAutoToggle.IsChecked = false;
            ClimbSpeedBox.Text = "1.0";
            SettingsTalkRepeatToggle.IsChecked = false;
            TalkTimeBox.Text = "2000";
            SettingsVirtuProtectToggle.IsChecked = true;
            ShowToast("已填入推荐默认参数，点击保存即可生效");
        }

        /// <summary>
        /// Validates size, port and directory before changing anything, so a rejected save leaves
        /// both settings and config as they were. Launcher settings are saved first, so the config
        /// write below goes into the newly chosen client directory.
        /// </summary>
        private async void SaveSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Width must be 640–7680 and height 480–4320; text that fails to parse is rejected the
            // same way as an out-of-range value.
            if (!int.TryParse(CustomWidthBox.Text.Trim(), out var width) || width < 640 || width > 7680 ||
                !int.TryParse(CustomHeightBox.Text.Trim(), out var height) || height < 480 || height > 4320)
            {
                MessageBox.Show("请输入有效的分辨率宽高（例如 1920 × 1080 或 1280 × 720）。",
                    "参数错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!int.TryParse(ServerPortBox.Text.Trim(), out var port) || port <= 0 || port > 65535)
            {
                MessageBox.Show("请输入有效的服务器端口号 (1 - 65535)。", "参数错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var clientDir = ClientDirBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(clientDir) || !Directory.Exists(clientDir))
            {
                MessageBox.Show("指定的客户端目录不存在，请重新选择。", "路径无效", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _settings.ClientDirectory = clientDir;
            // A blank URL falls back to a built-in default.
            _settings.UpdateServerUrl = string.IsNullOrWhiteSpace(UpdateServerUrlBox.Text)
                ? LauncherSettings.DefaultUpdateServer
                : UpdateServerUrlBox.Text.Trim();
            _settings.PreserveConfigOnUpdate = PreserveConfigToggle.IsChecked == true;
            _settings.AutoCheckUpdateOnStart = AutoCheckUpdateToggle.IsChecked == true;
            _settings.CloseLauncherAfterStart = CloseAfterStartToggle.IsChecked == true;
            _settings.Save();

            _config.Width = width;
            _config.Height = height;
            _config.WindowedMode = SettingsWindowedToggle.IsChecked == true;
            _config.RemoveLogos = SettingsRemoveLogosToggle.IsChecked == true;
            _config.SwitchChinese = SettingsChineseToggle.IsChecked == true;
            _config.BigLoginFrame = SettingsBigLoginToggle.IsChecked == true;
            _config.CustomLoginFrame = SettingsCustomLoginToggle.IsChecked == true;
            
            // Unparseable numeric fields keep their previous value, while parsed ones are clamped:
            // a message count of 80 becomes 50, a climb speed of 7 becomes 5.0 and a talk time of
            // -5 becomes 0.
            if (int.TryParse(MsgAmountBox.Text.Trim(), out var msgAmount))
                _config.MsgAmount = Math.Clamp(msgAmount, 1, 50);
            _config.ImeType = ImeTypeCombo.SelectedIndex == 1 ? 0 : 1;
            _config.UseTubi = SettingsTubiToggle.IsChecked == true;
            _config.ClimbSpeedAuto = SettingsClimbAutoToggle.IsChecked == true;
            // NumberStyles.Float with the invariant culture accepts 2.5 but rejects 2,5, which
            // leaves the old climb speed in place.
            if (double.TryParse(ClimbSpeedBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var climbSpeed))
                _config.ClimbSpeed = Math.Clamp(climbSpeed, 0.5, 5.0);
            _config.TalkRepeat = SettingsTalkRepeatToggle.IsChecked == true;
            if (int.TryParse(TalkTimeBox.Text.Trim(), out var talkTime))
                _config.TalkTime = Math.Clamp(talkTime, 0, 60000);
            _config.UseVirtuProtect = SettingsVirtuProtectToggle.IsChecked == true;
            // The address is stored as trimmed text with no format check.
            _config.ServerIpAddress = ServerIpBox.Text.Trim();
            _config.ServerIpPort = port;

            SaveConfigSilently("所有设置已保存生效");

            // Reloading re-reads config.ini and the version from the possibly new directory and
            // refreshes the badge, quick controls and play button. If the save above failed, the
            // edited config values are replaced by what the file holds.
            LoadClientState();
            SettingsOverlay.Visibility = Visibility.Collapsed;
            // The status check then uses the newly saved address and port.
            await RefreshServerStatusAsync();
        }

        #endregion

        #region 窗口与通用 UI 操作

        /// <summary>
        /// The window has no system chrome, so the title bar drags it. DragMove is called only
        /// while the left button is held, because it throws otherwise.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private async void ServerStatusBtn_Click(object sender, RoutedEventArgs e)
        {
            await RefreshServerStatusAsync();
        }

        private void OpenFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Directory.Exists(_settings.ClientDirectory))
            {
                // The path is quoted so a directory with spaces is passed as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_settings.ClientDirectory}\"") { UseShellExecute = true });
            }
            else
            {
                ShowToast("客户端目录不存在");
            }
        }

        private void ToggleLogBtn_Click(object sender, RoutedEventArgs e)
        {
            LogOverlay.Visibility = LogOverlay.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void CloseLogBtn_Click(object sender, RoutedEventArgs e)
        {
            LogOverlay.Visibility = Visibility.Collapsed;
        }

        private void ClearLogBtn_Click(object sender, RoutedEventArgs e)
        {
            LogTextBox.Clear();
        }

        private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Touches the text box directly, so it must run on the UI thread; the updater's log
        /// callback is marshalled through the dispatcher for that reason. Each line gets a local
        /// HH:mm:ss stamp, and the box scrolls to show it.
        /// </summary>
        private void AppendLog(string message)
        {
            var line = $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}";
            LogTextBox.AppendText(line);
            LogTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Holds the timer for the toast currently on screen, so a newer toast can stop the older
        /// timer.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _toastTimer;

        /// <summary>
        /// Stopping the previous timer keeps an earlier toast's countdown from hiding a newer
        /// message early. Each call starts a new 2.6 second countdown, and its tick handler stops
        /// that timer and hides the banner.
        /// </summary>
        private void ShowToast(string message)
        {
            ToastText.Text = message;
            ToastBanner.Visibility = Visibility.Visible;

            _toastTimer?.Stop();
            _toastTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2.6)
            };
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer.Stop();
                ToastBanner.Visibility = Visibility.Collapsed;
            };
            _toastTimer.Start();
        }

        #endregion
    }
}
