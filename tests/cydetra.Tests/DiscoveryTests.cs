using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Xunit;

namespace cydetra.Tests;

/// <summary>
/// Find Devices through LimelightsView, against stubs/camera-standin.py on a loopback address.
/// </summary>
public class DiscoveryTests
{
    private const string Address = "127.0.9.1";
    private const int Port = 48510;

    [AvaloniaFact]
    public void Round_lists_both_cameras_and_upgrades_the_dual_one_in_place()
    {
        using var standIn = StartStandIn();
        var (window, view) = Open();
        var log = view.FindControl<TextBox>("LogAreaTextBox")!;

        Click(view);
        // The condition waits for a V2 entry as well as the count, because cam-rear is first
        // listed as V1 and only upgraded later; waiting on the count alone could pass before the
        // upgrade.
        WaitFor(() => view.DiscoveredLimelights.Count == 2 && view.DiscoveredLimelights.Any(d => d.Version == 2));

        // Single on each hostname also shows that the upgrade replaced the cam-rear entry rather
        // than adding a second one.
        var front = view.DiscoveredLimelights.Single(d => d.Hostname == "cam-front");
        var rear = view.DiscoveredLimelights.Single(d => d.Hostname == "cam-rear");
        Assert.Equal(new[] { "● primary: 127.0.0.2 (active)" }, front.DisplayInterfaces.Select(i => i.DisplayText));
        Assert.Equal(new[] { "● eth0: 127.0.0.3 (active)", "○ usb0: 127.0.1.3" }, rear.DisplayInterfaces.Select(i => i.DisplayText));
        Assert.Equal("255.255.255.0", rear.NetworkInterfaces[1].Netmask);
        Assert.Contains("Discovered: cam-rear (127.0.0.3) - Protocol V1", log.Text);
        Assert.Contains("Updated: cam-rear (127.0.0.3) - Upgraded to Protocol V2", log.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void Second_round_starts_from_an_empty_list()
    {
        using var standIn = StartStandIn();
        var (window, view) = Open();
        Click(view);
        WaitFor(() => view.DiscoveredLimelights.Count == 2 && view.DiscoveredLimelights.Any(d => d.Version == 2));

        // The list is checked straight after the click, with no UI jobs run, so it has to be
        // cleared within the click handling itself.
        Click(view);
        Assert.Empty(view.DiscoveredLimelights);
        WaitFor(() => view.DiscoveredLimelights.Count == 2 && view.DiscoveredLimelights.Any(d => d.Version == 2));
        window.Close();
    }

    [AvaloniaFact]
    public void Unreadable_answers_are_ignored()
    {
        using var camera = new UdpClient(new IPEndPoint(IPAddress.Parse(Address), Port));
        Environment.SetEnvironmentVariable("DISCOVERY_ADDRESS", Address);
        var (window, view) = Open();
        Click(view);
        WaitFor(() => camera.Available > 0);

        // Receive fills in the probe's sender, which is the endpoint the answers go back to.
        IPEndPoint? program = null;
        camera.Receive(ref program);
        // Malformed JSON, JSON with no hostname and no interfaces, then one readable answer; the
        // readable one is sent last, so a single listed camera shows that the first two were
        // dropped.
        foreach (var answer in new[] { "{not json", "{\"interfaces\": []}", "cydetra camera v1 cam-ok" })
        {
            camera.Send(Encoding.UTF8.GetBytes(answer), program);
        }

        WaitFor(() => view.DiscoveredLimelights.Count > 0);
        Assert.Equal("cam-ok", Assert.Single(view.DiscoveredLimelights).Hostname);
        window.Close();
    }

    [AvaloniaFact]
    public void Round_that_fails_is_logged()
    {
        // A mistyped address: the round fails before any probe is sent.
        Environment.SetEnvironmentVariable("DISCOVERY_ADDRESS", "127.0.0.300");
        var (window, view) = Open();
        var log = view.FindControl<TextBox>("LogAreaTextBox")!;
        Click(view);
        WaitFor(() => log.Text!.Contains("Discovery failed: "));
        window.Close();
    }

    private static (Window, LimelightsView) Open()
    {
        var view = new LimelightsView();
        var window = new Window { Content = view };
        window.Show();
        return (window, view);
    }

    private static void Click(LimelightsView view)
    {
        view.FindControl<Button>("FindLimelightsButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// Polls every 10 ms for up to five seconds, running queued UI-thread jobs before each check so
    /// that work the view posted can finish; on timeout the test fails.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            if (done())
            {
                return;
            }
            Thread.Sleep(10);
        }
        Assert.Fail("timed out");
    }

    /// <summary>
    /// Starts the stand-in with a V1-only camera and a dual one, and points discovery at it.
    /// </summary>
    private static StandIn StartStandIn()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "camera-standin.py")))
        {
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        }

        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        // The arguments are the script, the bind address, the port, then one spec per camera;
        // cam-rear is the dual camera and gets two interfaces with prefix lengths.
        foreach (var argument in new[] { Path.Combine(root, "stubs", "camera-standin.py"), Address, Port.ToString(),
            "cam-front:1", "cam-rear:12:eth0=127.0.0.3/8,usb0=127.0.1.3/24" })
        {
            start.ArgumentList.Add(argument);
        }

        var process = Process.Start(start)!;
        process.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("DISCOVERY_ADDRESS", Address);
        return new StandIn(process);
    }

    private sealed record StandIn(Process Process) : IDisposable
    {
        public void Dispose()
        {
            Process.Kill();
            Process.Dispose();
        }
    }
}
