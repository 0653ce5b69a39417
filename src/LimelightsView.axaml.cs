/*
 * Runs Limelight network discovery from an Avalonia user control, showing found devices in a bound
 * list and keeping a scrolling text log. Discovery service events are posted to the UI thread,
 * where they add entries to DiscoveredLimelights or replace them. The constructor looks up its
 * buttons, log box and list by name, and reports any that are missing in the log instead of
 * throwing. Tapping a device row, hostname or interface entry opens that device's web page on port
 * 5801 in the default browser. Discovery stops when the control leaves the visual tree.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using cydetra;
using System;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using System.Linq;
using Avalonia.Layout;
using Avalonia.Input;

namespace cydetra
{
    public partial class LimelightsView : UserControl
    {
        /// <summary>
        /// Created once per view and stopped by the DetachedFromVisualTree handler.
        /// </summary>
        private readonly LimelightDiscoveryService _discoveryService;
        /// <summary>
        /// Serves as the ItemsSource of LimelightsItemsControl, so it is only changed inside
        /// UI-thread posts or UI event handlers.
        /// </summary>
        public ObservableCollection<LimelightDevice> DiscoveredLimelights { get; } = new ObservableCollection<LimelightDevice>();
        /// <summary>
        /// Stays null if the XAML has no LogAreaTextBox, in which case AppendToLog and ClearLog do
        /// nothing.
        /// </summary>
        private TextBox? _logTextBox;

        public LimelightsView()
        {
            InitializeComponent();
            _discoveryService = new LimelightDiscoveryService();

            // Adds every response without looking for an existing entry; replacing an entry is
            // left to the LimelightUpdated handler.
            _discoveryService.LimelightResponded += (sender, limelight) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    DiscoveredLimelights.Add(limelight);
                    AppendToLog($"Discovered: {limelight.Hostname ?? "Unknown Host"} ({limelight.IpAddress ?? "Unknown IP"}) - Protocol V{limelight.Version}");
                    if (limelight.NetworkInterfaces.Any())
                    {
                        AppendToLog($"  Interfaces: {string.Join(", ", limelight.NetworkInterfaces.Select(ni => ni.Name + ":" + ni.IpAddress))}");
                    }
                });
            };

            _discoveryService.LimelightUpdated += (sender, limelight) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // Matches on IpAddress only. If no entry matches, the update is dropped
                    // without any log line.
                    var existing = DiscoveredLimelights.FirstOrDefault(d => d.IpAddress == limelight.IpAddress);
                    if (existing != null)
                    {
                        var index = DiscoveredLimelights.IndexOf(existing);
                        // Assigning by index replaces the item in place, so the bound list redraws
                        // that row without reordering.
                        DiscoveredLimelights[index] = limelight;
                        AppendToLog($"Updated: {limelight.Hostname ?? "Unknown Host"} ({limelight.IpAddress ?? "Unknown IP"}) - Upgraded to Protocol V{limelight.Version}");
                        if (limelight.NetworkInterfaces.Any())
                        {
                            AppendToLog($"  Interfaces: {string.Join(", ", limelight.NetworkInterfaces.Select(ni => ni.Name + ":" + ni.IpAddress))}");
                        }
                    }
                });
            };

            // Find controls using FindControl<T>(string name)
            var findButton = this.FindControl<Button>("FindLimelightsButton");
            if (findButton != null)
            {
                findButton.Click += FindLimelightsButton_Click;
            }
            else
            {
                // By the time this post runs, the constructor has finished and _logTextBox is set,
                // so the error still reaches the log.
                Dispatcher.UIThread.Post(() => AppendToLog("[ERROR] FindLimelightsButton not found in XAML."));
            }

            _logTextBox = this.FindControl<TextBox>("LogAreaTextBox");

            var copyButton = this.FindControl<Button>("CopyLogButton");
            if (copyButton != null)
            {
                copyButton.Click += CopyLogButton_Click;
            }
            else
            {
                Dispatcher.UIThread.Post(() => AppendToLog("[ERROR] CopyLogButton not found in XAML."));
            }

            var clearButton = this.FindControl<Button>("ClearLogButton");
            if (clearButton != null)
            {
                clearButton.Click += ClearLogButton_Click;
            }
            else
            {
                Dispatcher.UIThread.Post(() => AppendToLog("[ERROR] ClearLogButton not found in XAML."));
            }

            var limelightsItemsControl = this.FindControl<ItemsControl>("LimelightsItemsControl");
            if (limelightsItemsControl != null)
            {
                limelightsItemsControl.ItemsSource = DiscoveredLimelights;
            }
            else
            {
                Dispatcher.UIThread.Post(() => AppendToLog("[ERROR] LimelightsItemsControl not found. UI list will not update."));
            }

            // Discovery is not restarted if the control is attached again; the Find button must be
            // pressed.
            this.DetachedFromVisualTree += (sender, args) =>
            {
                _discoveryService.StopDiscovery();
            };

            // Initial log message with instructions
            AppendToLog("Click the \"Find Devices on Local Network\" button");
        }

        /// <summary>
        /// As an async void handler nothing awaits it, so every failure is caught here and written
        /// to the log.
        /// </summary>
        private async void CopyLogButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (_logTextBox != null && !string.IsNullOrEmpty(_logTextBox.Text))
                {
                    // Get the top-level window and its clipboard
                    var topLevel = TopLevel.GetTopLevel(this);
                    var clipboard = topLevel?.Clipboard;
                    
                    if (clipboard != null)
                    {
                        // Copy log content to clipboard
                        await clipboard.SetTextAsync(_logTextBox.Text);
                        // This confirmation is appended after the copy, so it is not part of the
                        // copied text.
                        AppendToLog("Log copied to clipboard.");
                    }
                    else
                    {
                        AppendToLog("Failed to access clipboard.");
                    }
                }
                else
                {
                    AppendToLog("No log content to copy.");
                }
            }
            catch (Exception ex)
            {
                AppendToLog($"Error copying to clipboard: {ex.Message}");
            }
        }

        /// <summary>
        /// Nothing is logged here, so the log is left empty after a clear.
        /// </summary>
        private void ClearLogButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Only clear log, do not log this action
                ClearLog();
            }
            catch (Exception)
            {
                // Do not call AppendToLog here
            }
        }

        private async void FindLimelightsButton_Click(object? sender, RoutedEventArgs e)
        {
            // Clearing both the list and the log gives each discovery run a fresh view.
            DiscoveredLimelights.Clear();
            ClearLog();
            AppendToLog("Starting Limelight discovery (V1 + V2 protocols)...");
            // Yields back to the dispatcher so the queued clear and start message can be processed
            // before discovery begins.
            await Task.Yield();
            try
            {
                await _discoveryService.DiscoverLimelightsAsync();
                // Runs once DiscoverLimelightsAsync returns; devices keep arriving afterwards
                // through the service events.
                AppendToLog("Discovery process running. Listening for responses...");
            }
            catch (Exception ex)
            {
                AppendToLog($"Discovery failed: {ex.Message}");
            }
        }

        // Event handler for device row tap
        private void OnDeviceDoubleClick(object? sender, TappedEventArgs e)
        {
            if (sender is Border border && border.DataContext is LimelightDevice device)
            {
                OpenLimelightWebUI(device.IpAddress ?? "Unknown");
            }
        }

        // Event handler for hostname text tap
        private void OnHostnameDoubleClick(object? sender, TappedEventArgs e)
        {
            if (sender is TextBlock textBlock && textBlock.DataContext is LimelightDevice device)
            {
                OpenLimelightWebUIByHostname(device.Hostname ?? "Unknown");
            }
        }

        // Event handler for individual IP address click
        private void OnIpAddressClick(object? sender, TappedEventArgs e)
        {
            if (sender is StackPanel stackPanel && stackPanel.DataContext is LimelightNetworkInterface networkInterface)
            {
                OpenLimelightWebUI(networkInterface.IpAddress);
            }
        }

        // Event handler for hostname click
        private void OnHostnameClick(object? sender, TappedEventArgs e)
        {
            if (sender is StackPanel stackPanel && stackPanel.DataContext is LimelightDevice device)
            {
                // Hostname plus ".local" is treated as a host here, which gives the same URL as
                // OpenLimelightWebUIByHostname. A null Hostname yields ".local".
                OpenLimelightWebUI(device.Hostname + ".local");
            }
        }

        // Method to open Limelight web interface page by IP
        private void OpenLimelightWebUI(string ipAddress)
        {
            try
            {
                string url = $"http://{ipAddress}:5801";
                AppendToLog($"Opening web UI for {ipAddress}: {url}");
                
                // UseShellExecute hands the URL to the operating system, which opens it in the
                // default browser. Any failure is caught below and logged.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppendToLog($"Failed to open web UI for {ipAddress}: {ex.Message}");
            }
        }

        // Method to open Limelight web interface page by hostname
        private void OpenLimelightWebUIByHostname(string hostname)
        {
            try
            {
                string url = $"http://{hostname}.local:5801";
                AppendToLog($"Opening web UI for hostname {hostname}: {url}");
                
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppendToLog($"Failed to open web UI for hostname {hostname}: {ex.Message}");
            }
        }

        private void AppendToLog(string message)
        {
            // Posting lets this be called from any thread. Messages are appended in the order they
            // were posted.
            Dispatcher.UIThread.Post(() =>
            {
                if (_logTextBox != null)
                {
                    _logTextBox.Text += message + System.Environment.NewLine;
                    // Find the ScrollViewer in the visual tree
                    var scrollViewer = _logTextBox.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
                    scrollViewer?.ScrollToEnd();
                }
            });
        }

        private void ClearLog()
        {
            // Uses the same dispatcher queue as AppendToLog, so a ClearLog followed by
            // AppendToLog, as in FindLimelightsButton_Click, clears first and then shows the
            // message.
            Dispatcher.UIThread.Post(() =>
            {
                if (_logTextBox != null)
                {
                    _logTextBox.Text = string.Empty;
                }
            });
        }
    }
} 
