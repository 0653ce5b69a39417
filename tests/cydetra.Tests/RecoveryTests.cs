/*
 * Exercises the Bootloader tab's recovery view model. The tests cover the F12 gesture that toggles
 * the console, the serial console against a shell on a pseudo-terminal, BOOT_ORDER rewriting in
 * the boot.conf sent with an EEPROM image, and the size limit of the boot-config block. Reflection
 * sets a private timestamp to fake slow key presses.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using cydetra.Helpers;
using cydetra.ViewModels;
using cydetra.Views;
using Xunit;

namespace cydetra.Tests;

public class RecoveryTests
{
    [AvaloniaFact]
    public void F12_five_quick_presses_on_the_Bootloader_tab_toggle_the_console()
    {
        using var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // Index 2 is the Bootloader tab; F12 only counts while that tab is selected.
        vm.SelectedNavigationItem = vm.NavigationItems[2];
        var recovery = vm.RecoveryVm;
        var console = ((RecoveryView)vm.NavigationItems[2].Content!).FindControl<Border>("ConsolePanel")!;
        void Press(int times)
        {
            for (int i = 0; i < times; i++) window.KeyPressQwerty(PhysicalKey.F12, RawInputModifiers.None);
            Dispatcher.UIThread.RunJobs();
        }

        // Four presses do nothing, the fifth shows the console, and five more hide it again.
        Press(4);
        Assert.False(console.IsVisible);
        Press(1);
        Assert.True(console.IsVisible);
        Press(5);
        Assert.False(recovery.IsConsoleVisible);

        // Presses more than two seconds apart never add up.
        var lastPress = typeof(RecoveryViewModel).GetField("_lastDebugKeyPressUtc", BindingFlags.NonPublic | BindingFlags.Instance)!;
        for (int i = 0; i < 5; i++)
        {
            // Setting the last press to three seconds ago before each press makes every press look
            // like the first of a new run.
            lastPress.SetValue(recovery, DateTime.UtcNow.AddSeconds(-3));
            Press(1);
        }
        Assert.False(recovery.IsConsoleVisible);

        // Once the tab is left, F12 no longer reaches it.
        vm.SelectedNavigationItem = vm.NavigationItems[0];
        Dispatcher.UIThread.RunJobs();
        Press(5);
        Assert.False(recovery.IsConsoleVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Console_sends_a_command_to_the_serial_port_and_shows_the_answer_without_escapes()
    {
        // A shell behind a pseudo-terminal stands for the Systemcore's serial console. It runs in
        // its own session without job control, so it never stops the test's process group.
        var shell = Process.Start(new ProcessStartInfo("python3", new[] { "-c",
            "import os,pty; m,s=pty.openpty(); os.set_inheritable(s,True); print(os.ttyname(s),flush=True); " +
            "[os.dup2(m,f) for f in (0,1,2)]; os.setsid(); os.execvp('sh',['sh','+m'])" }) { RedirectStandardOutput = true })!;
        using var vm = new RecoveryViewModel();
        try
        {
            // The Python helper runs sh on the pseudo-terminal's master side and prints the
            // slave's device name, which is opened here as the serial port.
            vm.SelectedSerialPort = new SerialPortInfo { PortName = shell.StandardOutput.ReadLine()! };
            await vm.ToggleConsoleConnectionCommand.ExecuteAsync(null);
            // ConsoleStatus is used as the assertion message, so a failed connection reports its
            // reason.
            Assert.True(vm.IsConsoleConnected, vm.ConsoleStatus);

            // printf wraps "hi" in colour escape sequences; the checks below expect plain "hi
            // there" and a newline, with no ESC character left.
            vm.CommandInput = @"printf '\033[1;32mhi\033[0m there\n'";
            vm.SendCommandCommand.Execute(null);
            for (int i = 0; i < 100 && !vm.ConsoleOutput.Contains("hi there"); i++)
            {
                await Task.Delay(50);
                Dispatcher.UIThread.RunJobs();
            }
            Assert.Contains("hi there\n", vm.ConsoleOutput);
            Assert.DoesNotContain("\x1b", vm.ConsoleOutput, StringComparison.Ordinal);
            await vm.ToggleConsoleConnectionCommand.ExecuteAsync(null);
        }
        finally
        {
            // Kill(true) ends the whole process tree, including sh.
            shell.Kill(true);
        }
    }

    [AvaloniaFact]
    public async Task Written_boot_conf_replaces_the_BOOT_ORDER_line_or_appends_one()
    {
        // The placeholder recovery payload that the test build puts beside this assembly.
        var payload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rpiboot_files", "recovery5");
        try
        {
            using var vm = new RecoveryViewModel { IsCm5InUsbBootMode = true };
            vm.SelectedBootOrder = vm.BootOrderOptions[1];
            // The first template has CRLF endings and a spaced BOOT_ORDER line, which is replaced
            // in place while the output uses LF. The second has no BOOT_ORDER line, so one is
            // appended and the trailing blank line is dropped.
            Assert.Equal("[all]\nBOOT_UART=0\nBOOT_ORDER=0xf4\nNET=1\n",
                await WriteWith(vm, payload, "[all]\r\nBOOT_UART=0\r\n BOOT_ORDER = 0xf2461\r\nNET=1\r\n"));
            Assert.Equal("[all]\nBOOT_UART=0\nBOOT_ORDER=0xf4\n", await WriteWith(vm, payload, "[all]\nBOOT_UART=0\n\n"));
        }
        finally
        {
            File.Delete(Path.Combine(payload, "boot.conf"));
        }
    }

    [Fact]
    public void Boot_config_may_fill_its_block_up_to_the_next_section_but_not_into_it()
    {
        var image = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "rpiboot_files", "recovery5", "pieeprom.bin"));
        // A section right after the 4 KB block that holds bootconf.txt (at 64 KB, its data 24 bytes in).
        BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(68 * 1024), 0x55aaf00f);
        BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(68 * 1024 + 4), 0);
        // The block is 4096 bytes and its data starts 24 bytes in, which leaves 4072 bytes. A
        // config of exactly that length round-trips, and one more byte throws.
        var fits = new string('#', 4096 - 24);
        Assert.Equal(fits, EepromImage.ReadBootConfig(EepromImage.WithBootConfig(image, fits)));
        Assert.Throws<InvalidOperationException>(() => EepromImage.WithBootConfig(image, fits + "#"));
    }

    /// <summary>Writes with the given boot.conf template; returns the boot.conf inside the EEPROM image sent.</summary>
    private static async Task<string?> WriteWith(RecoveryViewModel vm, string payload, string template)
    {
        File.WriteAllText(Path.Combine(payload, "boot.conf"), template);
        await vm.WriteBootloaderCommand.ExecuteAsync(null);
        // The write is stopped after it starts; the files it prepared are then read from the
        // temporary payload directory.
        await vm.StopEepromWriteCommand.ExecuteAsync(null);
        var sent = Path.Combine(Path.GetTempPath(), "limelight_eeprom_payload");
        var config = EepromImage.ReadBootConfig(File.ReadAllBytes(Path.Combine(sent, "pieeprom.bin")));
        // The boot.conf sent with the image must match the copy embedded in pieeprom.bin.
        Assert.Equal(File.ReadAllText(Path.Combine(sent, "boot.conf")), config);
        return config;
    }
}
