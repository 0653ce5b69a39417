/*
 * Covers the Flash OS tab: the six status indicators and the Flash button, the image-file check,
 * choosing firmware from an .img or a .zip, and installing the Linux udev rule. Files go into a
 * temporary directory for each test, removed in Dispose. PickedFile replaces the file dialog, and
 * NullLogger discards every call. Status refresh is run by hand: Pump calls a private view-model
 * method and then runs the UI jobs it queued.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using cydetra.Helpers;
using cydetra.Services;
using cydetra.ViewModels;
using Xunit;

namespace cydetra.Tests;

public class FlashOsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cydetra-flashos-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string WriteFile(string name, int length)
    {
        // The files are zero-filled, so only their names and lengths matter to the checks.
        string path = System.IO.Path.Combine(_dir, name);
        File.WriteAllBytes(path, new byte[length]);
        return path;
    }

    private static void Pump(FirmwareViewModel vm)
    {
        // Reflection calls the private refresh and its return value is discarded; the RunJobs that
        // follows lets the queued status updates reach the view.
        typeof(FirmwareViewModel).GetMethod("RefreshAuxiliaryStatusesAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(vm, null);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Flash_button_is_enabled_only_when_all_six_checks_pass()
    {
        // CI runs as root with libusb installed, so permissions and drivers are OK here.
        using var vm = new FirmwareViewModel();
        var window = new Window { Content = new FirmwareView { DataContext = vm } };
        window.Show();
        var flashButton = window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "FlashButton");
        var indicators = window.GetVisualDescendants().OfType<Ellipse>().Where(e => e.Classes.Contains("statusIndicator") && e.IsVisible).ToList();
        Assert.Equal(6, indicators.Count);

        Pump(vm);
        Assert.False(flashButton.IsEnabled);
        // With no image and no drive, exactly two indicators carry statusNotOk.
        Assert.Equal(2, indicators.Count(e => e.Classes.Contains("statusNotOk")));

        vm.FinalUserImageToFlashPath = WriteFile("os.img", 4096);
        Pump(vm);
        // An image alone still leaves the button disabled until a drive is chosen as well.
        Assert.False(flashButton.IsEnabled);

        vm.SelectedDriveForFlashing = new DriveInfoViewModel { Name = "Systemcore", PhysicalDrivePath = "/dev/sdz" };
        Pump(vm);
        Assert.True(flashButton.IsEnabled);
        Assert.All(indicators, e => Assert.Contains("statusOk", e.Classes));
        window.Close();
    }

    [Fact]
    public void Image_check_needs_an_existing_non_empty_img()
    {
        var checker = new SystemHealthChecker(new NullLogger(), new ProcessManagerHelper(new NullLogger()));
        // The extension check ignores case; empty, wrong-extension, missing and null paths all
        // fail.
        Assert.True(checker.IsImageFile(WriteFile("a.IMG", 1)));
        Assert.False(checker.IsImageFile(WriteFile("empty.img", 0)));
        Assert.False(checker.IsImageFile(WriteFile("a.iso", 1)));
        Assert.False(checker.IsImageFile(System.IO.Path.Combine(_dir, "missing.img")));
        Assert.False(checker.IsImageFile(null));
    }

    private string WriteZip(params string[] entries)
    {
        // Every call writes os.zip at the same path, one entry per name with 16 zero bytes; a name
        // containing a slash becomes an entry inside a folder.
        string path = System.IO.Path.Combine(_dir, "os.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var stream = zip.CreateEntry(entry).Open();
            stream.Write(new byte[16]);
        }
        return path;
    }

    [AvaloniaTheory]
    [InlineData(null, true)]
    [InlineData("os.img", true)]
    [InlineData("readme.txt", false)]
    [InlineData("a.img,b.img", false)]
    [InlineData("sub/os.img", false)]
    public async Task Select_os_takes_an_img_or_a_zip_with_exactly_one_img_at_its_root(string? zipEntries, bool ok)
    {
        // null picks a bare .img; otherwise the comma-separated names become zip entries. Only a
        // single os.img at the root of the zip is accepted.
        string picked = zipEntries == null ? WriteFile("direct.img", 16) : WriteZip(zipEntries.Split(','));
        var logger = new NullLogger();
        var manager = new FirmwareFileManager(logger, new PickedFile(picked));
        var window = new Window();
        window.Show();
        try
        {
            Assert.Equal(ok, await manager.BrowseAndPrepareFirmwareAsync(window));
            // The source path is kept even when preparation fails.
            Assert.Equal(picked, manager.SourceFirmwarePath);
            if (ok)
            {
                Assert.True(File.Exists(manager.FinalImagePath));
                Assert.EndsWith(".img", manager.FinalImagePath);
            }
            else
            {
                Assert.Null(manager.FinalImagePath);
                Assert.NotNull(manager.ErrorMessage);
            }
        }
        finally
        {
            manager.Cleanup();
        }
    }

    [AvaloniaFact]
    public async Task Enable_usb_boot_access_installs_the_udev_rule()
    {
        // The test writes into a system directory, so it needs root. An existing rule is saved and
        // removed, then restored in finally; a rule that did not exist before is deleted there.
        const string rulePath = "/etc/udev/rules.d/60-cydetra-usbboot.rules";
        byte[]? saved = File.Exists(rulePath) ? File.ReadAllBytes(rulePath) : null;
        if (saved != null) File.Delete(rulePath);
        try
        {
            using var vm = new FirmwareViewModel();
            var view = new FirmwareView { DataContext = vm };
            var window = new Window { Content = view };
            window.Show();
            var installButton = view.FindControl<Button>("InstallDriversButton")!;
            // Opening the flyout and running the UI jobs brings its panels into being, with the
            // Linux panel shown on this host.
            installButton.Flyout!.ShowAt(installButton);
            Dispatcher.UIThread.RunJobs();
            Assert.True(view.FindControl<StackPanel>("LinuxDriverPanel")!.IsVisible);
            Assert.False(view.FindControl<StackPanel>("WindowsDriverPanel")!.IsVisible);
            var udevStatus = view.FindControl<Ellipse>("LinuxUdevStatus")!;
            Assert.Contains("statusNotOk", udevStatus.Classes);

            view.FindControl<Button>("InstallLinuxUdevRuleButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Polls up to 100 times at 20 ms, about two seconds, for the indicator to turn OK.
            for (int i = 0; i < 100 && !udevStatus.Classes.Contains("statusOk"); i++)
            {
                await Task.Delay(20);
                Dispatcher.UIThread.RunJobs();
            }

            Assert.Contains("statusOk", udevStatus.Classes);
            Assert.Contains("ATTRS{idVendor}==\"0a5c\"", File.ReadAllText(rulePath));
            window.Close();
        }
        finally
        {
            if (saved != null) File.WriteAllBytes(rulePath, saved); else if (File.Exists(rulePath)) File.Delete(rulePath);
        }
    }

    private sealed class NullLogger : ILogger
    {
        public void LogInfo(string message) { }
        public void LogWarning(string message) { }
        public void LogError(string message, Exception? ex = null) { }
        public void LogDebug(string message) { }
        public void LogInternalOnly(string message) { }
        public void UpdateFlashProgress(long bytesWritten, long totalBytes) { }
    }

    /// <summary>A file dialog that "picks" a fixed file, through the window's storage provider.</summary>
    private sealed class PickedFile(string path) : IFileDialogService
    {
        /// <summary>
        /// Resolves the fixed path through the storage provider of the window the visual belongs
        /// to; the options are ignored.
        /// </summary>
        public Task<IStorageFile?> OpenFileAsync(Avalonia.Visual visualContext, FilePickerOpenOptions options) =>
            TopLevel.GetTopLevel(visualContext)!.StorageProvider.TryGetFileFromPathAsync(path);
    }
}
