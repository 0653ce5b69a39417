/*
 * Tests drive detection and flashing against files in a temporary directory. DriveDetector reads a
 * fake sysfs tree of block devices, and plain files stand in for the image and the target drive.
 * xUnit creates a new instance for each test, so each test gets its own _root, which Dispose
 * deletes recursively.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using cydetra.Helpers;
using cydetra.ViewModels;
using Xunit;

namespace cydetra.Tests;

public class DriveTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cydetra-drives").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Adds block/NAME, a link into a device tree with the USB device (if any) four levels up.</summary>
    private void AddBlockDevice(string name, string? usbId, long sectors, string model = "")
    {
        // With this layout the block directory's fourth ancestor, usb-NAME, is the USB device
        // directory that holds idVendor and idProduct.
        string usb = Path.Combine(_root, "devices", "usb-" + name);
        string block = Path.Combine(usb, "1-1:1.0", "host0", "block", name);
        Directory.CreateDirectory(Path.Combine(block, "device"));
        Directory.CreateDirectory(Path.Combine(_root, "block"));
        // size counts 512-byte sectors: 15,625,000 sectors give the 8.0 GB expected below.
        File.WriteAllText(Path.Combine(block, "size"), sectors + "\n");
        // The vendor has a trailing space; the expected "SanDisk Cruzer" shows that it is trimmed
        // when joined to the model.
        File.WriteAllText(Path.Combine(block, "device", "vendor"), "SanDisk ");
        File.WriteAllText(Path.Combine(block, "device", "model"), model);
        if (usbId != null)
        {
            File.WriteAllText(Path.Combine(usb, "idVendor"), usbId.Split(':')[0] + "\n");
            File.WriteAllText(Path.Combine(usb, "idProduct"), usbId.Split(':')[1] + "\n");
        }
        // block/NAME is a symbolic link, as in sysfs, so the USB parent can only be reached by
        // following it.
        Directory.CreateSymbolicLink(Path.Combine(_root, "block", name), block);
    }

    [AvaloniaFact]
    public async Task Device_list_holds_the_Systemcore_and_with_the_flag_large_usb_drives()
    {
        using var vm = new FirmwareViewModel();
        // Without the flag only sdz is listed: sdd shares its USB ids but has zero size, vda has
        // no USB parent, and sdb and sdc carry other ids.
        AddBlockDevice("sdz", "0a5c:0104", 15_625_000);
        AddBlockDevice("sdb", "0781:5567", 31_250_000, "Cruzer");
        AddBlockDevice("sdc", "0781:5567", 3_900_000, "Small");
        AddBlockDevice("sdd", "0a5c:0104", 0);
        AddBlockDevice("vda", null, 200_000_000);
        var detector = new DriveDetector(vm) { SysBlockPath = Path.Combine(_root, "block") };

        var drive = Assert.Single(await detector.RefreshDrivesAsync());
        Assert.Equal(("Systemcore", "/dev/sdz", "Systemcore (/dev/sdz) - 8.0 GB"),
            (drive.Name, drive.PhysicalDrivePath, drive.DriveDisplayText));

        // With the flag, sdb (31,250,000 sectors, 16.0 GB) is added, while sdc at 3,900,000
        // sectors, about 2.0 GB, stays out.
        detector.IncludeUsbFlashDrives = true;
        Assert.Equal(new[] { "SanDisk Cruzer (/dev/sdb) - 16.0 GB", "Systemcore (/dev/sdz) - 8.0 GB" },
            (await detector.RefreshDrivesAsync()).Select(d => d.DriveDisplayText));
    }

    [AvaloniaFact]
    public async Task Flash_writes_the_image_to_the_drive_and_reports_progress()
    {
        using var vm = new FirmwareViewModel();
        // A seeded generator makes the image the same on every run; the drive file is 8 MB, so
        // only the first 5,000,000 bytes are compared.
        byte[] image = new byte[5_000_000];
        new Random(5).NextBytes(image);
        string imagePath = Path.Combine(_root, "os.img"), drivePath = Path.Combine(_root, "sdz");
        File.WriteAllBytes(imagePath, image);
        File.WriteAllBytes(drivePath, new byte[8_000_000]);
        vm.FinalUserImageToFlashPath = imagePath;
        vm.SelectedDriveForFlashing = new DriveInfoViewModel { Name = "Systemcore", PhysicalDrivePath = drivePath };

        await vm.FlashUserImageToSelectedDriveAsync();
        // Progress and log updates are posted to the UI thread and are only applied once its jobs
        // run.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(image, File.ReadAllBytes(drivePath).Take(image.Length));
        Assert.Equal((image.Length, image.Length), (vm.FlashProgressValue, vm.FlashProgressMaximum));
        Assert.Contains("Flashing completed successfully!", vm.OperationLog);
    }

    [AvaloniaFact]
    public async Task Flash_fails_on_a_verify_mismatch_or_a_missing_drive()
    {
        using var vm = new FirmwareViewModel();
        string imagePath = Path.Combine(_root, "os.img");
        File.WriteAllBytes(imagePath, new byte[] { 1, 2, 3 });
        var writer = new DiskImageWriterService(vm);

        // /dev/null takes the write but reads back nothing.
        Assert.False(await writer.FlashImageAsync("/dev/null", imagePath, "null", true, false, CancellationToken.None));
        // The missing drive path must not be created by the attempt; the failure goes to the log
        // instead.
        Assert.False(await writer.FlashImageAsync(Path.Combine(_root, "gone"), imagePath, "gone", false, true, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(_root, "gone")));
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Verification failed", vm.OperationLog);
        Assert.Contains("gone failed: Could not find file", vm.OperationLog);
    }
}
