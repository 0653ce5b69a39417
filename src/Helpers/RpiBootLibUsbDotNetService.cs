/*
 * Boots Raspberry Pi chips that sit in USB boot mode, using LibUsbDotNet on a background task.
 * Start launches UsbProcessingLoop, which polls the bus for the Raspberry Pi vendor and product
 * ids, opens the device and claims an interface. It then either pushes a bootcode image by control
 * and bulk transfers, or answers the device's file requests until the device signals it is done.
 * After each stage the loop waits for the device to re-enumerate with a changed serial index or
 * string before it scans again. Files are looked up through BootFileUtils under FirmwarePath, and
 * Stop and Dispose cancel the task and release the shared UsbContext.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using LibUsbDotNet.Info;
using cydetra.Services;
using System.Text;

namespace cydetra.Helpers
{
    /// <summary>Which rpiboot_files folder the service serves.</summary>
    public enum RpiBootPayload
    {
        /// <summary>
        /// Selects the mass-storage-gadget64 folder under rpiboot_files when no override is set.
        /// </summary>
        MassStorageGadget,
        /// <summary>
        /// Selects the recovery5 folder under rpiboot_files when no override is set.
        /// </summary>
        EepromRecovery
    }

    /// <summary>
    /// At most one worker task runs per instance, because Start is ignored while _isRunning is set.
    /// The UsbContext made in the constructor is shared by every scan until Dispose releases it.
    /// </summary>
    public class RpiBootLibUsbDotNetService : IDisposable
    {
        private readonly ILogger _logger;
        /// <summary>The folder the files are served from: the override if set, else the payload's rpiboot_files folder beside the program.</summary>
        private string FirmwarePath => PayloadDirectoryOverride ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rpiboot_files",
            Payload == RpiBootPayload.EepromRecovery ? "recovery5" : "mass-storage-gadget64");
        /// <summary>
        /// Created anew on each Start, cancelled by Stop and disposed in CleanupResources. Its
        /// token is the one that every wait, scan and transfer loop in the worker checks.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// The running UsbProcessingLoop. Stop waits on it with a limit, and Dispose chains the
        /// context disposal to it when it is still present.
        /// </summary>
        private Task? _usbTask;
        /// <summary>
        /// Set by Start and cleared by Stop, which guards both methods against repeated calls.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Kept from Start. It is called with true before the worker starts, and with false once
        /// Stop's wait is over.
        /// </summary>
        private Action<bool>? _onRunningStateChangedCallback;

        /// <summary>
        /// Used by FindRaspberryPiDevice for every scan. Dispose releases it either directly or
        /// after the worker task ends.
        /// </summary>
        private UsbContext? _context;

        // USB Device Constants
        private const int RpVid = 0x0A5C;
        /// <summary>
        /// The product ids accepted under RpVid. Each one selects the bootcode file name, the
        /// archive prefix and the label from GetProductName.
        /// </summary>
        private const int PidBcm2763 = 0x2763;
        private const int PidBcm2764 = 0x2764;
        private const int PidBcm2711 = 0x2711;
        private const int PidBcm2712 = 0x2712;

        // Timeouts
        private const int CONTROL_TRANSFER_SEND_TIMEOUT = 1000;
        /// <summary>
        /// Bounds each bulk write chunk in PerformSecondStageBoot and HandleReadFile. The send
        /// timeout above is used only as a plain pause: before the boot status read and after a
        /// failed command read.
        /// </summary>
        private const int BULK_TRANSFER_TIMEOUT = 5000; // ms
        /// <summary>
        /// Limit for each command read in RunFileServer. When it expires the server retries after
        /// 100 ms instead of ending, so a quiet device keeps the server waiting.
        /// </summary>
        private const int CONTROL_TRANSFER_READ_TIMEOUT = 20000; // ms
        /// <summary>
        /// Largest chunk handed to one bulk write, 16384 bytes. For example, a 40000 byte file goes
        /// out as chunks of 16384, 16384 and 7232 bytes.
        /// </summary>
        private const int LIBUSB_MAX_TRANSFER = 0x4000;

        // State tracking
        private bool _bootloaderSentForCurrentDevice;
        public bool IsRunning => _isRunning;

        /// <summary>
        /// Read through FirmwarePath on every access, so a change takes effect at the next file
        /// lookup, even while the file server runs.
        /// </summary>
        public RpiBootPayload Payload { get; set; }
        /// <summary>
        /// When this is not null it replaces the whole payload folder, and Payload is then ignored.
        /// </summary>
        public string? PayloadDirectoryOverride { get; set; }
        /// <summary>
        /// Raised on the worker thread each time RunFileServer returns normally: after Done, an
        /// unknown command, an empty name, disconnection, cancellation or an error caught inside
        /// it.
        /// </summary>
        public event Action? FileServerCompleted;
        /// <summary>
        /// Raised on the worker thread with the key and value parsed from a requested name of the
        /// form *KEY*VALUE.
        /// </summary>
        public event Action<string, string>? MetadataReceived;

        /// <summary>The product id of the first Raspberry Pi chip in USB boot mode on the bus, or 0.</summary>
        public static int ProbeUsbBootDevicePid()
        {
            // Uses its own short-lived context, disposed together with the device list on return,
            // so no instance is needed.
            using var context = new UsbContext();
            using var deviceList = context.List();
            // For example, a bus holding a device with vendor 0x0A5C and product 0x2711 returns
            // 0x2711. When nothing matches, FirstOrDefault gives null and the result is 0.
            return deviceList.Select(d => d.Info).FirstOrDefault(i => i.VendorId == RpVid && _rpPids.Contains(i.ProductId))?.ProductId ?? 0;
        }

        // Last device tracking
        private string _lastSerialNumberString = "";
        /// <summary>
        /// Gates the extra logging. It is set to true here and never assigned elsewhere in this
        /// class.
        /// </summary>
        private bool verbose = true;

        // Device filtering
        private static readonly int[] _rpPids = { PidBcm2763, PidBcm2764, PidBcm2711, PidBcm2712 };

        /// <summary>
        /// Product id of the device being handled, overwritten each time the loop finds a device.
        /// GetFileData reads it to pick files. WaitForDeviceReEnumeration also reads it, so the
        /// wait applies the chip rule of the device handled last.
        /// </summary>
        private int _currentChipType = PidBcm2712; // Default to Pi 5

        public RpiBootLibUsbDotNetService(ILogger logger)
        {
            _logger = logger;
            // A missing firmware folder is only logged here. Construction still succeeds and the
            // context is created.
            if (!Directory.Exists(FirmwarePath))
            {
                _logger.LogError($"[EvdeTra] FATAL: Firmware directory not found: {FirmwarePath}");
            }

            _context = new UsbContext();
        }

        /// <summary>
        /// Returns at once when already running. Otherwise it makes a new token source and reports
        /// true to the callback before the task exists, then runs UsbProcessingLoop on the thread
        /// pool.
        /// </summary>
        public void Start(Action<bool> onRunningStateChanged)
        {
            if (_isRunning) return;

            _logger.LogInfo("[EvdeTra] USB Manager Starting...");
            _cts = new CancellationTokenSource();
            _onRunningStateChangedCallback = onRunningStateChanged;
            _isRunning = true;
            _onRunningStateChangedCallback?.Invoke(true);
            // Passing the token to Task.Run means that a cancellation arriving before the task
            // starts stops it from running at all.
            _usbTask = Task.Run(() => UsbProcessingLoop(_cts.Token), _cts.Token);
        }

        /// <summary>
        /// Cancels the token and waits at most five seconds. A worker blocked in a USB transfer or
        /// in Thread.Sleep can still be running when this returns, and CleanupResources and Dispose
        /// allow for that.
        /// </summary>
        public void Stop()
        {
            if (!_isRunning) return;

            _logger.LogInfo("[EvdeTra] ---> Service Stopping...");
            _cts?.Cancel();
            try
            {
                // Wait throws AggregateException when the task faulted or was cancelled. The
                // filters below treat an aggregate made only of cancellations as a normal shutdown
                // and log anything else.
                _usbTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (OperationCanceledException) { /* Expected */ }
            catch (AggregateException ae) when (ae.InnerExceptions.All(e => e is OperationCanceledException)) { /* Expected */ }
            catch (Exception ex)
            {
                _logger.LogWarning($"[EvdeTra] Exception during task wait on stop: {ex.Message}");
            }

            // The flag and the callback change after the wait, even if the wait timed out with the
            // worker still active.
            _isRunning = false;
            _onRunningStateChangedCallback?.Invoke(false);
            _logger.LogInfo("[EvdeTra] ---> Service Stopped.");
            CleanupResources();
        }

        /// <summary>
        /// Used only for log text. Any other id gives a hex label; for example, 0x1234 yields
        /// "Unknown PID (0x1234)".
        /// </summary>
        public string GetProductName(int productId)
        {
            return productId switch
            {
                PidBcm2763 => "BCM2835/6/7 (Pi Zero/1/2/3)",
                PidBcm2764 => "BCM2837 (Pi 3B+/3A+)",
                PidBcm2711 => "BCM2711 (Pi 4/400/CM4)",
                PidBcm2712 => "BCM2712 (Pi 5)",
                _ => $"Unknown PID (0x{productId:X4})"
            };
        }

        /// <summary>
        /// Each pass handles one device stage. It waits for the previously handled device to
        /// re-enumerate, polls every 500 ms for a match, opens the match and claims an interface,
        /// then either boots it or serves files. The pair lastSerialIndex and lastSerialString
        /// holds the stage just finished. A value of -1 with an empty string means there is nothing
        /// to wait for, and failed boots and exceptions reset the pair to that.
        /// </summary>
        private async Task UsbProcessingLoop(CancellationToken token)
        {
            _logger.LogInfo("[EvdeTra] LibUSB initialized successfully");

            // Track the device state
            int lastSerialIndex = -1;
            // Because the index starts at -1, WaitForDeviceReEnumeration returns at once on the
            // first pass.
            string lastSerialString = "";

            _logger.LogInfo($"[EvdeTra] Waiting for BCM2835/6/7/2711/2712...");

            while (!token.IsCancellationRequested)
            {
                // deviceHandle is set only after Open succeeds, so the finally block closes only
                // an opened device. claimedInterface stays -1 until an interface number has been
                // chosen.
                UsbDevice? deviceHandle = null;
                int claimedInterface = -1;

                try
                {
                    // Wait for re-enumeration from previous stage
                    await WaitForDeviceReEnumeration(lastSerialIndex, lastSerialString, token);
                    if (token.IsCancellationRequested) break;

                    // Look for targeted devices
                    UsbDevice? targetDevice = null;
                    // Polls until a device appears. On cancellation Task.Delay throws
                    // OperationCanceledException, and the handler below turns it into leaving the
                    // loop.
                    while (targetDevice == null && !token.IsCancellationRequested)
                    {
                        targetDevice = FindRaspberryPiDevice();
                        if (targetDevice == null)
                        {
                            if (token.IsCancellationRequested) break;
                            await Task.Delay(500, token);
                        }
                    }

                    // Breaking out here ends the service loop itself, not just this pass.
                    if (token.IsCancellationRequested || targetDevice == null) break;

                    var targetInfo = targetDevice.Info;
                    // Stored in the field so that GetFileData picks files for this chip while the
                    // file server runs.
                    _currentChipType = targetInfo.ProductId;

                    _logger.LogInfo($"[EvdeTra] Found target device: VID=0x{targetInfo.VendorId:X4}, " +
                                  $"PID=0x{_currentChipType:X4} ({GetProductName(_currentChipType)})");

                    if (verbose)
                    {
                        _logger.LogInfo("[EvdeTra] Found serial number index " + targetInfo.SerialNumber);
                    }

                    // Blocks the worker thread for a second before Open, and cancellation is not
                    // noticed during the pause.
                    Thread.Sleep(1000);

                    // Open device with better error handling
                    try
                    {
                        // On success the same object becomes deviceHandle, so the finally block
                        // releases it, closes it and disposes it.
                        targetDevice.Open();
                        deviceHandle = targetDevice;
                    }
                    catch (UsbException accessEx)
                    {
                        string reason = accessEx.ErrorCode switch
                        {
                            LibUsbDotNet.Error.Access => "Access denied - check permissions/admin rights",
                            LibUsbDotNet.Error.Busy => "Device is busy - may be in use by another process",
                            LibUsbDotNet.Error.NoDevice => "Device was disconnected",
                            _ => $"Error code: {accessEx.ErrorCode}"
                        };

                        _logger.LogWarning($"[EvdeTra] Failed to open device: {reason}");

                        if (accessEx.ErrorCode == LibUsbDotNet.Error.Access)
                        {
                            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            {
                                _logger.LogWarning("[EvdeTra] On Windows: Install WinUSB/libusb driver using Zadig");
                            }
                            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                            {
                                _logger.LogWarning("[EvdeTra] On Linux: Add udev rule or run as root");
                            }
                        }

                        // The cloned device was never opened, so only its reference is released
                        // before the loop rescans.
                        targetDevice.Dispose();
                        continue; // Try again
                    }

                    // Track current device state
                    byte currentSerialIndex = targetDevice.Info.SerialNumberIndex;
                    // These two values pick the stage below. Once stored as the last values, they
                    // are also what the next wait compares against.
                    string currentSerialString = targetDevice.Info.SerialNumber ?? "";

                    if (verbose)
                    {
                        _logger.LogInfo($"[EvdeTra] Current device - SerialIndex: {currentSerialIndex}, " +
                                      $"SerialString: '{currentSerialString}'");
                        _logger.LogInfo($"[EvdeTra] Last device - SerialIndex: {lastSerialIndex}, " +
                                      $"SerialString: '{lastSerialString}'");
                    }

                    // Configure device
                    var (ifaceNo, outEp, inEp) = ConfigureDevice(deviceHandle, _currentChipType);
                    // Recorded before the claim, so the finally block also tries to release an
                    // interface whose claim failed, and only logs any error from that.
                    claimedInterface = ifaceNo;

                    if (!deviceHandle.ClaimInterface(ifaceNo))
                    {
                        _logger.LogError($"[EvdeTra] Failed to claim interface {ifaceNo}");
                        // The continue still runs the finally block, which closes and disposes the
                        // device, and then the one second pause before the next scan.
                        continue;
                    }

                    if (verbose)
                    {
                        _logger.LogInfo("[EvdeTra] Initialised device correctly");
                    }

                    // Check if device (which chipType) is in bootloader stage
                    bool inBootloaderStage = IsBootloaderStage(currentSerialIndex, currentSerialString, _currentChipType);

                    // A device judged to be in the bootloader stage is sent the bootcode image;
                    // any other device gets the file server.
                    if (inBootloaderStage)
                    {
                        // Second stage boot: device is in bootloader mode, send the bootcode
                        _logger.LogInfo("[EvdeTra] Sending bootcode...");

                        // On success this stage is stored, so the next pass waits for a changed
                        // serial. On failure the stored stage is cleared, so the next pass scans
                        // at once.
                        if (PerformSecondStageBoot(deviceHandle, _currentChipType, outEp, inEp, token))
                        {
                            _logger.LogInfo("[EvdeTra] Bootloader sent successfully.");
                            // Update state after sending bootloader
                            lastSerialIndex = currentSerialIndex;
                            lastSerialString = currentSerialString;
                        }
                        else
                        {
                            _logger.LogError("[EvdeTra] Second stage boot (sending bootloader) failed.");
                            lastSerialIndex = -1; // Reset on failure
                            lastSerialString = "";
                        }
                    }
                    else
                    {
                        // First stage boot: device has bootloader, start file server to send next stage
                        _logger.LogInfo("[EvdeTra] Starting file server (second stage)...");

                        // Whatever ends the server, the stage is stored afterwards and
                        // FileServerCompleted is raised, unless an exception escapes
                        // RunFileServer.
                        await RunFileServer(deviceHandle, outEp, inEp, token);

                        _logger.LogInfo("[EvdeTra] File server completed.");
                        FileServerCompleted?.Invoke();
                        // Update state
                        lastSerialIndex = currentSerialIndex;
                        lastSerialString = currentSerialString;
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInfo("[EvdeTra] Processing cancelled.");
                    // This is reached by cancellation in the waits above and by a Task.Delay
                    // inside RunFileServer's timeout handler.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError($"[EvdeTra] Exception during USB processing: {ex.Message}");
                    _logger.LogError($"[EvdeTra] Exception type: {ex.GetType().Name}");
                    if (ex.StackTrace != null)
                    {
                        _logger.LogDebug($"[EvdeTra] Stack trace: {ex.StackTrace}");
                    }

                    // Reset state on error
                    lastSerialIndex = -1;
                    lastSerialString = "";
                }
                finally
                {
                    // Cleanup
                    if (deviceHandle != null)
                    {
                        // The interface is released before Close, and a failure to release does
                        // not stop the close.
                        if (claimedInterface != -1)
                        {
                            try
                            {
                                deviceHandle.ReleaseInterface(claimedInterface);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning($"[EvdeTra] Release interface failed: {ex.Message}");
                            }
                        }

                        // The handle is closed and disposed every pass. The next pass takes a
                        // fresh clone from a new scan.
                        deviceHandle.Close();
                        deviceHandle.Dispose();
                        deviceHandle = null;
                    }
                }

                // Wait a bit before looking for the next device
                if (!token.IsCancellationRequested)
                {
                    // Blocking pause between devices, skipped once cancellation has been
                    // requested.
                    Thread.Sleep(1000);
                }

                deviceHandle = null;
            }

            _logger.LogInfo("[EvdeTra] LibUSB context exited.");
        }

        /// <summary>
        /// Decides from the descriptor values alone. For BCM2712, the serial string "0" gives
        /// false, any other non-empty string gives true, and an empty string falls back to the
        /// index rule. For the other chips, a serial index of 0 or 3 gives true and any other index
        /// gives false; for example, index 2 selects the file server.
        /// </summary>
        private bool IsBootloaderStage(byte serialIndex, string serialString, int chipType)
        {
            if (chipType == PidBcm2712) // Pi 5 specific logic (BCM2712)
            {
                // For PI5 bootloader stage is the only stage that has a serial number string
                if (serialString == "0")
                {
                    if (verbose)
                    {
                        _logger.LogInfo("[EvdeTra] BCM2712: Serial string is '0' - FILE SERVER stage");
                    }
                    return false; // File server stage
                }
                else if (!string.IsNullOrEmpty(serialString))
                {
                    if (verbose)
                    {
                        _logger.LogInfo($"[EvdeTra] BCM2712: Serial string is '{serialString}' - BOOTLOADER stage");
                    }
                    return true; // Bootloader stage
                }
                else
                {
                    // Fallback to serial index check
                    bool isBootloader = serialIndex == 0 || serialIndex == 3;
                    if (verbose)
                    {
                        _logger.LogInfo($"[EvdeTra] BCM2712: Fallback index check - SerialIndex {serialIndex} = {(isBootloader ? "BOOTLOADER" : "FILE SERVER")} stage");
                    }
                    return isBootloader;
                }
            }

            // Other Pi models (BCM2835/6/7, 2710, 2711)
            bool inBootloaderStage = serialIndex == 0 || serialIndex == 3;
            if (verbose)
            {
                _logger.LogInfo($"[EvdeTra] Legacy Pi: SerialIndex {serialIndex} = {(inBootloaderStage ? "BOOTLOADER" : "FILE SERVER")} stage");
            }
            return inBootloaderStage;
        }

        /// <summary>
        /// Holds back the next scan until the first matching device on the bus shows a changed
        /// identity, or until 10 seconds pass, checking every 500 ms. It returns at once when
        /// lastSerialIndex is -1, which is the value after startup, failures and exceptions.
        /// </summary>
        private async Task WaitForDeviceReEnumeration(int lastSerialIndex, string lastSerialString, CancellationToken token)
        {
            if (lastSerialIndex == -1)
            {
                return; // No previous device to wait for
            }

            _logger.LogInfo($"[EvdeTra] Waiting for device re-enumeration...");

            // Wait up to 10 seconds for device to reappear
            var timeout = TimeSpan.FromSeconds(10);
            var startTime = DateTime.UtcNow;

            while (!token.IsCancellationRequested && (DateTime.UtcNow - startTime) < timeout)
            {
                var device = FindRaspberryPiDevice();
                if (device != null)
                {
                    var deviceInfo = device.Info;
                    // The descriptor's serial number index, as in UsbProcessingLoop: it changes
                    // when a non-BCM2712 chip moves from the ROM to the bootcode stage.
                    byte currentSerialIndex = deviceInfo.SerialNumberIndex;
                    string currentSerialString = deviceInfo.SerialNumber ?? "";

                    // Check if this is a different device state
                    bool deviceChanged = false;

                    // BCM2712 needs a non-empty serial string that differs from the last one. For
                    // example, last "0" and now "abc" counts as a change, while now "abc" again or
                    // an empty string does not. Other chips only need the index to differ from the
                    // last one.
                    if (_currentChipType == PidBcm2712)
                    {
                        // For BCM2712, also check the serial string change
                        deviceChanged = !string.IsNullOrEmpty(currentSerialString) &&
                                      currentSerialString != lastSerialString;

                        if (verbose)
                        {
                            _logger.LogDebug($"[EvdeTra] BCM2712 check - SerialIndex: {currentSerialIndex} (was {lastSerialIndex}), " +
                                       $"SerialString: '{currentSerialString}' (was '{lastSerialString}')");
                        }
                    }
                    else
                    {
                        // For BCM2835/6/7/2711, check if the serial index changed
                        deviceChanged = currentSerialIndex != lastSerialIndex;
                        if (verbose)
                        {
                            _logger.LogDebug($"[EvdeTra] Legacy Pi check - SerialIndex changed: {currentSerialIndex} != {lastSerialIndex}");
                        }
                    }

                    if (deviceChanged)
                    {
                        _logger.LogInfo($"[EvdeTra] Device re-enumerated! " +
                                      $"SerialIndex: {lastSerialIndex}->{currentSerialIndex}, " +
                                      $"SerialString: '{lastSerialString}' -> '{currentSerialString}'");
                        // Each polled clone is disposed, whether or not it changed, because only
                        // its descriptor was read.
                        device.Dispose();
                        return;
                    }

                    if (verbose)
                    {
                        _logger.LogDebug($"[EvdeTra] Device hasn't re-enumerated yet, continuing to wait...");
                    }

                    device.Dispose();
                }

                // On cancellation, Task.Delay throws here. The exception reaches
                // UsbProcessingLoop's handler, which ends the service.
                await Task.Delay(500, token);
            }

            // After a timeout the method returns normally and the loop scans anyway, so a device
            // that never changed identity is handled again.
            if ((DateTime.UtcNow - startTime) >= timeout)
            {
                _logger.LogWarning("[EvdeTra] Re-enumeration timeout. Ready for next device.");
            }
        }

        private UsbDevice? FindRaspberryPiDevice()
        {
            // Needs _context to still be alive. Dispose holds back the context disposal while the
            // worker task exists.
            using (var deviceList = _context!.List())
            {
                if (verbose)
                {
                    _logger.LogDebug($"[EvdeTra] Found {deviceList.Count} USB devices total.");
                }

                foreach (UsbDevice device in deviceList.Cast<UsbDevice>())
                {
                    var deviceInfo = device.Info;
                    if (deviceInfo.VendorId == RpVid && _rpPids.Contains(deviceInfo.ProductId))
                    {
                        if (verbose)
                        {
                            _logger.LogInfo($"[EvdeTra] Found Raspberry Pi device (VID:0x{deviceInfo.VendorId:X4} PID:0x{deviceInfo.ProductId:X4})");
                        }
                        // The listed entry belongs to deviceList, which the using block disposes,
                        // so a clone is returned instead. Every caller here disposes the clone it
                        // gets.
                        return (UsbDevice)device.Clone();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Chooses the interface and endpoints from the interface count of the first configuration
        /// only. productId is used just for the log line.
        /// </summary>
        private (int ifaceNo, WriteEndpointID outEp, ReadEndpointID inEp) ConfigureDevice(UsbDevice deviceHandle, int productId)
        {
            var configInfo = deviceHandle.Configs[0];

            _logger.LogInfo($"[EvdeTra] Config has {configInfo.Interfaces.Count} interface(s). Product ID: 0x{productId:X4}");

            // One interface gives interface 0 with OUT endpoint 0x01 and IN endpoint 0x82. Two or
            // more give interface 1 with OUT 0x03 and IN 0x84. The 0x80 bit marks the IN direction
            // in USB endpoint addresses.
            if (configInfo.Interfaces.Count == 1)
            {
                // Only one interface available
                if (verbose)
                {
                    _logger.LogInfo($"[EvdeTra] Using Interface 0, OUT EP 0x01, IN EP 0x82");
                }
                return (0, (WriteEndpointID)0x01, (ReadEndpointID)0x82);
            }
            else
            {
                // Multiple interfaces available, use interface 1
                if (verbose)
                {
                    _logger.LogInfo($"[EvdeTra] Using Interface 1, OUT EP 0x03, IN EP 0x84");
                }
                return (1, (WriteEndpointID)0x03, (ReadEndpointID)0x84);
            }
        }

        /// <summary>
        /// Prefix handed to BootFileUtils: "2712" for BCM2712, "2711" for BCM2711, and "2710" for
        /// every other id, BCM2763 and BCM2764 included.
        /// </summary>
        private string ResolveArchivePrefix(int productId, string fileName)
        {
            if (productId == PidBcm2712) return "2712";
            if (productId == PidBcm2711) return "2711";
            return "2710";
        }

        private byte[]? GetEmbeddedBootloader(string fileName, int productId)
        {
            if (productId == PidBcm2711 && fileName == "bootcode4.bin")
            {
                _logger.LogInfo($"[EvdeTra] Loading embedded: {fileName}");
                return null;
            }
            else if (productId == PidBcm2763 || productId == PidBcm2764)
            {
                if (fileName == "bootcode.bin")
                {
                    _logger.LogInfo($"[EvdeTra] Loading embedded: {fileName}");
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Sends the whole bootcode image in one exchange. A vendor OUT control transfer announces
        /// the length, bulk writes carry the data, a one second pause follows, and a vendor IN
        /// control read fetches a 4 byte status. It returns true for status 0 and for a failed or
        /// timed-out status read. It returns false for a missing file, a failed header, an
        /// incomplete write, cancellation, a short status read or a non-zero status.
        /// </summary>
        private bool PerformSecondStageBoot(UsbDevice deviceHandle, int productId, WriteEndpointID outEp, ReadEndpointID inEp, CancellationToken token)
        {
            if (token.IsCancellationRequested) return false;

            // 1. Send bootcode.bin, bootcode4.bin or bootcode5.bin
            string bootloaderFileName = productId switch
            {
                PidBcm2711 => "bootcode4.bin",
                PidBcm2712 => "bootcode5.bin",
                _ => "bootcode.bin"
            };

            // The lookup order belongs to BootFileUtils. This call supplies the folder, the
            // bootfiles.bin name, the chip's archive prefix and GetEmbeddedBootloader.
            byte[]? bootloaderData = BootFileUtils.TryGetFileBytes(bootloaderFileName, FirmwarePath, productId, (pid) => ResolveArchivePrefix(pid, bootloaderFileName), _logger, verbose, "bootfiles.bin", GetEmbeddedBootloader);

            if (bootloaderData == null)
            {
                _logger.LogError($"[EvdeTra] Failed to load '{bootloaderFileName}' for PID 0x{productId:X4}.");
                return false;
            }

            _logger.LogInfo($"[EvdeTra] Sending '{bootloaderFileName}' ({bootloaderData.Length} bytes)");

            if (verbose)
            {
                _logger.LogInfo($"[EvdeTra] Writing {bootloaderData.Length} byte bootloader header via control transfer.");
            }

            // The 32-bit length is split over wValue, which takes the low 16 bits, and wIndex,
            // which takes the high 16 bits. For example, 100000 bytes is 0x186A0, giving value
            // 0x86A0 and index 0x0001. The short casts keep the bit patterns even when they read
            // as negative.
            var bootSetupPacket = new UsbSetupPacket(
                0x40, // RPIBOOT_VENDOR_OUT
                0x00, // RPIBOOT_VENDOR_CMD_BOOT
                (short)(bootloaderData.Length & 0xFFFF),
                (short)((bootloaderData.Length >> 16) & 0xFFFF),
                0
            );

            try
            {
                // Send the setup packet. Control transfers use endpoint 0 implicitly;
                // the crucial part is the setup packet content.
                var retSetup = deviceHandle.ControlTransfer(bootSetupPacket);
                if (retSetup < 0)
                {
                    _logger.LogError($"[EvdeTra] Failed to write boot message header. ret: {retSetup}");
                    return false;
                }

                if (token.IsCancellationRequested) return false;

                // Now write the actual bootloader data
                var writer = deviceHandle.OpenEndpointWriter(outEp);
                if (verbose)
                {
                    _logger.LogInfo($"[EvdeTra] Writing {bootloaderData.Length} bytes of bootloader data.");
                }

                int remainingBootloaderSize = bootloaderData.Length;
                int currentOffset = 0;

                // Chunk the transfer
                while (remainingBootloaderSize > 0 && !token.IsCancellationRequested)
                {
                    // Each pass copies at most LIBUSB_MAX_TRANSFER bytes from the current offset
                    // into a fresh array, because Write is given the whole array.
                    int chunkToSend = Math.Min(remainingBootloaderSize, LIBUSB_MAX_TRANSFER);
                    byte[] currentChunk = new byte[chunkToSend];
                    Array.Copy(bootloaderData, currentOffset, currentChunk, 0, chunkToSend);

                    var ret = writer.Write(currentChunk, BULK_TRANSFER_TIMEOUT, out int sentInChunk);
                    if (ret != LibUsbDotNet.Error.Success)
                    {
                        _logger.LogError($"[EvdeTra] EpWrite: libusb_bulk_transfer error: {ret} after {currentOffset} bytes. Chunk size: {chunkToSend}, sentInChunk: {sentInChunk}");
                        return false;
                    }

                    currentOffset += sentInChunk; // Advance by actually sent bytes in chunk
                    remainingBootloaderSize -= sentInChunk;

                    // A short write is only logged, not treated as a failure. The next pass
                    // continues from the advanced offset, so the unsent bytes are sent again.
                    if (sentInChunk != chunkToSend)
                    {
                        _logger.LogWarning($"[EvdeTra] EpWrite: Bulk transfer short write. Expected {chunkToSend}, sent {sentInChunk}. Total {currentOffset}/{bootloaderData.Length}");
                    }
                    if (verbose && chunkToSend >= LIBUSB_MAX_TRANSFER)
                    {
                        _logger.LogDebug($"[EvdeTra] EpWrite: Sent chunk: {sentInChunk} bytes, total this call: {currentOffset}/{bootloaderData.Length}");
                    }
                }


                // The total can fall short only when cancellation ends the loop with bytes still
                // left to send.
                if (currentOffset != bootloaderData.Length)
                {
                    _logger.LogError($"[EvdeTra] Failed to write complete bootloader data. Wrote {currentOffset} of {bootloaderData.Length} bytes.");
                    return false;
                }
                if (verbose)
                {
                    _logger.LogInfo($"[EvdeTra] EpWrite: Total bulk data sent: {currentOffset} bytes of {bootloaderData.Length}.");
                }


                // Wait for response, then read back the bootcode result
                Thread.Sleep(CONTROL_TRANSFER_SEND_TIMEOUT);
                if (token.IsCancellationRequested) return false;

                byte[] recvBuf = new byte[4]; // sizeof(int32_t)
                // bootStatus stays -1 unless exactly 4 bytes arrive, so a short read returns false
                // below.
                int bootStatus = -1;

                // Create the setup packet for reading the bootcode status
                var readBootStatusSetupPacket = new UsbSetupPacket(
                    0xC0, // Device-to-Host, Vendor, Device
                    0x00, // RPIBOOT_VENDOR_CMD_BOOT
                    4,
                    0,
                    recvBuf.Length
                );

                // Perform the control transfer directly, using the setup packet
                var readRet = deviceHandle.ControlTransfer(readBootStatusSetupPacket, recvBuf, 0, recvBuf.Length);

                // The 4 bytes are read as an int in the machine's byte order. A value of 0 is
                // success; any other value is logged as a warning and makes the method return
                // false.
                if (readRet == sizeof(int))
                {
                    bootStatus = BitConverter.ToInt32(recvBuf, 0);
                    if (bootStatus == 0)
                    {
                        _logger.LogInfo($"[EvdeTra] Bootloader sent successfully, device returned success (0x{bootStatus:X}).");
                    }
                    else
                    {
                        _logger.LogWarning($"[EvdeTra] Bootloader sent, but device returned error code: 0x{bootStatus:X}.");
                    }
                }
                else if (readRet > 0)
                {
                    _logger.LogWarning($"[EvdeTra] Read {readRet} bytes for bootloader status, expected {sizeof(int)}. Data: {BitConverter.ToString(recvBuf, 0, readRet)}");
                }
                else
                {
                    // This could be a timeout if device resets immediately
                    _logger.LogError($"[EvdeTra] Failed to read bootloader status. ControlTransfer returned: {readRet}.");
                    _logger.LogInfo("[EvdeTra] Reading bootloader status timed out. Device may have re-enumerated." );
                    // Device took the bootloader and reset, which is expected.
                    return true;
                }

                return bootStatus == 0;
            }
            catch (UsbException ex)
            {
                // A timeout counts as success, just as the failed read above does. Any other USB
                // error fails the boot.
                if (ex.ErrorCode == LibUsbDotNet.Error.Timeout)
                {
                    _logger.LogInfo("[EvdeTra] Reading bootloader status timed out. Device may have re-enumerated.");
                    // Device likely reset after taking the bootloader
                    return true;
                }
                else
                {
                    _logger.LogError($"[EvdeTra] USB Exception during bootloader send: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Looks up a file for _currentChipType through BootFileUtils, without an embedded source.
        /// A null result means the file was not found, and that is logged here.
        /// </summary>
        private byte[]? GetFileData(string fileName)
        {
            byte[]? fileData = BootFileUtils.TryGetFileBytes(fileName, FirmwarePath, _currentChipType, (productId) => ResolveArchivePrefix(productId, fileName), _logger, verbose, "bootfiles.bin");

            if (fileData == null)
            {
                _logger.LogWarning($"[EvdeTra] GetFileData: File '{fileName}' not found for chip type PID 0x{_currentChipType:X4}.");
            }
            return fileData;
        }

        /// <summary>
        /// Serves the device's requests on the claimed endpoints until Done, an unknown command, an
        /// empty name, disconnection, cancellation or an unexpected error. Each request arrives as
        /// one bulk read of up to 260 bytes. Sizes and acknowledgements go back as vendor control
        /// transfers through HandleGetFileSize, and file bodies as bulk writes through
        /// HandleReadFile.
        /// </summary>
        private async Task RunFileServer(UsbDevice deviceHandle, WriteEndpointID outEp, ReadEndpointID inEp, CancellationToken token)
        {
            _logger.LogInfo("[EvdeTra] File server started. Waiting for requests...");

            // The reader and writer are opened once and reused for every request in this session.
            var reader = deviceHandle.OpenEndpointReader(inEp);
            var writer = deviceHandle.OpenEndpointWriter(outEp);

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Read command
                    byte[] buf = new byte[260]; // [4 bytes command] + [256-byte filename buffer]
                    // Waits up to 20 seconds per read. A timeout is not an end condition, so the
                    // loop keeps retrying until cancellation or disconnection.
                    LibUsbDotNet.Error error = reader.Read(buf, CONTROL_TRANSFER_READ_TIMEOUT, out int bytesRead);

                    if (token.IsCancellationRequested) break;

                    if (error != LibUsbDotNet.Error.Success)
                    {
                        if (error == LibUsbDotNet.Error.Timeout)
                        {
                            if (verbose) _logger.LogDebug("[EvdeTra] File server: Read command timeout, retrying.");
                            await Task.Delay(100, token);
                            continue;
                        }
                        else if (error == LibUsbDotNet.Error.NoDevice || error == LibUsbDotNet.Error.Io)
                        {
                            _logger.LogWarning($"[EvdeTra] Device disconnected in file server.");
                            break;
                        }
                        else
                        {
                            _logger.LogWarning($"[EvdeTra] File server: Read command error {error}.");
                            // Any other read error pauses for one second and then retries the
                            // read.
                            await Task.Delay(CONTROL_TRANSFER_SEND_TIMEOUT, token);
                            continue;
                        }
                    }

                    if (bytesRead <= 0)
                    {
                        if (verbose) _logger.LogDebug("[EvdeTra] File server: Read command timeout, retrying.");
                        await Task.Delay(100, token);
                        continue;
                    }

                    // Parse command
                    int command = BitConverter.ToInt32(buf, 0);

                    // The command is the first 4 bytes in machine byte order: 0 is GetFileSize, 1
                    // is ReadFile, 2 is Done, and anything else is unknown.
                    string filename = "";

                    // The filename is parsed from buf + 4, up to bytesRead.
                    if (bytesRead > 4)
                    {
                        // Scans from byte 4 up to bytesRead for a NUL. For example, "config.txt"
                        // followed by a NUL in bytes 4 to 14 gives terminatorIndex 14 and a 10
                        // character name. A NUL at byte 4 gives terminatorIndex 4 and an empty
                        // name.
                        int terminatorIndex = -1;
                        for (int i = 4; i < bytesRead; i++)
                        {
                            if (buf[i] == 0)
                            {
                                terminatorIndex = i;
                                break;
                            }
                        }

                        if (terminatorIndex > 4) // Ensure there's at least 1 char for filename
                        {
                            filename = Encoding.ASCII.GetString(buf, 4, terminatorIndex - 4);
                        }
                        else if (terminatorIndex == -1 && bytesRead > 4)
                        {
                            // No terminator found within available bytes
                            int len = Math.Min(bytesRead - 4, 256); // Max filename length is 256 including null
                            // Without a NUL, the rest of the read is taken, which is at most 256
                            // bytes since the buffer holds 260.
                            filename = Encoding.ASCII.GetString(buf, 4, len).TrimEnd('\0');
                        }
                    } // If bytesRead == 4 (only command read), filename will be "".

                    if (verbose) _logger.LogDebug($"[EvdeTra] Parsed command: {command}, filename length: {filename.Length}");
                    if (verbose) _logger.LogDebug($"[EvdeTra] Parsed filename: '{filename}'");

                    string[] commandNames = { "GetFileSize", "ReadFile", "Done" };
                    // These names are used for logging only. A negative or too large command is
                    // shown as "Unknown".
                    string commandName = (command >= 0 && command < commandNames.Length) ? commandNames[command] : "Unknown";

                    if (verbose)
                    {
                        _logger.LogInfo($"[EvdeTra] Received command: {commandName} ({command}), Filename: '{filename}'");
                    }

                    // Any name containing ".." gets a zero size reply, whatever the command, and
                    // the loop goes on to the next request.
                    if (filename.Contains(".."))
                    {
                        _logger.LogWarning("[EvdeTra] Path traversal attempt denied for filename in file server.");
                        HandleGetFileSize(deviceHandle, "", token, 0);
                        continue;
                    }

                    // Handle empty filename for non-Done commands (Pi might request empty to stop or as error)
                    if (string.IsNullOrEmpty(filename) && command != 2)
                    {
                        // An empty name with a command other than 2 gets a zero size reply and
                        // ends the server. Done with an empty name still reaches the switch.
                        _logger.LogInfo($"[EvdeTra] File server: Empty filename received, treating as 'Done'.");
                        HandleGetFileSize(deviceHandle, "", token, 0); // Acknowledge with 0 size
                        break; // Treat as implicit 'Done' for loop termination
                    }


                    // A name of the form *KEY*VALUE carries metadata from the device rather than
                    // asking for a file. It is answered as a missing file is, and serving goes on.
                    int metadataSplit = filename.StartsWith('*') ? filename.IndexOf('*', 1) : -1;
                    // metadataSplit must exceed 1 so that the key is not empty. For example,
                    // "*ab*cd" gives split 3, key "ab" and value "cd", while "**cd" gives split 1
                    // and is treated as a file name. Only GetFileSize gets a zero size reply here;
                    // other commands get no reply.
                    if (metadataSplit > 1)
                    {
                        MetadataReceived?.Invoke(filename.Substring(1, metadataSplit - 1), filename.Substring(metadataSplit + 1));
                        if (command == 0) HandleGetFileSize(deviceHandle, "", token, 0);
                        continue;
                    }

                    switch (command)
                    {
                        // A named file that is missing becomes -1, so HandleGetFileSize logs it.
                        // Either way the device is told a size of 0.
                        case 0: // GetFileSize
                            byte[]? fileData = GetFileData(filename);
                            long sizeToSend = fileData?.Length ?? 0;
                            if (fileData == null && !string.IsNullOrEmpty(filename))
                            {
                                sizeToSend = -1; // Let HandleGetFileSize log the warning
                            }
                            HandleGetFileSize(deviceHandle, filename, token, sizeToSend);
                            break;

                        case 1: // ReadFile
                            // ReadFile looks the file up again rather than reusing an earlier size
                            // lookup, so both lookups follow the current FirmwarePath.
                            HandleReadFile(deviceHandle, filename, writer, token);
                            break;

                        case 2: // Done
                            _logger.LogInfo("[EvdeTra] File server: Received 'Done' command explicitly.");
                            // Done is acknowledged with a size of 0 before the method returns.
                            HandleGetFileSize(deviceHandle, "", token, 0); // Send final ACK for "Done"
                            _logger.LogInfo("[EvdeTra] Second stage boot server finished (Done command).");
                            return; // Exit file server loop

                        default:
                            _logger.LogWarning($"[EvdeTra] File server: Unknown command {command}. Terminating file server.");
                            // The -1 is reported to the device as size 0, with a warning for the
                            // name.
                            HandleGetFileSize(deviceHandle, filename, token, -1); // Indicate error/unknown
                            return; // Exit file server loop on unknown command
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInfo("[EvdeTra] File server operation cancelled.");
                    break;
                }
                catch (UsbException ex) when (ex.ErrorCode == LibUsbDotNet.Error.Timeout)
                {
                    // A timeout continues the loop
                    if (verbose) _logger.LogDebug("[EvdeTra] File server: Read command timeout, retrying.");
                    // A cancellation thrown by this delay escapes the catch, leaves RunFileServer
                    // and reaches UsbProcessingLoop's cancellation handler.
                    await Task.Delay(100, token); // Small delay for timeout.
                    continue;
                }
                catch (UsbException ex) when (ex.ErrorCode == LibUsbDotNet.Error.NoDevice || ex.ErrorCode == LibUsbDotNet.Error.Io)
                {
                    _logger.LogWarning($"[EvdeTra] Device disconnected in file server.");
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError($"[EvdeTra] File server exception: {ex.GetType().Name} - {ex.Message}");
                    if (ex.StackTrace != null) _logger.LogDebug(ex.StackTrace);
                    break; // Critical failure, stop file server
                }
            }

            _logger.LogInfo("[EvdeTra] Second stage boot server done/exited loop.");
        }

        /// <summary>
        /// Replies with a vendor OUT control transfer whose wValue and wIndex carry the low and
        /// high 16 bits of fileSize. With size 0 it also serves as the acknowledgement for Done,
        /// metadata, refused names and missing files. A fileSize of -1 becomes 0 after a warning.
        /// Failures are logged and never thrown, so the server loop continues.
        /// </summary>
        private void HandleGetFileSize(UsbDevice deviceHandle, string fileName, CancellationToken token, long fileSize)
        {
            if (token.IsCancellationRequested) return;

            // If fileSize is -1, it means file not found or other error determined by caller
            if (fileSize == -1)
            {
                if (!string.IsNullOrEmpty(fileName)) _logger.LogWarning($"[EvdeTra] Cannot find file '{fileName}'. Reporting size 0.");
                fileSize = 0;
            }
            else if (verbose || (fileSize == 0 && !string.IsNullOrEmpty(fileName)))
            {
                if (fileSize == 0 && !string.IsNullOrEmpty(fileName)) _logger.LogWarning($"[EvdeTra] File '{fileName}' is empty or reported as 0 length.");
                else if (!string.IsNullOrEmpty(fileName)) _logger.LogInfo($"[EvdeTra] GetFileSize: File '{fileName}', size = {fileSize} bytes.");
            }

            // Prepare response packet
            var sizeSetupPacket = new UsbSetupPacket(
                0x40, // RPIBOOT_VENDOR_OUT
                0x00, // RPIBOOT_VENDOR_CMD_BOOT
                (short)(fileSize & 0xFFFF),
                (short)((fileSize >> 16) & 0xFFFF),
                0
            );

            try
            {
                // For example, a 70000 byte file (0x11170) goes out as value 0x1170 and index
                // 0x0001. A negative return is only logged.
                var ret = deviceHandle.ControlTransfer(sizeSetupPacket);
                if (ret < 0)
                {
                    _logger.LogError($"[EvdeTra] GetFileSize: Failed to send file size for '{fileName}'. Error: {ret}");
                }
                else if (verbose && !string.IsNullOrEmpty(fileName))
                {
                    _logger.LogDebug($"[EvdeTra] GetFileSize: Successfully sent size {fileSize} for '{fileName}'. ({ret})");
                }
            }
            catch (UsbException ex)
            {
                _logger.LogError($"[EvdeTra] GetFileSize: USB Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends the file body with chunked bulk writes on the server's writer. A missing file gets
        /// a zero size control reply instead of data. Errors and short totals are logged and the
        /// method returns without telling the device.
        /// </summary>
        private void HandleReadFile(UsbDevice deviceHandle, string fileName, UsbEndpointWriter writer, CancellationToken token)
        {
            if (token.IsCancellationRequested) return;

            byte[]? fileData = GetFileData(fileName);
            if (fileData == null)
            {
                if (verbose) _logger.LogInfo($"[EvdeTra] ReadFile: File '{fileName}' not found. Sending 0 bytes.");
                HandleGetFileSize(deviceHandle, "", token, 0);
                return;
            }

            _logger.LogInfo($"[EvdeTra] ReadFile: Sending file '{fileName}' ({fileData.Length} bytes).");
            if (fileData.Length == 0)
                _logger.LogWarning($"[EvdeTra] ReadFile: Warning, file '{fileName}' is empty.");

            try
            {
                int remaining = fileData.Length;
                int offset = 0;

                // Same chunking as PerformSecondStageBoot: at most 16384 bytes per write,
                // advancing by the bytes actually sent.
                while (remaining > 0 && !token.IsCancellationRequested)
                {
                    int chunk = Math.Min(remaining, LIBUSB_MAX_TRANSFER);
                    byte[] currentChunk = new byte[chunk];
                    Array.Copy(fileData, offset, currentChunk, 0, chunk);

                    var ret = writer.Write(currentChunk, BULK_TRANSFER_TIMEOUT, out int sentInChunk);
                    if (ret != LibUsbDotNet.Error.Success)
                    {
                        _logger.LogError($"[EvdeTra] ReadFile: libusb_bulk_transfer error: {ret} after {offset} bytes. Chunk size: {chunk}, sentInChunk: {sentInChunk}");
                        return;
                    }

                    offset += sentInChunk; // Advance by actually sent bytes in chunk
                    remaining -= sentInChunk;
                    if (sentInChunk != chunk)
                    {
                        _logger.LogWarning($"[EvdeTra] ReadFile: Bulk transfer short write. Expected {chunk}, sent {sentInChunk}. Total {offset}/{fileData.Length}");
                    }
                }
                // The total can be short only when cancellation stopped the loop before all bytes
                // were sent.
                if (offset != fileData.Length)
                {
                    _logger.LogError($"[EvdeTra] ReadFile: Failed to write complete file '{fileName}'. Wrote {offset} of {fileData.Length} bytes.");
                }
                else if (verbose)
                {
                    _logger.LogDebug($"[EvdeTra] ReadFile: Successfully sent file '{fileName}' ({offset} bytes).");
                }
            }
            catch (UsbException ex)
            {
                _logger.LogError($"[EvdeTra] ReadFile: USB Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Called at the end of Stop, after the wait, so the token source is disposed only once the
        /// worker has seen cancellation or the wait has timed out.
        /// </summary>
        private void CleanupResources()
        {
            _cts?.Dispose();
            _cts = null;
            // Only a finished task is disposed. One still running after the stop timeout is kept,
            // so Dispose can leave the USB context to it until it ends.
            if (_usbTask != null && (_usbTask.IsCompleted || _usbTask.IsFaulted || _usbTask.IsCanceled))
            {
                try { _usbTask.Dispose(); } catch { /* Ignore */ }
                _usbTask = null;
            }
        }

        /// <summary>
        /// Stops the worker before disposing the USB context, because FindRaspberryPiDevice uses
        /// the context. A worker still in a transfer after Stop's wait gets the context disposed
        /// when it ends.
        /// </summary>
        public void Dispose()
        {
            // Stop does nothing when the service is not running, so the context is still disposed
            // when Start was never called.
            Stop();
            if (_usbTask != null)
                _usbTask.ContinueWith(_ => _context?.Dispose());
            else
                _context?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
