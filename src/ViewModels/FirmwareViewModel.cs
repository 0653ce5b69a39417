/*
 * Prepares a firmware image, lists candidate target drives and writes the image to the chosen
 * drive, exposing each step's state as bindable properties. The constructor builds the helper
 * services and hands itself to them. InitializeAsync is expected once after construction: it logs
 * diagnostics, offers the udev rule on Linux, starts the USB boot service and then a two-second
 * timer that recomputes the readiness flags and CanFlashUserImage. Log lines and progress values
 * are posted to the UI thread, so helpers may report from background threads. Dispose stops the
 * timer and boot service and cleans up prepared firmware files.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using cydetra.Helpers;
using cydetra.Services;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace cydetra.ViewModels
{
    public partial class FirmwareViewModel : ObservableObject, IDisposable, ILogger
    {
        /// <summary>
        /// Helpers are created once in the constructor and never replaced.
        /// </summary>
        private readonly IFileDialogService _fileDialogService;
        private readonly IDialogService _dialogService;
        private readonly DiskImageWriterService _diskImageWriterService;
        private readonly ProcessManagerHelper _processManagerHelper;
        private readonly RpiBootLibUsbDotNetService _rpiBootService;
        private readonly DriveDetector _driveDetector;
        private readonly FirmwareFileManager _firmwareFileManager;
        private readonly SystemHealthChecker _systemHealthChecker;

        /// <summary>
        /// Target of the flash command; it is cleared after every flash and restored by matching
        /// PhysicalDrivePath on each drive refresh.
        /// </summary>
        [ObservableProperty]
        private DriveInfoViewModel? _selectedDriveForFlashing;

        /// <summary>
        /// Holds either a real image path or a status text such as "Extracting..." or an error
        /// message, so consumers must go through IsFirmwareReady rather than trust a non-empty
        /// value.
        /// </summary>
        [ObservableProperty]
        private string? _finalUserImageToFlashPath;

        [ObservableProperty]
        private bool _isRpiBootProcessRunning;

        [ObservableProperty]
        private bool _isFlashingToDrive;

        [ObservableProperty]
        private bool _isRefreshingDrives;

        [ObservableProperty]
        private double _flashProgressValue;

        [ObservableProperty]
        private bool _isFlashProgressIndeterminate;

        [ObservableProperty]
        private string? _sourceUserFirmwarePath;

        /// <summary>
        /// Set only by RefreshAuxiliaryStatusesAsync, so it can lag the other flags by up to one
        /// timer tick.
        /// </summary>
        [ObservableProperty]
        private bool _canFlashUserImage;

        /// <summary>
        /// These readiness flags are written by the periodic status refresh from
        /// SystemHealthChecker results.
        /// </summary>
        [ObservableProperty]
        private bool _arePermissionsOk;

        [ObservableProperty]
        private bool _areDriversInstalledOk;

        [ObservableProperty]
        private bool _isLimelightMounterOk;

        [ObservableProperty]
        private bool _isInterferingMounterOk;

        [ObservableProperty]
        private bool _isEtcherClosedOk;

        [ObservableProperty]
        private bool _isSelectedImageOk;

        [ObservableProperty]
        private bool _isSelectedDriveOk;

        [ObservableProperty]
        private bool _isPreparingFirmware;

        /// <summary>
        /// Changes are pushed to the drive detector by OnIncludeUsbFlashDrivesChanged, which also
        /// triggers a refresh.
        /// </summary>
        [ObservableProperty]
        private bool _includeUsbFlashDrives;

        /// <summary>
        /// Not an observable property: it is recomputed on every read and hits the file system, so
        /// a status text in FinalUserImageToFlashPath never counts as ready.
        /// </summary>
        public bool IsFirmwareReady => !string.IsNullOrEmpty(FinalUserImageToFlashPath) && File.Exists(FinalUserImageToFlashPath);

        /// <summary>
        /// Keeps the diagnostics banner to at most once per instance.
        /// </summary>
        private bool _hasLoggedEnvironmentDiagnostics;
        private DispatcherTimer? _statusUpdateTimer;
        private bool _disposed = false;

        /// <summary>
        /// Set before prompting, so the Linux prompt is offered at most once per instance even when
        /// installation fails or throws.
        /// </summary>
        private bool _linuxUdevPromptAttempted;

        /// <summary>
        /// Replaced with the whole contents of _logBuilder on each append rather than extended.
        /// </summary>
        [ObservableProperty] private string _operationLog = "";
        [ObservableProperty] private ObservableCollection<DriveInfoViewModel> _selectableDrives = new();

        /// <summary>
        /// Defaults to 1.0 so a zero FlashProgressValue shows an empty bar before the first
        /// progress report.
        /// </summary>
        [ObservableProperty]
        private double _flashProgressMaximum = 1.0;
        private readonly StringBuilder _logBuilder = new StringBuilder();

        public FirmwareViewModel()
        {
            _fileDialogService = new FileDialogService();
            _dialogService = new AvaloniaDialogService();
            _diskImageWriterService = new DiskImageWriterService(this);
            _processManagerHelper = new ProcessManagerHelper(this);
            _rpiBootService = new RpiBootLibUsbDotNetService(this);
            _driveDetector = new DriveDetector(this);
            _firmwareFileManager = new FirmwareFileManager(this, _fileDialogService);
            _systemHealthChecker = new SystemHealthChecker(this, _processManagerHelper);
        }

        /// <summary>
        /// Invoke runs synchronously, so the log is empty when this returns; messages already
        /// posted by AppendToLogInternal but not yet run will still land afterwards.
        /// </summary>
        public void ClearLog()
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                _logBuilder.Clear();
                OperationLog = string.Empty;
            });
        }

        /// <summary>
        /// Order matters: diagnostics first so they head the log, then the udev rule so libusb
        /// access exists before the boot service starts, and only then the status timer.
        /// </summary>
        public async Task InitializeAsync()
        {
            LogEnvironmentDiagnostics();
            LogInternalOnly("Initializing FirmwareViewModel...");

            // First-run setup: the udev rule is what gives non-root access to the
            // boot device on Linux, so offer to install it before any flash attempt.
            await EnsureLinuxUsbBootAccessAsync();

            // Returns as soon as the boot service is started; its running state arrives later
            // through the callback.
            await RunRpiBootToExposeDriveAsync();
            SetupPeriodicStatusChecks();
        }

        /// <summary>
        /// On Linux, prompts (once per session) to install the udev rule that
        /// grants USB boot device access via libusb without root.
        /// </summary>
        private async Task EnsureLinuxUsbBootAccessAsync()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || _linuxUdevPromptAttempted)
            {
                return;
            }
            _linuxUdevPromptAttempted = true;

            try
            {
                // No prompt when the rule already exists.
                if (SystemHealthChecker.IsLinuxUdevRuleInstalled())
                {
                    return;
                }

                LogInfo("First-time setup: enabling USB boot access (a system authorization prompt may appear)...");
                // A false result is only warned about; initialization continues either way.
                bool installed = await _systemHealthChecker.InstallLinuxUdevRuleAsync();
                if (!installed)
                {
                    LogWarning("USB boot access was not enabled. You can enable it any time via 'Install Drivers' -> 'Enable USB Boot Access'.");
                }
            }
            catch (Exception ex)
            {
                LogWarning("USB boot access setup failed: " + ex.Message);
            }
        }

        private void LogEnvironmentDiagnostics()
        {
            if (_hasLoggedEnvironmentDiagnostics)
            {
                return;
            }

            _hasLoggedEnvironmentDiagnostics = true;

            try
            {
                // Each value falls back to a placeholder so one missing piece of information does
                // not abort the banner.
                string osDescription = (RuntimeInformation.OSDescription ?? "Unknown OS").Trim();
                string architecture = RuntimeInformation.ProcessArchitecture.ToString();
                string framework = (RuntimeInformation.FrameworkDescription ?? "Unknown Framework").Trim();
                string clrVersion = Environment.Version.ToString();
                string appVersion = VersionInfo.DisplayVersion;
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory ?? "Unknown";
                var cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
                var uiCulture = System.Globalization.CultureInfo.CurrentUICulture;
                string culture = cultureInfo?.DisplayName ?? "Unknown";
                string cultureName = cultureInfo?.Name ?? "Unknown";
                string uiCultureDisplay = uiCulture?.DisplayName ?? "Unknown";
                string uiCultureName = uiCulture?.Name ?? "Unknown";

                LogInfo("===== Flash Session Diagnostics =====");
                LogInfo("App Version: " + appVersion);
                LogInfo("OS: " + osDescription);
                LogInfo($"Framework: {framework} (CLR {clrVersion})");
                LogInfo($"{culture} ({cultureName}) | UI: {uiCultureDisplay} ({uiCultureName})");
                LogInfo("Base Dir: " + baseDirectory);
                LogInfo("=====================================");
            }
            catch (Exception ex)
            {
                LogWarning("Unable to capture environment diagnostics: " + ex.Message);
            }
        }

        private void SetupPeriodicStatusChecks()
        {
            // DispatcherTimer ticks on the UI thread, so the property setters in the refresh run
            // there and need no marshaling; CheckAll also runs synchronously on that thread every
            // two seconds.
            _statusUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _statusUpdateTimer.Tick += async (s, e) => await RefreshAuxiliaryStatusesAsync();
            _statusUpdateTimer.Start();
            LogInternalOnly("Periodic status update timer started.");
        }

        /// <summary>
        /// Contains no await, so despite its signature it completes synchronously within the timer
        /// tick.
        /// </summary>
        private async Task RefreshAuxiliaryStatusesAsync()
        {
            _systemHealthChecker.CheckAll();

            ArePermissionsOk = _systemHealthChecker.IsAdmin;
            AreDriversInstalledOk = _systemHealthChecker.AreDriversInstalled;
            IsEtcherClosedOk = !_systemHealthChecker.IsEtcherRunning;
            IsInterferingMounterOk = !_systemHealthChecker.AreInterferingMountersRunning;
            // Checks FinalUserImageToFlashPath as given, which may be a status text rather than a
            // path.
            IsSelectedImageOk = _systemHealthChecker.IsImageFile(FinalUserImageToFlashPath);
            IsSelectedDriveOk = SelectedDriveForFlashing != null && !string.IsNullOrEmpty(SelectedDriveForFlashing.PhysicalDrivePath);

            // All six checks must pass; for example, an existing image with no drive selected
            // leaves this false.
            CanFlashUserImage = ArePermissionsOk && AreDriversInstalledOk &&
                                 IsEtcherClosedOk && IsInterferingMounterOk &&
                                 IsSelectedDriveOk && IsSelectedImageOk;
        }

        #region RelayCommands

        [RelayCommand]
        public async Task<bool> InstallLinuxUdevRuleAsync()
        {
            // Returns whatever the health checker reports, so callers can react to a declined or
            // failed install.
            return await _systemHealthChecker.InstallLinuxUdevRuleAsync();
        }

        public async Task InstallDriversAsync()
        {
            await _systemHealthChecker.InstallDriversAsync();
        }

        [RelayCommand]
        public async Task RunRpiBootToExposeDriveAsync()
        {
            // The callback may fire on a non-UI thread, so the flag update is posted to the
            // dispatcher.
            _rpiBootService.Start((isRunning) =>
            {
                Dispatcher.UIThread.Post(() => IsRpiBootProcessRunning = isRunning);
            });
        }

        [RelayCommand]
        public void StopRpiBootProcess()
        {
            _rpiBootService.Stop();
            // Cleared directly instead of waiting for the service callback so the UI reflects the
            // stop at once.
            IsRpiBootProcessRunning = false;
        }

        [RelayCommand]
        public async Task RefreshDrivesAsync()
        {
            // A refresh is skipped while one is running or while flashing; because
            // IsRefreshingDrives is set before the first await, a second call from the UI thread
            // returns here.
            if (_isRefreshingDrives || _isFlashingToDrive)
            {
                return;
            }

            IsRefreshingDrives = true;
            try
            {
                // Captured before the await so the previous selection can be found again in the
                // new list.
                string? currentSelectedPath = SelectedDriveForFlashing?.PhysicalDrivePath;
                var drives = await _driveDetector.RefreshDrivesAsync();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SelectableDrives.Clear();
                    foreach (var drive in drives)
                    {
                        SelectableDrives.Add(drive);
                    }

                    // Restores the selection by path equality; it becomes null when no listed
                    // drive has that path.
                    SelectedDriveForFlashing = drives.FirstOrDefault(d =>
                        d.PhysicalDrivePath == currentSelectedPath);
                });
            }
            catch (Exception ex)
            {
                LogError($"Drive refresh failed: {ex.Message}");
            }
            finally
            {
                // Reset in finally so a failed detection does not leave the refresh guard stuck.
                IsRefreshingDrives = false;
            }
        }

        [RelayCommand]
        public async Task BrowseAndPrepareUserFirmwareAsync(Avalonia.Visual visualContext)
        {
            // A null visual context returns before any state changes.
            if (visualContext == null)
            {
                return;
            }

            IsPreparingFirmware = true;
            string userSelectedFileExtension = Path.GetExtension(_firmwareFileManager.SourceFirmwarePath ?? string.Empty);
            // Placeholder shown while preparing; IsFirmwareReady stays false meanwhile because it
            // is not an existing file.
            FinalUserImageToFlashPath = "Extracting...";

            bool success = await _firmwareFileManager.BrowseAndPrepareFirmwareAsync(visualContext);

            // The source path is copied whether or not preparation succeeded, so the UI shows what
            // the user picked.
            SourceUserFirmwarePath = _firmwareFileManager.SourceFirmwarePath;
            if (success)
            {
                FinalUserImageToFlashPath = _firmwareFileManager.FinalImagePath;
            }
            else
            {
                // On failure the image field carries the manager's error text, or a fallback when
                // there is none.
                FinalUserImageToFlashPath = _firmwareFileManager.ErrorMessage ?? "No .img file prepared...";
                if (!string.IsNullOrEmpty(_firmwareFileManager.ErrorMessage))
                {
                    LogError(_firmwareFileManager.ErrorMessage);
                }
            }

            IsPreparingFirmware = false;
        }

        [RelayCommand]
        public async Task FlashUserImageToSelectedDriveAsync()
        {
            // Silently ignored when there is no drive or no existing image file.
            if (SelectedDriveForFlashing == null || !IsFirmwareReady)
            {
                return;
            }

            string? targetPhysicalDrivePath = SelectedDriveForFlashing.PhysicalDrivePath;

            if (string.IsNullOrEmpty(targetPhysicalDrivePath))
            {
                LogError("Cannot flash: Physical drive path is unknown.");
                return;
            }

            // IsFlashingToDrive also blocks drive refreshes for the duration of the write.
            IsFlashingToDrive = true;
            // macOS starts with an indeterminate indicator until the first bytes are written.
            IsFlashProgressIndeterminate = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

            // Passed CancellationToken.None, so once started the write cannot be cancelled from
            // here.
            bool flashSuccess = await _diskImageWriterService.FlashImageAsync(
                targetPhysicalDrivePath,
                FinalUserImageToFlashPath,
                SelectedDriveForFlashing.Name,
                false,
                true,
                CancellationToken.None);

            // Busy flags are reset before the result dialog so the UI is usable while it is shown.
            IsFlashingToDrive = false;
            IsFlashProgressIndeterminate = false;

            if (flashSuccess)
            {
                LogInfo("Flashing completed successfully!");
                await _dialogService.ShowMessageAsync("Success", "OS flashed successfully.", true);
            }
            else
            {
                LogError("Flashing failed. Check the log for details.");
                await _dialogService.ShowMessageAsync("Failed", "OS flashing operation failed.", false);
            }

            // The list and selection are cleared before refreshing so entries from before the
            // write disappear immediately.
            SelectableDrives.Clear();
            SelectedDriveForFlashing = null;
            await RefreshDrivesAsync();
        }

        #endregion

        #region CanExecute Methods

        /// <summary>
        /// Requires a drive with a known physical path, an existing image and neither a flash nor a
        /// refresh in progress.
        /// </summary>
        private bool CanFlash()
        {
            return SelectedDriveForFlashing != null &&
                   !string.IsNullOrEmpty(SelectedDriveForFlashing.PhysicalDrivePath) &&
                   IsFirmwareReady &&
                   !_isFlashingToDrive &&
                   !_isRefreshingDrives;
        }

        #endregion

        #region ILogger Implementation

        /// <summary>
        /// Every level formats a local HH:mm:ss timestamp and a level tag, e.g. "[14:03:27] INFO:
        /// ...", then appends via AppendToLogInternal.
        /// </summary>
        public void LogInfo(string message)
        {
            AppendToLogInternal($"[{DateTime.Now:HH:mm:ss}] INFO: {message}");
        }

        public void LogWarning(string message)
        {
            AppendToLogInternal($"[{DateTime.Now:HH:mm:ss}] WARN: {message}");
        }

        public void LogError(string message, Exception? ex = null)
        {
            AppendToLogInternal($"[{DateTime.Now:HH:mm:ss}] ERROR: {message}");
        }

        public void LogDebug(string message)
        {
            AppendToLogInternal($"[{DateTime.Now:HH:mm:ss}] DEBUG: {message}");
        }

        public void LogInternalOnly(string message)
        {
            // Suppress internal/periodic logs from being written to the GUI OperationLog
        }

        #endregion

        /// <summary>
        /// Reports with totalBytes of zero or less are ignored; otherwise the bar uses raw byte
        /// counts, e.g. 536870912 of 2147483648 bytes sets the maximum to 2147483648 and the value
        /// to 536870912, a quarter-full bar.
        /// </summary>
        public void UpdateFlashProgress(long bytesWritten, long totalBytes)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (totalBytes > 0)
                {
                    // First byte written while the bar is indeterminate -> show real progress.
                    if (bytesWritten > 0 && IsFlashProgressIndeterminate)
                    {
                        IsFlashProgressIndeterminate = false;
                    }
                    FlashProgressMaximum = totalBytes;
                    FlashProgressValue = bytesWritten;
                }
            });
        }

        /// <summary>
        /// Posted rather than invoked so background callers never block; the full text is rebuilt
        /// on each line, so the cost grows with the log length.
        /// </summary>
        private void AppendToLogInternal(string formattedMessage)
        {
            Dispatcher.UIThread.Post(() =>
            {
                _logBuilder.AppendLine(formattedMessage);
                OperationLog = _logBuilder.ToString();
            });
        }

        /// <summary>
        /// Guarded by _disposed so repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            _logBuilder.Clear();
            _statusUpdateTimer?.Stop();
            _rpiBootService?.Dispose();
            _firmwareFileManager.Cleanup();

            _disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Generated property-change hook: the detector is updated before the refresh so the new
        /// filter applies; the refresh is fire-and-forget and is skipped if a refresh or flash is
        /// running, leaving the setting for the next refresh.
        /// </summary>
        partial void OnIncludeUsbFlashDrivesChanged(bool value)
        {
            _driveDetector.IncludeUsbFlashDrives = value;
            LogInfo(value
                ? "USB flash drives enabled as flash targets. Double-check the selected device: everything on it will be erased."
                : "USB flash drives hidden; only Systemcore devices are listed.");
            _ = RefreshDrivesAsync();
        }

    }
}
