using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace cydetra.Helpers
{
    /// <summary>
    /// Connects to a SystemCore over its USB CDC-ACM serial gadget — a
    /// serial shell without waiting for an IP address. On Linux/macOS the gadget enumerates as
    /// ttyACMx / cu.usbmodemxx (Linux and macOS have built-in drivers); on Windows it is COMx.
    /// </summary>
    public sealed class SystemcoreSerialConsole : IDisposable
    {
        private const int GadgetVid = 0x0A5C;
        private const int GadgetPid = 0x0104;
        private const int BaudRate = 115200;

        // Strips terminal escape sequences (autocompletion / color probes the SystemCore sends).
        private static readonly Regex AnsiEscapeRegex = new Regex(
            @"\x1B\[[0-?]*[ -/]*[@-~]|\x1B[@-Z\\-_]|\x07",
            RegexOptions.Compiled);

        private SerialPort? _port;
        private CancellationTokenSource? _readCts;
        private Task? _readTask;

        public bool IsConnected => _port?.IsOpen ?? false;
        public string? ConnectedPortName => IsConnected ? _port?.PortName : null;

        /// <summary>Raw serial text from the device (lines, prompts, echo). Fired off the UI thread.</summary>
        public event Action<string>? OutputReceived;
        /// <summary>Fires when the port drops unexpectedly (e.g. unplug).</summary>
        public event Action<string>? Disconnected;

        #region Port discovery

        /// <summary>
        /// Lists candidate ports, SystemCore gadgets first. The VID/PID pair is trusted only where
        /// it is actually reliable (Windows, Linux); on macOS ioreg is cross-checked before a
        /// cu.usbmodem port is marked SystemCore.
        /// </summary>
        public static List<SerialPortInfo> FindPorts()
        {
            List<SerialPortInfo> found = new List<SerialPortInfo>();

            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    found.AddRange(FindPortsWindows());
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    found.AddRange(FindPortsLinux());
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    found.AddRange(FindPortsMac());
            }
            catch { /* fall through to the basic port list */ }

            string[] portNames;
            try
            {
                portNames = SerialPort.GetPortNames();
            }
            catch
            {
                portNames = Array.Empty<string>();
            }

            foreach (string name in portNames)
            {
                // Ports the platform scan already found keep their richer entry. Names seen only
                // by GetPortNames are added as plain entries with IsSystemcore false.
                if (found.Any(r => string.Equals(r.PortName, name, StringComparison.OrdinalIgnoreCase)))
                    continue;
                found.Add(new SerialPortInfo { PortName = name });
            }

            // Ports marked SystemCore sort first, because true orders above false descending. Ties
            // sort by name, ignoring case.
            return found
                .OrderByDescending(r => r.IsSystemcore)
                .ThenBy(r => r.PortName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static IEnumerable<SerialPortInfo> FindPortsWindows()
        {
            List<SerialPortInfo> ret = new List<SerialPortInfo>();

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return ret;

            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                @"SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");

            foreach (ManagementObject device in searcher.Get().Cast<ManagementObject>())
            {
                string name = device["Name"]?.ToString() ?? "";
                string pnp = device["PNPDeviceID"]?.ToString() ?? "";

                Match match = Regex.Match(name, @"\((COM\d+)\)");
                if (!match.Success)
                    continue;

                // Windows PNP IDs hold VID/PID as uppercase four-digit hex, e.g.
                // "VID_0A5C&PID_0104".
                bool isGadget = pnp.IndexOf($"VID_{GadgetVid:X4}&PID_{GadgetPid:X4}",
                    StringComparison.OrdinalIgnoreCase) >= 0;

                ret.Add(new SerialPortInfo
                {
                    PortName = match.Groups[1].Value,
                    Description = isGadget ? "USB serial gadget"
                        : name.Replace("(" + match.Groups[1].Value + ")", "").Trim(),
                    IsSystemcore = isGadget,
                });
            }

            return ret;
        }

        private static IEnumerable<SerialPortInfo> FindPortsLinux()
        {
            List<SerialPortInfo> ret = new List<SerialPortInfo>();

            if (!Directory.Exists("/sys/class/tty"))
                return ret;

            foreach (string dir in Directory.GetDirectories("/sys/class/tty"))
            {
                string name = Path.GetFileName(dir);
                if (!name.StartsWith("ttyACM") && !name.StartsWith("ttyUSB"))
                    continue;

                string? vid = null, pid = null, product = null;
                try
                {
                    // Walk up to the nearest USB ancestor that exposes idVendor/idProduct.
                    string? node = Directory.ResolveLinkTarget(dir, true)?.FullName ?? dir;
                    // The walk up from the resolved sysfs path stops at the first idVendor found,
                    // or after ten levels, or at the root.
                    for (int hop = 0; node != null && hop < 10; node = Path.GetDirectoryName(node), hop++)
                    {
                        string vidFile = Path.Combine(node, "idVendor");
                        if (File.Exists(vidFile))
                        {
                            vid = File.ReadAllText(vidFile).Trim();
                            pid = ReadIfExists(Path.Combine(node, "idProduct"));
                            product = ReadIfExists(Path.Combine(node, "product"));
                            break;
                        }
                    }
                }
                catch { /* best-effort */ }

                // sysfs holds VID/PID as lowercase four-digit hex, e.g. "0a5c" and "0104". A port
                // with no USB ancestor leaves vid null and is never marked.
                bool isGadget = string.Equals(vid, $"{GadgetVid:x4}", StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(pid, $"{GadgetPid:x4}", StringComparison.OrdinalIgnoreCase);

                ret.Add(new SerialPortInfo
                {
                    PortName = "/dev/" + name,
                    Description = product ?? (vid != null ? $"USB {vid}:{pid}" : ""),
                    IsSystemcore = isGadget,
                });
            }

            return ret;
        }

        private static IEnumerable<SerialPortInfo> FindPortsMac()
        {
            List<SerialPortInfo> ret = new List<SerialPortInfo>();

            if (!Directory.Exists("/dev"))
                return ret;

            List<string> gadgetSerials = MacGadgetSerials();

            foreach (string dev in Directory.GetFiles("/dev", "cu.*"))
            {
                string name = Path.GetFileName(dev);
                if (!name.StartsWith("cu.usbmodem") && !name.StartsWith("cu.usbserial"))
                    continue;

                // cu.usbmodem* is the SystemCore gadget's shape on macOS (its built-in CDC driver
                // derives the name from the serial number). Generic USB-serial dongles land on
                // cu.usbserial, so for the modem shape require agreement with ioreg — its USB
                // Serial Number — unless ioreg reports no matching serials at all.
                bool isModem = name.StartsWith("cu.usbmodem");
                // With no matching serials from ioreg, every cu.usbmodem port is marked
                // SystemCore. Otherwise the port name must contain one of the reported serials.
                bool isGadget = isModem &&
                                (gadgetSerials.Count == 0 ||
                                 gadgetSerials.Any(s => name.Contains(s, StringComparison.OrdinalIgnoreCase)));

                ret.Add(new SerialPortInfo
                {
                    PortName = dev,
                    Description = isModem ? "USB modem/ACM" : "USB serial",
                    IsSystemcore = isGadget,
                });
            }

            return ret;
        }

        /// <summary>
        /// Serial numbers of VID 0x0A5C / PID 0x0104 USB devices (from ioreg), or empty if
        /// ioreg isn't available.
        /// </summary>
        private static List<string> MacGadgetSerials()
        {
            List<string> found = new List<string>();

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("ioreg", "-p IOUSB -l -w0");
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                using Process? p = Process.Start(psi);
                if (p == null)
                    return found;

                string output = p.StandardOutput.ReadToEnd();
                // Output is read to the end before waiting, so a full pipe cannot stall the child.
                // The 3 s wait only bounds reaping it.
                p.WaitForExit(3000);

                // ioreg -l prints each USB device node as "+-o ..." followed by a property
                // block; split the dump per device node, match idVendor/idProduct, and take
                // that device's "USB Serial Number".
                foreach (string node in output.Split("+-o"))
                {
                    // ioreg prints idVendor/idProduct in decimal, so the constants are
                    // interpolated as decimal numbers; \b keeps a longer number from matching by
                    // prefix.
                    if (!Regex.IsMatch(node, $"\"idVendor\"\\s*=\\s*{GadgetVid}\\b"))
                        continue;
                    if (!Regex.IsMatch(node, $"\"idProduct\"\\s*=\\s*{GadgetPid}\\b"))
                        continue;

                    Match serial = Regex.Match(node, "\"USB Serial Number\"\\s*=\\s*\"([^\"]+)\"");
                    if (serial.Success)
                        found.Add(serial.Groups[1].Value);
                }
            }
            catch { /* ioreg unavailable */ }

            return found;
        }

        private static string? ReadIfExists(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch { return null; }
        }

        #endregion

        #region Connection

        /// <summary>
        /// Opens the port and starts the background read loop. DTR/RTS are force-asserted —
        /// some host stacks leave them off, and the device gates on DTR ("console ready").
        /// </summary>
        public void Connect(string portName)
        {
            // Any earlier connection is torn down first, so at most one read loop runs per
            // instance.
            Disconnect();

            SerialPort port = new SerialPort(portName, BaudRate, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                DtrEnable = true,
                RtsEnable = true,
                ReadTimeout = 500,
                WriteTimeout = 2000,
                Encoding = Encoding.UTF8,
                NewLine = "\n",
            };

            // If Open throws, the fields stay null and no read loop starts; the unopened
            // SerialPort is not disposed here.
            port.Open();
            _port = port;
            _readCts = new CancellationTokenSource();
            CancellationToken token = _readCts.Token;

            // The port and token are passed in as locals, so the loop keeps using this
            // connection's objects even after Disconnect nulls the fields.
            _readTask = Task.Run(() => ReadLoop(port, token), token);
        }

        public void Disconnect()
        {
            // Fields are cleared before anything is closed, so IsConnected and SendLine stop
            // seeing the port straight away, and a second call finds nulls and does nothing.
            CancellationTokenSource? readCts = _readCts;
            SerialPort? port = _port;
            _readCts = null;
            _port = null;

            // Cancel comes before Close so the read loop treats the resulting IO error as a
            // requested stop. Wait is capped at 1 s; the port is disposed only after the loop has
            // had that chance to exit.
            try { readCts?.Cancel(); } catch { }
            try { port?.Close(); } catch { }
            try { _readTask?.Wait(1000); } catch { }
            _readTask = null;
            try { port?.Dispose(); } catch { }
            try { readCts?.Dispose(); } catch { }
        }

        public void SendLine(string text)
        {
            SerialPort? port = _port;
            if (port == null || !port.IsOpen)
                throw new InvalidOperationException("Serial console is not connected.");

            // The terminator is always a bare "\n", whatever the text already ends with.
            port.Write(text + "\n");
        }

        /// <summary>Sends raw characters with no line terminator — for cursor keys / Ctrl chords.</summary>
        public void SendRaw(string text)
        {
            SerialPort? port = _port;
            if (port == null || !port.IsOpen)
                throw new InvalidOperationException("Serial console is not connected.");

            port.Write(text);
        }

        private void ReadLoop(SerialPort port, CancellationToken token)
        {
            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] byteBuf = new byte[4096];
            // Reused for every read.
            char[] charBuf = new char[4096 * 2];
            int consecutiveErrors = 0;

            while (!token.IsCancellationRequested)
            {
                int count;
                try
                {
                    if (!port.IsOpen)
                    {
                        // Disconnect cancels the token before closing the port, so a closed port
                        // seen here with no cancellation means the device went away on its own.
                        if (!token.IsCancellationRequested)
                            Disconnected?.Invoke("port closed");

                        break;
                    }

                    // Check BytesToRead first and read everything available in one call.
                    int available = port.BytesToRead;
                    // Polling BytesToRead keeps Read from blocking for the 500 ms ReadTimeout, so
                    // cancellation is noticed within about 25 ms while idle.
                    if (available <= 0)
                    {
                        Thread.Sleep(25);
                        continue;
                    }

                    count = port.Read(byteBuf, 0, Math.Min(available, byteBuf.Length));
                    consecutiveErrors = 0;
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or OperationCanceledException)
                {
                    // Errors caused by Disconnect closing the port arrive with the token already
                    // cancelled, so they end the loop without raising Disconnected.
                    if (token.IsCancellationRequested)
                        break;

                    bool open;
                    try { open = port.IsOpen; } catch { open = false; }

                    // Up to four consecutive read errors on a still-open port are retried with a
                    // 100 ms pause; the fifth, or any error once the port reports closed, raises
                    // Disconnected and ends the loop. A successful read resets the count.
                    if (open && ++consecutiveErrors < 5)
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    Disconnected?.Invoke(ex.Message);
                    break;
                }

                if (count <= 0)
                    continue;

                // The decoder keeps a partial UTF-8 sequence split across reads and emits it on
                // the next call, so charCount can be 0 for a read that ended mid-character. A
                // 4096-byte read yields at most 4096 chars, plus one pending char, so the doubled
                // buffer cannot overflow.
                int charCount = decoder.GetChars(byteBuf, 0, count, charBuf, 0);
                if (charCount == 0)
                    continue;

                // CRLF is folded before lone CR, so "\r\n" becomes one newline rather than two. A
                // CRLF split across two reads still yields two newlines.
                string text = new string(charBuf, 0, charCount)
                    .Replace("\r\n", "\n")
                    .Replace('\r', '\n');

                // Escapes are stripped after decoding, per chunk; a sequence split across two
                // reads is not matched and leaks through partially.
                text = AnsiEscapeRegex.Replace(text, "");

                if (text.Length > 0)
                    OutputReceived?.Invoke(text);
            }
        }

        #endregion

        public void Dispose()
        {
            Disconnect();
        }
    }
}
