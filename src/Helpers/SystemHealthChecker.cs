/*
 * Gathers the readiness flags shown before flashing and installs USB access on each desktop
 * platform. CheckAll sets all four flag properties in one pass; they stay false until it is first
 * called and do not refresh on their own. Installers run tools through RunAsync, which waits for
 * each to exit, so every step finishes before the next starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using cydetra.Services;

namespace cydetra.Helpers
{
    /// <summary>
    /// The Flash OS tab's readiness checks, and the driver and udev-rule installers behind the
    /// drivers flyout.
    /// </summary>
    public class SystemHealthChecker
    {
        private const string UdevRulePath = "/etc/udev/rules.d/60-cydetra-usbboot.rules";
        // Vendor 0a5c covers the chip in USB boot mode and the Systemcore gadget.
        private const string UdevRule = "SUBSYSTEM==\"usb\", ATTRS{idVendor}==\"0a5c\", MODE=\"0666\", TAG+=\"uaccess\"\n";

        private static readonly string[] EtcherProcessNames = { "balenaEtcher", "balena-etcher", "balena-etcher-electron" };
        private static readonly string[] InterferingMounterNames = { "rpiboot", "rpi-imager" };

        private readonly ILogger _logger;
        private readonly ProcessManagerHelper _processManagerHelper;

        public bool IsAdmin { get; private set; }
        public bool AreDriversInstalled { get; private set; }
        public bool IsEtcherRunning { get; private set; }
        public bool AreInterferingMountersRunning { get; private set; }

        public SystemHealthChecker(ILogger logger, ProcessManagerHelper processManagerHelper)
        {
            _logger = logger;
            _processManagerHelper = processManagerHelper;
        }

        public void CheckAll()
        {
            // True when running as root on Unix or elevated on Windows.
            IsAdmin = Environment.IsPrivilegedProcess;
            // Drivers count as installed when libusb loads and initialises.
            AreDriversInstalled = IsLibUsbAvailable();
            IsEtcherRunning = AnyProcessRunning(EtcherProcessNames);
            AreInterferingMountersRunning = AnyProcessRunning(InterferingMounterNames);
        }

        public bool IsImageFile(string? path)
        {
            // The checks run in order, so File.Exists guards the Length read. disk.IMG passes,
            // disk.img.xz fails on its extension, and an empty .img fails on size.
            return !string.IsNullOrEmpty(path)
                   && Path.GetExtension(path).Equals(".img", StringComparison.OrdinalIgnoreCase)
                   && File.Exists(path)
                   && new FileInfo(path).Length > 0;
        }

        public static bool IsLinuxUdevRuleInstalled() => File.Exists(UdevRulePath);

        /// <summary>Writes the rule (directly as root, else through pkexec) and reloads udev.</summary>
        public async Task<bool> InstallLinuxUdevRuleAsync()
        {
            try
            {
                // As root the file is written directly; otherwise pkexec asks for credentials and
                // runs a shell that redirects printf's output into the rules file.
                if (Environment.IsPrivilegedProcess)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(UdevRulePath)!);
                    await File.WriteAllTextAsync(UdevRulePath, UdevRule);
                }
                else
                {
                    string script = $"printf '%s' '{UdevRule}' > {UdevRulePath}";
                    // Double quotes in the script are escaped because the whole script travels
                    // inside one double-quoted sh -c argument.
                    await RunAsync("pkexec", $"sh -c \"{script.Replace("\"", "\\\"")}\"");
                }

                // udevadm is looked up at these two paths only; without it the reload and trigger
                // are skipped.
                if (File.Exists("/usr/bin/udevadm") || File.Exists("/bin/udevadm"))
                {
                    await RunAsync("udevadm", "control --reload-rules");
                    // Reloading makes udev read the new rule; trigger replays events for USB
                    // devices already attached so they get the new permissions.
                    await RunAsync("udevadm", "trigger --subsystem-match=usb");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Could not install the udev rule: " + ex.Message, ex);
            }

            // Judged by the file, not by exit codes: an exception still yields true if the file
            // was written, and a cancelled pkexec prompt yields false unless the file was already
            // there.
            bool installed = IsLinuxUdevRuleInstalled();
            if (installed)
            {
                _logger.LogInfo($"USB boot access enabled ({UdevRulePath}).");
            }
            return installed;
        }

        public async Task InstallDriversAsync()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                await InstallLinuxUdevRuleAsync();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Every .inf under the program folder, at any depth, is installed one at a time;
                // pnputil's exit code is only logged, so a failed install does not stop the rest.
                var infFiles = Directory.GetFiles(AppContext.BaseDirectory, "*.inf", SearchOption.AllDirectories);
                if (infFiles.Length == 0)
                {
                    _logger.LogError($"No driver .inf files found under {AppContext.BaseDirectory}.");
                    return;
                }
                foreach (var inf in infFiles)
                {
                    _logger.LogInfo($"Installing driver {Path.GetFileName(inf)}...");
                    int exitCode = await RunAsync("pnputil", $"/add-driver \"{inf}\" /install");
                    _logger.LogInfo($"pnputil finished with exit code {exitCode}.");
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                _logger.LogInfo("On macOS libusb comes from Homebrew: brew install libusb");
            }
        }

        /// <summary>libusb can be initialised and exited; a missing library gives false.</summary>
        public static bool IsLibUsbAvailable()
        {
            try
            {
                IntPtr context = IntPtr.Zero;
                if (NativeLibUsb.libusb_init(ref context) != NativeLibUsb.LIBUSB_SUCCESS)
                {
                    return false;
                }
                NativeLibUsb.libusb_exit(context);
                return true;
            }
            catch (Exception)
            {
                // DllNotFoundException or EntryPointNotFoundException: libusb is not there.
                return false;
            }
        }

        private bool AnyProcessRunning(string[] names)
        {
            bool running = false;
            foreach (var name in names)
            {
                // The loop goes on past the first match so that every returned Process is
                // disposed.
                foreach (var process in _processManagerHelper.GetRunningProcessesByName(name))
                {
                    running = true;
                    process.Dispose();
                }
            }
            return running;
        }

        private async Task<int> RunAsync(string fileName, string arguments)
        {
            using Process? process = _processManagerHelper.StartProcess(fileName, arguments);
            if (process == null)
            {
                // -1 reports a process that could not be started.
                return -1;
            }
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
    }
}
