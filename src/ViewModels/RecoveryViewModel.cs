/*
 * Runs a recovery screen with two independent features: a serial debug console for a running
 * device, and a bootloader EEPROM write sent to a module in USB boot mode. While the tab is shown,
 * a two-second timer polls USB and serial ports and sets the detection text and the boot-mode
 * flag. That flag, the payload check and the running state together gate the write command. The
 * write builds a boot.conf from a template, prepares a temp payload folder, and pauses the
 * firmware view model's own USB boot loop if it is running. It then starts the boot service, whose
 * metadata and completion events post results back to the UI thread. Console output and log lines
 * build up in StringBuilders that are republished whole to bound string properties.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using cydetra.Helpers;
using cydetra.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace cydetra.ViewModels
{
    /// <summary>
    /// Recovery tab: the Systemcore's serial debug console, and CM5 bootloader/EEPROM recovery.
    /// Recovery drives a second rpiboot USB endpoint that sends recovery.bin and a prepared EEPROM image.
    /// </summary>
    public partial class RecoveryViewModel : ObservableObject, ILogger, IDisposable
    {
        /// <summary>
        /// Optional view model whose USB boot loop this view pauses and later restarts; when it is
        /// null, every pause and resume step is skipped.
        /// </summary>
        private readonly FirmwareViewModel? _firmwareVm;

        /// <summary>
        /// Its OutputReceived and Disconnected events are subscribed in the constructor and posted
        /// to the UI thread, because they update bound properties.
        /// </summary>
        private readonly SystemcoreSerialConsole _console = new();
        /// <summary>
        /// Backing text for ConsoleOutput; AppendConsole caps its length so the bound string stays
        /// bounded.
        /// </summary>
        private readonly StringBuilder _consoleBuilder = new();
        /// <summary>
        /// Configured once for the EEPROM recovery payload; each write points it at a freshly built
        /// folder through PayloadDirectoryOverride.
        /// </summary>
        private readonly RpiBootLibUsbDotNetService _recoveryBootService;
        /// <summary>
        /// Backing text for RecoveryLog; it is only touched inside UI-thread posts from
        /// AppendRecoveryLog and from ClearRecoveryLog.
        /// </summary>
        private readonly StringBuilder _recoveryLogBuilder = new();

        /// <summary>
        /// DetectAsync assigns one of these three brushes for each detection state: ready, wrong
        /// device or not writable, and idle or failed.
        /// </summary>
        private static readonly IBrush ReadyBrush = new SolidColorBrush(Color.Parse("#63ab1d"));
        private static readonly IBrush BusyBrush = new SolidColorBrush(Color.Parse("#e0a800"));
        private static readonly IBrush IdleBrush = new SolidColorBrush(Color.Parse("#787878"));

        /// <summary>
        /// Matches one whole BOOT_ORDER assignment line, allowing leading whitespace and spaces
        /// around the equals sign; Multiline makes ^ and $ work per line, so "  BOOT_ORDER =
        /// 0xf2461" is matched in full and the rest of the template is kept.
        /// </summary>
        private static readonly Regex BootOrderLineRegex = new(@"^\s*BOOT_ORDER\s*=.*$", RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>USB product id of a CM5 (BCM2712) in USB boot mode.</summary>
        private const int Cm5UsbBootPid = 0x2712;

        /// <summary>Row height of the serial console: a full grid row while it is shown, collapsed to 0 otherwise.</summary>
        public GridLength ConsoleRowHeight => IsConsoleVisible
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);

        /// <summary>
        /// Five presses, each within two seconds of the previous one, toggle the serial console.
        /// </summary>
        public void RegisterDebugKeyPress()
        {
            // Trace: presses at 0.0, 1.5, 3.0, 4.0 and 5.9 seconds count 1 to 5 and toggle, while
            // a press 2.1 seconds after the previous one resets the count, so it becomes 1; the
            // initial MinValue makes the very first press start a fresh burst.
            var now = DateTime.UtcNow;
            if ((now - _lastDebugKeyPressUtc).TotalSeconds > 2)
                _debugKeyPresses = 0;
            _lastDebugKeyPressUtc = now;

            // The count is reset on toggle, so hiding the console again needs another five quick
            // presses; showing it also refreshes the port list.
            if (++_debugKeyPresses >= 5)
            {
                _debugKeyPresses = 0;
                IsConsoleVisible = !IsConsoleVisible;
                if (IsConsoleVisible)
                    RefreshSerialPorts();
            }
        }

        [ObservableProperty] private ObservableCollection<SerialPortInfo> _serialPorts = new();
        [ObservableProperty] private SerialPortInfo? _selectedSerialPort;
        [ObservableProperty] private bool _isConsoleConnected;
        [ObservableProperty] private string _consoleStatus = "Not connected";
        [ObservableProperty] private string _consoleOutput = "";
        [ObservableProperty] private string _commandInput = "";
        /// <summary>
        /// Changing visibility also raises PropertyChanged for ConsoleRowHeight, so the grid row
        /// expands or collapses with it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ConsoleRowHeight))]
        private bool _isConsoleVisible;
        private int _debugKeyPresses;
        private DateTime _lastDebugKeyPressUtc = DateTime.MinValue;

        /// <summary>
        /// CanWriteBootloader reads this field and _isRecoveryRunning, so both notify it;
        /// IsRecoveryPayloadAvailable is fixed at construction and needs no notification.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanWriteBootloader))]
        private bool _isCm5InUsbBootMode;
        [ObservableProperty] private string _detectionText = "Looking for devices in flash mode...";
        [ObservableProperty] private IBrush _detectionColor = IdleBrush;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanWriteBootloader))]
        private bool _isRecoveryRunning;
        [ObservableProperty] private string _recoveryStatus = "Idle";
        [ObservableProperty] private string _recoveryLog = "";

        /// <summary>
        /// Each Value is inserted verbatim after "BOOT_ORDER=" in the generated boot.conf.
        /// </summary>
        public ObservableCollection<BootOrderOption> BootOrderOptions { get; } = new()
        {
            new BootOrderOption { Label = "eMMC, then USB", Value = "0xf41" },
            new BootOrderOption { Label = "USB only", Value = "0xf4" },
        };
        /// <summary>
        /// The constructor selects the first option; WriteBootloaderAsync returns without doing
        /// anything if this is null.
        /// </summary>
        [ObservableProperty] private BootOrderOption? _selectedBootOrder;

        /// <summary>
        /// Source payload folder beside the executable; it is only read, and prepared images are
        /// written to a temp folder instead.
        /// </summary>
        private readonly string _payloadDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rpiboot_files", "recovery5");
        /// <summary>
        /// Stops a repeated OnTabShown from redoing the pause and timer setup; OnTabHidden clears
        /// it.
        /// </summary>
        private bool _tabShown;

        /// <summary>True when the bundled bootcode5.bin + EEPROM image and its signature exist.</summary>
        public bool IsRecoveryPayloadAvailable { get; }
        /// <summary>
        /// Either a sentence with the bundled build date, or the missing file names plus the folder
        /// they were expected in.
        /// </summary>
        public string RecoveryPayloadSummary { get; }
        /// <summary>Build date (YYYY-MM-DD) of the bundled bootloader release, from its BUILD_TIMESTAMP.</summary>
        public string BundledBootloaderBuild { get; }

        /// <summary>
        /// Not observable itself; change notifications come from the two fields marked with
        /// NotifyPropertyChangedFor.
        /// </summary>
        public bool CanWriteBootloader =>
            IsCm5InUsbBootMode && !IsRecoveryRunning && IsRecoveryPayloadAvailable;

        public RecoveryViewModel()
            : this(null)
        {
        }

        public RecoveryViewModel(FirmwareViewModel? firmwareVm)
        {
            _firmwareVm = firmwareVm;
            // These two handlers are detached in Dispose before the service is stopped.
            _recoveryBootService = new RpiBootLibUsbDotNetService(this)
            {
                Payload = RpiBootPayload.EepromRecovery
            };
            _recoveryBootService.FileServerCompleted += OnRecoveryFileServerCompleted;
            _recoveryBootService.MetadataReceived += OnRecoveryMetadata;

            _console.OutputReceived += text => Dispatcher.UIThread.Post(() => AppendConsole(text));
            // A console-side disconnect clears the connected flag, which also lets DetectAsync
            // resume replacing the port list.
            _console.Disconnected += reason => Dispatcher.UIThread.Post(() =>
            {
                IsConsoleConnected = false;
                ConsoleStatus = "Disconnected: " + reason;
                AppendConsole($"\n[console closed: {reason}]\n");
            });

            // All three files are required; boot.conf and config.txt in the same folder are
            // optional and handled at write time.
            var requiredPayloadFiles = new[] { "bootcode5.bin", "pieeprom.bin", "pieeprom.sig" };
            var missingPayloadFiles = requiredPayloadFiles.Where(f => !File.Exists(Path.Combine(_payloadDir, f))).ToList();
            IsRecoveryPayloadAvailable = missingPayloadFiles.Count == 0;
            BundledBootloaderBuild = IsRecoveryPayloadAvailable ? ReadBundledBuildDate() : "unknown";
            RecoveryPayloadSummary = IsRecoveryPayloadAvailable
                ? $"Bundled bootloader release: {BundledBootloaderBuild}."
                : $"Recovery payload missing: {string.Join(", ", missingPayloadFiles)} (expected in {_payloadDir})";

            // Default boot order is the first option.
            SelectedBootOrder = BootOrderOptions[0];

            // Skip serial port enumeration under the Avalonia XAML previewer.
            if (!Avalonia.Controls.Design.IsDesignMode)
                RefreshSerialPorts();
        }


        /// <summary>
        /// Finds "BUILD_TIMESTAMP=" in the raw image bytes and reads up to a NUL, a newline or the
        /// end. It parses that text as Unix seconds and formats the date as UTC yyyy-MM-dd, so
        /// "BUILD_TIMESTAMP=86400" followed by a NUL gives "1970-01-02". A read error, a missing
        /// key, non-numeric text or out-of-range seconds all yield "unknown build".
        /// </summary>
        private string ReadBundledBuildDate()
        {
            try
            {
                var image = File.ReadAllBytes(Path.Combine(_payloadDir, "pieeprom.bin"));
                var key = Encoding.ASCII.GetBytes("BUILD_TIMESTAMP=");
                var at = IndexOf(image, key);
                if (at < 0) return "unknown build";
                // The scan starts at the key itself; the key holds no NUL or newline, so end
                // always passes it, and the value length is end minus the match offset minus the
                // key length.
                int end = at;
                while (end < image.Length && image[end] != 0 && image[end] != '\n') end++;
                var ascii = Encoding.ASCII.GetString(image, at + key.Length, end - at - key.Length);
                return long.TryParse(ascii, out var seconds)
                    ? DateTimeOffset.FromUnixTimeSeconds(seconds).ToString("yyyy-MM-dd")
                    : "unknown build";
            }
            catch { return "unknown build"; }
        }

        /// <summary>
        /// Plain byte-by-byte search returning the first match offset or -1; a needle longer than
        /// the haystack returns -1 and an empty needle returns 0.
        /// </summary>
        private static int IndexOf(byte[] haystack, byte[] needle)
        {
            for (int i = 0; i <= haystack.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        /// <summary>Called when the Recovery tab is shown: begin periodic USB detection.</summary>
        public void OnTabShown()
        {
            LogDebug("Recovery view attached.");
            if (_tabShown) return;
            _tabShown = true;
            // Pause the Flash OS tab's USB boot loop so it does not compete with bootloader writes.
            if (_firmwareVm?.IsRpiBootProcessRunning == true && !IsRecoveryRunning && !_pausedFlashTabLoop)
            {
                _pausedFlashTabLoop = true;
                LogInfo("Paused the Flash OS tab's USB boot loop so the Systemcore stays in USB boot mode for bootloader writes.");
                _ = Task.Run(() => _firmwareVm.StopRpiBootProcess());
            }
            // The timer is created once and restarted on later shows; the direct DetectAsync call
            // updates the status at once instead of after the first two-second tick.
            RefreshSerialPorts();
            if (_detectTimer == null)
            {
                _detectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _detectTimer.Tick += async (_, _) => await DetectAsync();
            }
            _detectTimer.Start();
            _ = DetectAsync();
        }

        /// <summary>
        /// Set whenever this view stops the other loop, on tab show or before a write, and cleared
        /// when the loop is handed back.
        /// </summary>
        private bool _pausedFlashTabLoop;

        public void OnTabHidden()
        {
            LogDebug("Recovery view detached.");
            // Polling stops, but a write already running continues, and the loop is not handed
            // back until no write is running.
            _tabShown = false;
            _detectTimer?.Stop();
            // Hand the USB boot loop back to the Flash OS tab if we took it over and are not recovering.
            if (_pausedFlashTabLoop && !IsRecoveryRunning && _firmwareVm != null)
            {
                _pausedFlashTabLoop = false;
                _ = _firmwareVm.RunRpiBootToExposeDriveAsync();
            }
        }

        private DispatcherTimer? _detectTimer;
        private bool _detectBusy;

        /// <summary>
        /// Called from the UI thread, with both probes on the thread pool; the busy flag drops a
        /// tick that arrives while an earlier probe is still running, and a PID of 0 is taken as no
        /// device.
        /// </summary>
        private async Task DetectAsync()
        {
            if (_detectBusy) return;
            _detectBusy = true;
            try
            {
                var cm5Pid = await Task.Run(RpiBootLibUsbDotNetService.ProbeUsbBootDevicePid);
                var ports = await Task.Run(SystemcoreSerialConsole.FindPorts);
                var systemcorePort = ports.Any(p => p.IsSystemcore);

                // While connected, the port list is left alone so the open port stays in the list
                // and stays selected.
                if (!IsConsoleConnected)
                    ApplyPortList(ports);

                // Order of cases: a write in progress keeps the writing text and only tracks the
                // PID, then a matching PID is writable, then any other PID is named but not
                // writable, then a flagged serial port, then nothing.
                if (IsRecoveryRunning)
                {
                    IsCm5InUsbBootMode = cm5Pid == Cm5UsbBootPid;
                    DetectionColor = ReadyBrush;
                    DetectionText = "CM5 connected in flash mode. Writing bootloader...";
                }
                else if (cm5Pid == Cm5UsbBootPid)
                {
                    IsCm5InUsbBootMode = true;
                    DetectionColor = ReadyBrush;
                    DetectionText = "CM5 connected in flash mode. Ready to write.";
                }
                else if (cm5Pid != 0)
                {
                    IsCm5InUsbBootMode = false;
                    DetectionColor = BusyBrush;
                    DetectionText = $"{_recoveryBootService.GetProductName(cm5Pid)} connected in flash mode. Bootloader writing supports CM5 only.";
                }
                else if (systemcorePort)
                {
                    IsCm5InUsbBootMode = false;
                    DetectionColor = BusyBrush;
                    DetectionText = "Systemcore connected, but running the flash-drive gadget. Power-cycle it in flash mode to write the bootloader.";
                }
                else
                {
                    IsCm5InUsbBootMode = false;
                    DetectionColor = IdleBrush;
                    DetectionText = "No devices connected in flash mode.";
                }
            }
            catch (Exception ex)
            {
                // Any probe failure clears the boot-mode flag, which also disables the write
                // command.
                IsCm5InUsbBootMode = false;
                DetectionColor = IdleBrush;
                DetectionText = "USB detection failed: " + ex.Message;
            }
            finally
            {
                _detectBusy = false;
            }
        }

        // --- serial console ---

        [RelayCommand]
        public void RefreshSerialPorts() => ApplyPortList(SystemcoreSerialConsole.FindPorts());

        /// <summary>
        /// Ports are compared as a name-plus-flag sequence, so a poll that finds the same list
        /// returns early without rebuilding the collection or touching the selection.
        /// </summary>
        private void ApplyPortList(List<SerialPortInfo> ports)
        {
            var current = SelectedSerialPort?.PortName;
            if (SerialPorts.Select(p => p.PortName + "|" + p.IsSystemcore).SequenceEqual(
                    ports.Select(p => p.PortName + "|" + p.IsSystemcore)))
                return;

            SerialPorts.Clear();
            foreach (var p in ports) SerialPorts.Add(p);

            // Keeps the previously selected port name if still present, otherwise the first
            // flagged port, otherwise the first port, otherwise null.
            SelectedSerialPort = ports.FirstOrDefault(p => p.PortName == current)
                ?? ports.FirstOrDefault(p => p.IsSystemcore)
                ?? ports.FirstOrDefault();

            // The status text is only rewritten while disconnected, so it does not overwrite the
            // connected message.
            if (!IsConsoleConnected)
            {
                var systemcores = ports.Count(p => p.IsSystemcore);
                ConsoleStatus = systemcores > 0
                    ? "Systemcore console found on " + ports.First(p => p.IsSystemcore).PortName
                    : ports.Count > 0 ? "No Systemcore console detected. It exists only while the flash-drive gadget is running (Flash OS tab)."
                                      : "No serial ports found";
            }
        }

        [RelayCommand]
        public async Task ToggleConsoleConnectionAsync()
        {
            if (IsConsoleConnected)
            {
                // Disconnect and connect run on the thread pool so a slow port does not block the
                // UI thread.
                await Task.Run(() => _console.Disconnect());
                IsConsoleConnected = false;
                ConsoleStatus = "Disconnected";
                AppendConsole("\n[disconnected]\n");
                return;
            }
            var port = SelectedSerialPort;
            if (port == null)
            {
                ConsoleStatus = "Select a serial port first";
                return;
            }
            try
            {
                await Task.Run(() => _console.Connect(port.PortName));
                IsConsoleConnected = true;
                ConsoleStatus = "Connected to " + port.PortName + " @ 115200";
                AppendConsole("[connected to " + port.PortName + "]\n");
                await Task.Delay(300); // let the serial getty repaint its login prompt
                // A bare newline asks the remote shell to print a fresh prompt before the width
                // command is sent.
                _console.SendRaw("\n");
                await Task.Delay(400);
                // Terminal width hint; harmless if it fails.
                _console.SendLine("stty cols 220 2>/dev/null");
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denial gets its own message, with a group-membership hint on Linux and an
                // in-use hint on other systems.
                IsConsoleConnected = false;
                ConsoleStatus = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                    ? "Permission denied opening " + port.PortName + ". Add your user to the 'dialout' group (sudo usermod -aG dialout $USER) and log in again."
                    : $"Could not open {port.PortName}: {ex.Message} (in use by another program?)";
            }
            catch (Exception ex)
            {
                IsConsoleConnected = false;
                ConsoleStatus = "Could not open " + port.PortName + ": " + ex.Message;
            }
        }

        [RelayCommand]
        public void SendCommand()
        {
            // The input box is cleared before sending, whatever the outcome of the send.
            var cmd = CommandInput;
            CommandInput = "";
            SendToConsole(cmd);
        }

        /// <summary>
        /// Each canned command's output comes back through OutputReceived like any typed command.
        /// </summary>
        [RelayCommand]
        public void SendKernelLog() => SendToConsole("dmesg | tail -n 150");

        [RelayCommand]
        public void SendStorageInfo() =>
            SendToConsole("cat /proc/partitions; echo; ls -l /dev/mmcblk* 2>&1; echo; fdisk -l /dev/mmcblk0 2>&1 | head -n 25");

        [RelayCommand]
        public void SendGadgetLog() =>
            SendToConsole("systemctl status systemd-mass-storage-gadget --no-pager -l 2>&1 | head -n 25; echo; journalctl -b --no-pager 2>&1 | tail -n 60");

        /// <summary>
        /// For each MMC device folder, prints each listed sysfs attribute that exists, then the
        /// last matching kernel log lines.
        /// </summary>
        [RelayCommand]
        public void SendEmmcStatus() =>
            SendToConsole("for d in /sys/class/mmc_host/mmc*/mmc*; do [ -d \"$d\" ] || continue; echo \"== $d\"; " +
                          "for f in type name manfid serial date fwrev life_time pre_eol_info; do [ -f $d/$f ] && printf '%s: %s\\n' $f \"$(cat $d/$f)\"; done; done; " +
                          "echo; dmesg | grep -iE 'mmc0|sdhci|emmc' | tail -n 40");

        /// <summary>Bootloader version/config as the running system sees it (vcgencmd).</summary>
        [RelayCommand]
        public void SendBootloaderInfo() => SendToConsole("vcgencmd bootloader_version 2>&1; echo; vcgencmd bootloader_config 2>&1");

        [RelayCommand]
        public void SendInterrupt()
        {
            // Sends the Ctrl+C character raw without a newline, to interrupt the remote foreground
            // command.
            if (!IsConsoleConnected) return;
            try { _console.SendRaw("\x03"); } catch (Exception ex) { AppendConsole($"[send failed: {ex.Message}]\n"); }
        }

        [RelayCommand]
        public void ClearConsole()
        {
            _consoleBuilder.Clear();
            ConsoleOutput = "";
        }

        private void SendToConsole(string cmd)
        {
            // When not connected, only the status line changes; send failures are shown in the
            // console output instead of being thrown.
            if (!IsConsoleConnected) { ConsoleStatus = "Not connected"; return; }
            try { _console.SendLine(cmd); } catch (Exception ex) { AppendConsole($"[send failed: {ex.Message}]\n"); }
        }

        private void AppendConsole(string text)
        {
            _consoleBuilder.Append(text);
            // Trimming uses a gap: past 1,200,000 characters it keeps the newest 1,000,000, so
            // 1,200,050 drops 200,050 and the next trim waits for another 200,000 characters.
            if (_consoleBuilder.Length > 1_200_000)
                _consoleBuilder.Remove(0, _consoleBuilder.Length - 1_000_000);
            ConsoleOutput = _consoleBuilder.ToString();
        }

        // --- bootloader / EEPROM recovery ---

        [RelayCommand]
        public async Task WriteBootloaderAsync()
        {
            // The command declares no CanExecute, so this guard is what enforces the write
            // conditions.
            if (!CanWriteBootloader || SelectedBootOrder == null) return;

            // Full boot.conf = stock template with its BOOT_ORDER line replaced, or appended if absent.
            var template = File.Exists(Path.Combine(_payloadDir, "boot.conf"))
                ? File.ReadAllText(Path.Combine(_payloadDir, "boot.conf")).Replace("\r\n", "\n")
                : "[all]\nBOOT_UART=0\nBOOT_ORDER=0xf2461\n";
            // Only the first BOOT_ORDER line is replaced; the built-in template with "USB only"
            // becomes "[all]\nBOOT_UART=0\nBOOT_ORDER=0xf4\n", and a template without the key gets
            // the line appended. Line endings are normalized to \n first so the output uses a
            // single line ending.
            var config = BootOrderLineRegex.IsMatch(template)
                ? BootOrderLineRegex.Replace(template, "BOOT_ORDER=" + SelectedBootOrder.Value, 1)
                : template.TrimEnd('\n') + "\nBOOT_ORDER=" + SelectedBootOrder.Value + "\n";
            // Covers a replaced BOOT_ORDER line that was the template's last line with no final
            // newline.
            if (!config.EndsWith("\n")) config += "\n";

            ClearRecoveryLog();
            RecoveryStatus = "Preparing EEPROM image...";
            try
            {
                // Built on the thread pool; any file or image error stops here, before any USB
                // activity starts.
                var payloadDir = await Task.Run(() => BuildRecoveryPayload(config));
                _recoveryBootService.PayloadDirectoryOverride = payloadDir;
            }
            catch (Exception ex)
            {
                RecoveryStatus = "Could not prepare the EEPROM image: " + ex.Message;
                LogError("EEPROM image preparation failed: " + ex.Message);
                return;
            }

            // Stop anything already running on the rpiboot endpoint before a second device appears.
            if (_firmwareVm?.IsRpiBootProcessRunning == true)
            {
                // Unlike on tab show, this stop is awaited so the other loop is down before the
                // service starts, and the flag lets OnTabHidden restart it later.
                _pausedFlashTabLoop = true;
                await Task.Run(() => _firmwareVm.StopRpiBootProcess());
            }
            // Cleared so the completion handler can tell whether this run reported a result.
            _lastEepromUpdateResult = null;

            LogInfo("===== CM5 bootloader EEPROM write =====");
            LogInfo($"Boot order: {SelectedBootOrder.Value} ({SelectedBootOrder.Label})");
            LogInfo("Bootloader release: " + BundledBootloaderBuild);
            LogInfo("Settings to be written:\n" + config.TrimEnd());

            // IsRecoveryRunning is set only from the service's running callback, posted to the UI
            // thread, so CanWriteBootloader turns false once the service reports that it is
            // running.
            _recoveryBootService.Start(running => Dispatcher.UIThread.Post(() =>
            {
                IsRecoveryRunning = running;
                if (running)
                    RecoveryStatus = "Sending recovery.bin and the EEPROM image to the CM5...";
            }));
        }

        [RelayCommand]
        public async Task StopEepromWriteAsync()
        {
            // Does nothing when neither this view nor the service considers a write running.
            if (!IsRecoveryRunning && !_recoveryBootService.IsRunning) return;
            RecoveryStatus = "Stopping...";
            await Task.Run(() => _recoveryBootService.Stop());
            IsRecoveryRunning = false;
            RecoveryStatus = "Stopped.";
        }

        /// <summary>
        /// Runs off the UI thread. The folder is deleted and recreated each time, so no file from
        /// an earlier write is served. The signature is made from the modified image, so the image
        /// must be built before it, and boot.conf is written alongside as plain text.
        /// </summary>
        private string BuildRecoveryPayload(string config)
        {
            var image = EepromImage.WithBootConfig(File.ReadAllBytes(Path.Combine(_payloadDir, "pieeprom.bin")), config);
            var dir = Path.Combine(Path.GetTempPath(), "limelight_eeprom_payload");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(_payloadDir, "bootcode5.bin"), Path.Combine(dir, "bootcode5.bin"));
            if (File.Exists(Path.Combine(_payloadDir, "config.txt")))
                File.Copy(Path.Combine(_payloadDir, "config.txt"), Path.Combine(dir, "config.txt"));
            File.WriteAllBytes(Path.Combine(dir, "pieeprom.bin"), image);
            File.WriteAllText(Path.Combine(dir, "pieeprom.sig"), EepromImage.MakeSignature(image));
            File.WriteAllText(Path.Combine(dir, "boot.conf"), config);
            return dir;
        }

        private string? _lastEepromUpdateResult;

        private void OnRecoveryMetadata(string key, string value)
        {
            // Metadata from the service is applied on the UI thread; any key other than the four
            // below is ignored.
            Dispatcher.UIThread.Post(() =>
            {
                switch (key)
                {
                    case "EEPROM_UPDATE":
                        _lastEepromUpdateResult = value;
                        // Only "success", in any letter case, counts as success; any other value
                        // is reported as a failure.
                        var success = value.Equals("success", StringComparison.OrdinalIgnoreCase);
                        var bootOrder = SelectedBootOrder != null ? SelectedBootOrder.Value + " (" + SelectedBootOrder.Label + ")" : "";
                        RecoveryStatus = success
                            ? "Bootloader written. CM5 reports EEPROM_UPDATE = success. Boot order is now " + bootOrder + ". The module reboots into USB boot mode."
                            : "Bootloader write FAILED: CM5 reports EEPROM_UPDATE = " + value + ".";
                        if (success) LogInfo("CM5 reports EEPROM_UPDATE = success. Boot order now " + bootOrder + ".");
                        else LogError("CM5 reports EEPROM_UPDATE = " + value + ". Check the EEPROM write-protect and try again.");
                        break;
                    case "USER_BOARDREV":
                        LogInfo("CM5 board revision: " + value);
                        break;
                    case "USER_SERIAL_NUM":
                        LogInfo("CM5 serial: " + value);
                        break;
                    case "EEPROM_HASH":
                        LogInfo("EEPROM image hash: " + value);
                        break;
                }
            });
        }

        private void OnRecoveryFileServerCompleted()
        {
            // Warns when no EEPROM_UPDATE arrived, then always stops the service and clears the
            // running flag, which re-enables the write command once a module is detected again.
            Dispatcher.UIThread.Post(async () =>
            {
                if (_lastEepromUpdateResult == null)
                {
                    RecoveryStatus = "EEPROM image sent; the CM5 did not report a result. Green ACT LED blinking rapidly = success.";
                    LogWarning("recovery.bin finished without reporting EEPROM_UPDATE. Judge by the ACT LED: rapid blink = success, slow pattern = failure.");
                }
                await Task.Run(() => _recoveryBootService.Stop());
                IsRecoveryRunning = false;
            });
        }

        [RelayCommand]
        public void ClearRecoveryLog()
        {
            _recoveryLogBuilder.Clear();
            RecoveryLog = "";
        }

        /// <summary>
        /// Logging entry points; each line is stamped with the local time and routed through
        /// AppendRecoveryLog, so they may be called from any thread.
        /// </summary>
        public void LogInfo(string message) => AppendRecoveryLog($"[{DateTime.Now:HH:mm:ss}] INFO: {message}");
        public void LogWarning(string message) => AppendRecoveryLog($"[{DateTime.Now:HH:mm:ss}] WARN: {message}");
        public void LogError(string message, Exception? ex = null) => AppendRecoveryLog($"[{DateTime.Now:HH:mm:ss}] ERROR: {message}");
        public void LogDebug(string message) => AppendRecoveryLog($"[{DateTime.Now:HH:mm:ss}] DEBUG: {message}");
        public void LogInternalOnly(string message) { }
        public void UpdateFlashProgress(long bytesWritten, long totalBytes) { }

        private void AppendRecoveryLog(string line)
        {
            // Posting keeps every builder change on the UI thread; the whole log is republished
            // after each line.
            Dispatcher.UIThread.Post(() =>
            {
                _recoveryLogBuilder.AppendLine(line);
                RecoveryLog = _recoveryLogBuilder.ToString();
            });
        }

        private bool _disposed;

        public void Dispose()
        {
            // Repeated calls do nothing; the handlers are detached before Stop, so a completion
            // raised while stopping is not handled, and a Stop error is swallowed so the service
            // and console are still disposed.
            if (_disposed) return;
            _disposed = true;

            _detectTimer?.Stop();
            _recoveryBootService.FileServerCompleted -= OnRecoveryFileServerCompleted;
            _recoveryBootService.MetadataReceived -= OnRecoveryMetadata;
            try { _recoveryBootService.Stop(); } catch { }
            _recoveryBootService.Dispose();

            _console.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
