/*
 * Drives the USB boot service and two view models against a CM5 device process, first asking it to
 * power-cycle by writing a file beside the test assembly. Each test waits on log text, a status or
 * the FileServerCompleted event, then stops the service and checks logged lines, reported metadata
 * or the result. The last test needs no device: it checks the order in which boot files are looked
 * up. Because the tests share one device and one power-cycle file, the assembly turns off parallel
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using cydetra.Helpers;
using cydetra.Services;
using cydetra.ViewModels;
using Xunit;

namespace cydetra.Tests;

/// <summary>USB boot against the CM5 stand-in, which the test build puts beside this assembly.</summary>
public class UsbBootTests
{
    /// <summary>
    /// Polls every 100 ms. The condition is checked before each delay, so a condition that is
    /// already true returns at once. Once the deadline passes, the next false check fails the test.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    /// <summary>Asks the CM5 stand-in for a power-cycle, so that it is back in USB boot mode (ROM stage).</summary>
    private static void PowerCycleCm5() => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "power-cycle"), "");

    /// <summary>
    /// Puts info, warning, error and debug messages into one list and drops internal-only messages
    /// and progress. The lock guards the list against adds from more than one thread.
    /// </summary>
    private sealed class ListLogger : ILogger
    {
        public List<string> Lines { get; } = new();
        public void LogInfo(string message) { lock (Lines) Lines.Add(message); }
        public void LogWarning(string message) => LogInfo(message);
        public void LogError(string message, Exception? exception = null) => LogInfo(message);
        public void LogDebug(string message) => LogInfo(message);
        public void LogInternalOnly(string message) { }
        public void UpdateFlashProgress(long bytesWritten, long totalBytes) { }
    }

    [AvaloniaFact]
    public async Task Flash_OS_loop_sends_the_bootcode_and_serves_the_gadget_files()
    {
        // Power-cycles first, so the device is back in its ROM stage before the view model starts
        // rpiboot.
        PowerCycleCm5();
        using var vm = new FirmwareViewModel();
        await vm.RunRpiBootToExposeDriveAsync();
        // Waits for the Done command before stopping, so the log holds the whole serving run when
        // the asserts read it.
        await WaitFor(() => vm.OperationLog.Contains("Second stage boot server finished (Done command)"));
        vm.StopRpiBootProcess();

        Assert.Contains("Sending 'bootcode5.bin'", vm.OperationLog);
        Assert.Contains("ReadFile: Sending file 'boot.img'", vm.OperationLog);
    }

    [AvaloniaFact]
    public async Task Write_Bootloader_sends_the_chosen_boot_order_and_shows_the_CM5_result()
    {
        PowerCycleCm5();
        using var vm = new RecoveryViewModel();
        // Showing the tab comes before the wait on CanWriteBootloader, and OnTabHidden closes it
        // after the write.
        vm.OnTabShown();
        await WaitFor(() => vm.CanWriteBootloader);
        Assert.Equal("CM5 connected in flash mode. Ready to write.", vm.DetectionText);

        vm.SelectedBootOrder = vm.BootOrderOptions.Single(o => o.Label == "USB only");
        await vm.WriteBootloaderAsync();
        // The write is done only when the status carries the device's EEPROM_UPDATE result and the
        // recovery is no longer running.
        await WaitFor(() => vm.RecoveryStatus.Contains("EEPROM_UPDATE") && !vm.IsRecoveryRunning);
        vm.OnTabHidden();

        Assert.StartsWith("Bootloader written. CM5 reports EEPROM_UPDATE = success. Boot order is now 0xf4 (USB only).", vm.RecoveryStatus);
        // The CM5 reports the hash of the image it received: the one prepared, with the new boot order.
        var prepared = File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "limelight_eeprom_payload", "pieeprom.bin"));
        // The expected hash is the lowercase hex SHA-256 of the image the view model prepared in
        // the temp folder.
        Assert.Contains("EEPROM image hash: " + Convert.ToHexString(SHA256.HashData(prepared)).ToLowerInvariant(), vm.RecoveryLog);
        // The trailing newline makes the match exact, so a longer value such as 0xf41 would fail.
        Assert.Contains("BOOT_ORDER=0xf4\n", EepromImage.ReadBootConfig(prepared));
    }

    [Fact]
    public async Task Older_chip_is_staged_by_its_serial_number_index_and_served_after_one_bootcode()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var name in new[] { "bootcode4.bin", "config.txt", "boot.img", "cmdline.txt" })
            File.WriteAllText(Path.Combine(dir, name), "placeholder " + name);
        var logger = new ListLogger();
        var completed = new TaskCompletionSource();
        using var service = new RpiBootLibUsbDotNetService(logger) { PayloadDirectoryOverride = dir };
        service.FileServerCompleted += () => completed.TrySetResult();
        // The CM5 stand-in comes back from its power-cycle as a BCM2711.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "power-cycle"), "2711");
        service.Start(_ => { });
        // WaitAsync throws a TimeoutException if the server has not completed within 30 seconds.
        await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        service.Stop();

        // Single checks that bootcode4.bin was sent exactly once.
        Assert.Single(logger.Lines, line => line.Contains("Sending 'bootcode4.bin'"));
        Assert.Contains(logger.Lines, line => line.Contains("ReadFile: Sending file 'boot.img'"));
    }

    [Fact]
    public async Task Device_metadata_is_split_into_names_and_values_and_a_bad_signature_is_a_failure()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var bundled = Path.Combine(AppContext.BaseDirectory, "rpiboot_files", "recovery5");
        foreach (var name in new[] { "bootcode5.bin", "pieeprom.bin" })
            File.Copy(Path.Combine(bundled, name), Path.Combine(dir, name));
        // The signature is made over the single byte 1 instead of the copied pieeprom.bin, so it
        // does not match the image.
        File.WriteAllText(Path.Combine(dir, "pieeprom.sig"), EepromImage.MakeSignature(new byte[] { 1 }));
        var metadata = new List<(string Key, string Value)>();
        var completed = new TaskCompletionSource();

        using var service = new RpiBootLibUsbDotNetService(new ListLogger())
        {
            Payload = RpiBootPayload.EepromRecovery,
            PayloadDirectoryOverride = dir
        };
        service.MetadataReceived += (key, value) => metadata.Add((key, value));
        service.FileServerCompleted += () => completed.TrySetResult();
        PowerCycleCm5();
        service.Start(_ => { });
        await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        service.Stop();

        // The keys must arrive in exactly this order. Because of the mismatched signature, the
        // first value must not be success.
        Assert.Equal(new[] { "EEPROM_UPDATE", "USER_SERIAL_NUM", "EEPROM_HASH" }, metadata.Select(m => m.Key));
        Assert.NotEqual("success", metadata[0].Value);
    }

    [Fact]
    public void Boot_files_come_from_the_overlay_then_the_archive_then_the_folder_then_the_fallback()
    {
        // The overlay folder 2712 holds only a. The archive holds a and b under 2712 and c under
        // 2711. The plain folder holds b and c, and the fallback answers only d.
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "2712"));
        File.WriteAllText(Path.Combine(dir, "2712", "a"), "overlay");
        using (var tar = new TarWriter(File.Create(Path.Combine(dir, "bootfiles.bin"))))
            foreach (var name in new[] { "2712/a", "2712/b", "2711/c" })
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.ASCII.GetBytes("archive")) });
        File.WriteAllText(Path.Combine(dir, "b"), "folder");
        File.WriteAllText(Path.Combine(dir, "c"), "folder");

        string? Get(string name)
        {
            var bytes = BootFileUtils.TryGetFileBytes(name, dir, 0x2712, _ => "2712", new ListLogger(), false, "bootfiles.bin",
                (fileName, _) => fileName == "d" ? Encoding.ASCII.GetBytes("fallback") : null);
            return bytes == null ? null : Encoding.ASCII.GetString(bytes);
        }

        // With chip 0x2712, a comes from the overlay before the archive. b comes from the archive
        // before the folder. c is found only in the folder, because the archive's copy of c sits
        // under 2711. d comes from the fallback, and e is found nowhere, so it is null.
        Assert.Equal(new[] { "overlay", "archive", "folder", "fallback", null }, new[] { "a", "b", "c", "d", "e" }.Select(Get));
    }
}
