/*
 * Scans sysfs block devices on a worker thread and turns those that pass the USB filter into items
 * for the Select Device list. For each device it reads the size, walks up its resolved sysfs path
 * to the first folder holding a USB vendor id, and decides from that id, the size and
 * IncludeUsbFlashDrives whether to keep it. Skipped devices are logged internally with the values
 * that ruled them out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using cydetra.Services;
using cydetra.ViewModels;

namespace cydetra.Helpers
{
    /// <summary>
    /// Lists the drives that may be flashed: block devices behind the Systemcore's USB gadget,
    /// and, when IncludeUsbFlashDrives is set, other USB drives of 4 GB or more. A drive with no
    /// USB device above it (this computer's own disks) is never listed. Linux only.
    /// </summary>
    public class DriveDetector
    {
        private const string GadgetVid = "0a5c";
        private const string GadgetPid = "0104";
        // Drive makers count in decimal gigabytes.
        private const long MinimumUsbDriveBytes = 4_000_000_000;
        /// <summary>
        /// sysfs reports size in 512-byte units whatever the drive's own sector size.
        /// </summary>
        private const long SectorBytes = 512;

        private readonly ILogger _logger;

        public DriveDetector(ILogger logger)
        {
            _logger = logger;
        }

        public bool IncludeUsbFlashDrives { get; set; }

        /// <summary>The sysfs folder holding one entry per block device.</summary>
        public string SysBlockPath { get; set; } = "/sys/block";

        public Task<List<DriveInfoViewModel>> RefreshDrivesAsync()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                _logger.LogWarning("Drive detection is only available on Linux; no drives are listed.");
                return Task.FromResult(new List<DriveInfoViewModel>());
            }

            // Task.Run keeps the blocking sysfs reads off the caller's thread.
            return Task.Run(FindDrivesLinux);
        }

        private List<DriveInfoViewModel> FindDrivesLinux()
        {
            List<DriveInfoViewModel> ret = new List<DriveInfoViewModel>();

            if (!Directory.Exists(SysBlockPath))
                return ret;

            // Ordinal sorting gives a stable order, with sda before sdb.
            foreach (string dir in Directory.GetDirectories(SysBlockPath).OrderBy(d => d, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(dir);
                // A missing or unparsable size file gives 0, which skips the device below.
                // 62333952 sectors give 31914983424 bytes, shown as 31.9 GB.
                long sizeBytes = long.TryParse(ReadIfExists(Path.Combine(dir, "size")), out long sectors) ? sectors * SectorBytes : 0;

                // Walk up from the resolved sysfs path to the nearest USB device, as the serial
                // console's port scan does.
                string? vid = null, pid = null;
                // Entries in /sys/block are links into the device tree; their final target has the
                // USB device among its parents. A folder that is not a link keeps its own path.
                string? node = Directory.ResolveLinkTarget(dir, true)?.FullName ?? dir;
                // At most 10 levels are checked, and Path.GetDirectoryName gives null at the root,
                // which also ends the walk; vid stays null when no USB device is found.
                for (int hop = 0; node != null && hop < 10; node = Path.GetDirectoryName(node), hop++)
                {
                    vid = ReadIfExists(Path.Combine(node, "idVendor"));
                    if (vid != null)
                    {
                        pid = ReadIfExists(Path.Combine(node, "idProduct"));
                        break;
                    }
                }

                bool isSystemcore = string.Equals(vid, GadgetVid, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(pid, GadgetPid, StringComparison.OrdinalIgnoreCase);
                // The gadget drive is kept at any nonzero size and whatever IncludeUsbFlashDrives
                // says; other USB drives need both the setting and 4 GB.
                bool isLargeUsbDrive = vid != null && IncludeUsbFlashDrives && sizeBytes >= MinimumUsbDriveBytes;
                if (sizeBytes == 0 || !(isSystemcore || isLargeUsbDrive))
                {
                    _logger.LogInternalOnly($"Drive scan: skipped {name} (USB {vid ?? "none"}:{pid}, {sizeBytes} bytes).");
                    continue;
                }

                // Either sysfs text may be missing, so Trim drops the space left between empty
                // parts; an empty result falls back to "USB drive".
                string vendorAndModel = $"{ReadIfExists(Path.Combine(dir, "device", "vendor"))} {ReadIfExists(Path.Combine(dir, "device", "model"))}".Trim();
                string driveName = isSystemcore ? "Systemcore" : (vendorAndModel.Length > 0 ? vendorAndModel : "USB drive");
                string path = "/dev/" + name;
                ret.Add(new DriveInfoViewModel
                {
                    Name = driveName,
                    PhysicalDrivePath = path,
                    DriveDisplayText = $"{driveName} ({path}) - {sizeBytes / 1e9:0.0} GB",
                });
            }

            _logger.LogInternalOnly($"Drive scan: {ret.Count} target drive(s) found.");
            return ret;
        }

        private static string? ReadIfExists(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
