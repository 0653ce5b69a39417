/*
 * Builds the firmware-flashing screen entirely in code and connects its view-side behaviours to a
 * FirmwareViewModel. The constructor first calls BuildLayout, which creates the control tree,
 * assigns a new view-model as DataContext and binds most controls to view-model properties and
 * commands. BuildLayout also registers the controls that code needs into a NameScope, which it
 * attaches to the view only at the very end. The constructor then looks those names up through
 * Find to hook click and flyout events. Each time the drivers flyout opens, RefreshDriverPanel
 * shows the panel for the current OS and recolours its status dots through SetStatus. AddStyles
 * supplies the selector styles, including the class-driven green and red indicator fills and the
 * flash button's state-dependent animations.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using cydetra.Helpers;
using cydetra.ViewModels;

namespace cydetra
{
    public partial class FirmwareView : UserControl
    {
        public FirmwareView()
        {
            // BuildLayout must run first. It creates every control that the Find calls below look
            // up and attaches the NameScope they resolve through. Before it runs, Find would
            // return null and the handler wiring that follows would throw on the first member
            // access.
            BuildLayout(this);

            // The cast relies on BuildLayout having given InstallDriversButton a Flyout and not
            // another FlyoutBase. This one instance is captured by every handler below, so any of
            // them can close it.
            var driversFlyout = (Flyout)Find<Button>("InstallDriversButton").Flyout!;
            // Re-evaluating on every opening means panel visibility and the libusb and udev
            // statuses reflect the system at that moment, not at construction. All three panels
            // start hidden, so nothing is visible in the flyout until this handler has run.
            driversFlyout.Opened += (_, _) => RefreshDriverPanel();
            Find<Button>("ConfirmInstallDriversButton").Click += async (_, _) =>
            {
                // The flyout is closed before the await, so the confirmation does not stay on
                // screen for the whole install.
                driversFlyout.Hide();
                // DataContext is checked at click time rather than captured, so a view-model
                // assigned later is the one used. Any other DataContext makes the click do nothing
                // beyond closing the flyout.
                if (DataContext is FirmwareViewModel vm) await vm.InstallDriversAsync();
            };
            Find<Button>("CancelInstallDriversButton").Click += (_, _) => driversFlyout.Hide();
            Find<Button>("CloseMacDriverPanelButton").Click += (_, _) => driversFlyout.Hide();
            Find<Button>("CloseLinuxDriverPanelButton").Click += (_, _) => driversFlyout.Hide();
            Find<Button>("InstallLinuxUdevRuleButton").Click += async (_, _) =>
            {
                // ExecuteAsync receives no parameter. Awaiting it means the refresh below sees the
                // result of the install attempt rather than the state before it.
                if (DataContext is FirmwareViewModel vm) await vm.InstallLinuxUdevRuleCommand.ExecuteAsync(null);
                // This runs after the command completes, or at once when DataContext is not a
                // FirmwareViewModel. The udev dot and its detail text therefore update while the
                // flyout stays open.
                RefreshDriverPanel();
            };

            Find<Button>("CopyFirmwareLogButton").Click += async (_, _) =>
            {
                // GetTopLevel returns null when the view is not attached to a window, and the
                // clipboard itself can be null. Either case makes the copy do nothing.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                // Copies the current OperationLog text exactly as bound to the log box, including
                // an empty log.
                if (clipboard != null && DataContext is FirmwareViewModel vm) await clipboard.SetTextAsync(vm.OperationLog);
            };
            // The null-conditional call turns the click into a no-op when DataContext is not a
            // FirmwareViewModel.
            Find<Button>("ClearFirmwareLogButton").Click += (_, _) => (DataContext as FirmwareViewModel)?.ClearLog();
        }

        /// <summary>
        /// Resolves a name through the NameScope that BuildLayout attaches to this view. The
        /// null-forgiving operator only silences the compiler: a name never registered there yields
        /// null, which fails at the caller's first member access.
        /// </summary>
        private T Find<T>(string name) where T : Control => this.FindControl<T>(name)!;

        /// <summary>Shows only this OS's panel in the drivers flyout, with its current statuses.</summary>
        private void RefreshDriverPanel()
        {
            // The three OS checks are mutually exclusive, so these assignments leave one panel
            // visible on Windows, macOS or Linux. On any other OS all three stay hidden and the
            // flyout shows no panel.
            Find<StackPanel>("WindowsDriverPanel").IsVisible = OperatingSystem.IsWindows();
            Find<StackPanel>("MacDriverPanel").IsVisible = OperatingSystem.IsMacOS();
            Find<StackPanel>("LinuxDriverPanel").IsVisible = OperatingSystem.IsLinux();

            // The libusb result is shown through SetStatus in the Linux and macOS branches; the
            // Windows panel has no status dot.
            bool libusbOk = SystemHealthChecker.IsLibUsbAvailable();
            if (OperatingSystem.IsLinux())
            {
                // The single udev check drives both the dot colour and the sentence below it, so
                // the two always agree after a refresh.
                bool udevOk = SystemHealthChecker.IsLinuxUdevRuleInstalled();
                SetStatus("LinuxLibusbStatus", libusbOk);
                SetStatus("LinuxUdevStatus", udevOk);
                Find<TextBlock>("LinuxUdevDetail").Text = udevOk
                    ? "The udev rule is installed: devices in USB boot mode can be opened without root."
                    : "The udev rule is not installed: devices in USB boot mode can only be opened as root.";
            }
            else if (OperatingSystem.IsMacOS())
            {
                SetStatus("MacLibusbStatus", libusbOk);
                // The detail text prefers the resolved library path, then the resolver's
                // diagnostics, then a fixed install hint. For example, with ResolvedLibraryPath
                // null and ResolverDiagnostics non-null, the diagnostics are shown. With both
                // null, the brew hint appears.
                Find<TextBlock>("MacLibusbDetail").Text = NativeLibUsb.ResolvedLibraryPath != null
                    ? "Loaded from " + NativeLibUsb.ResolvedLibraryPath
                    : NativeLibUsb.ResolverDiagnostics ?? "libusb was not found. Install it with: brew install libusb";
            }
        }

        /// <summary>
        /// Adds statusOk and removes statusNotOk, or the reverse, so exactly one of the two classes
        /// is present afterwards. The matching fill style from AddStyles then paints the ellipse
        /// green or red.
        /// </summary>
        private void SetStatus(string indicatorName, bool ok)
        {
            var indicator = Find<Ellipse>(indicatorName);
            indicator.Classes.Set("statusOk", ok);
            indicator.Classes.Set("statusNotOk", !ok);
        }

        /// <summary>
        /// Creates the whole control tree on the given view. Controls that code must reach are
        /// registered into a local NameScope, which is attached only at the end. Name lookups
        /// through that scope therefore work only after this method returns.
        /// </summary>
        private static void BuildLayout(FirmwareView view)
        {
            var nameScope = new NameScope();

            // Sets the element's Name and registers it in the scope under the same key, returning
            // the element so creation and naming fit in one expression. Each name in this method
            // is registered once.
            T Named<T>(T element, string name) where T : StyledElement
            {
                element.Name = name;
                nameScope.Register(name, element);
                return element;
            }

            // The view registers itself under "Self" in the scope it is about to own.
            Named(view, "Self");
            // Each view instance creates its own FirmwareViewModel. Every Binding below resolves
            // its path against this DataContext, and the constructor's handlers cast it back to
            // FirmwareViewModel.
            view.DataContext = new FirmwareViewModel();

            var resources = new ResourceDictionary();
            // AddDeferred stores the factory and runs it only when the key is first looked up.
            // That first lookup happens at the TryFindResource calls for the two flyouts.
            resources.AddDeferred("WideFlyoutPresenterTheme", CreateWideFlyoutPresenterTheme);
            resources.AddDeferred("ConfirmationFlyoutPresenterTheme", CreateConfirmationFlyoutPresenterTheme);
            // The dictionary must be on the view before those TryFindResource calls, because their
            // lookups start at the view.
            view.Resources = resources;

            // The class and name selectors added here, such as Small, SectionHeader,
            // statusIndicator and FlashButton, target controls created below.
            AddStyles(view);

            var rootBorder = new Border { Background = Brush.Parse("#FF2D2D30") };
            view.Content = rootBorder;

            // Ten Auto rows hold the header, the step titles and their controls, each sized to
            // content. The final star row, index 10, gives the log all remaining height.
            // RowSpacing adds 10 between rows.
            var rootGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,*"),
                RowSpacing = 10,
                ColumnSpacing = 1,
                Margin = new Thickness(0, 0, 1, 0)
            };
            rootBorder.Child = rootGrid;

            // Row 0: status indicators and driver installation
            var headerGrid = new Grid
            {
                Margin = new Thickness(0, 10, 10, 0),
                IsHitTestVisible = true,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(headerGrid, 0);
            // The star column takes whatever width the Auto column leaves, so the status items sit
            // on the left and the drivers button is pushed to the right edge.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rootGrid.Children.Add(headerGrid);

            var statusPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(statusPanel, 0);
            headerGrid.Children.Add(statusPanel);

            // Builds one header item: a dot, a label and a "?" glyph, with a tooltip holding a
            // title and a description. okPath names a boolean view-model property. statusOk is
            // bound to it and statusNotOk to its negation through the binding's "!" prefix, so the
            // dot switches between green and red as the property changes. startsOk only adds
            // statusOk up front; after that, the two class bindings control both classes.
            StackPanel CreateStatusItem(string title, string description, string okPath, string label, bool startsOk)
            {
                var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
                ToolTip.SetPlacement(item, PlacementMode.BottomEdgeAlignedLeft);
                ToolTip.SetTip(item, new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 5,
                    MaxWidth = 300,
                    Children =
                    {
                        new TextBlock { Text = title, Classes = { "TooltipTitle" } },
                        new TextBlock { TextWrapping = TextWrapping.Wrap, Text = description }
                    }
                });

                var indicator = new Ellipse();
                indicator.Classes.Add("statusIndicator");
                if (startsOk)
                {
                    indicator.Classes.Add("statusOk");
                }
                indicator.BindClass("statusOk", new Binding(okPath), null);
                // With the "!" prefix, a false value yields true. For example, if
                // IsSelectedImageOk is false, statusOk is removed, statusNotOk is added and the
                // red fill style matches.
                indicator.BindClass("statusNotOk", new Binding("!" + okPath), null);
                item.Children.Add(indicator);

                item.Children.Add(new TextBlock { Text = label, Classes = { "statusLabel" } });
                // This TextBlock has no text of its own; the HelpIcon style in AddStyles supplies
                // the "?" and its small raised placement.
                item.Children.Add(new TextBlock { Classes = { "HelpIcon" } });
                return item;
            }

            // Six items are added left to right. Permissions and Drivers pass true for startsOk;
            // the other four pass false.
            statusPanel.Children.Add(CreateStatusItem(
                "Permissions Check",
                "Ensures the application has the necessary administrative rights to perform operations like drive flashing and driver installation.",
                "ArePermissionsOk",
                "Permissions",
                true));
            statusPanel.Children.Add(CreateStatusItem(
                "Driver Check",
                "Verifies that the required USB drivers for communicating with the Limelight device in programming mode (e.g., RPIBoot drivers) are correctly installed.",
                "AreDriversInstalledOk",
                "Drivers",
                true));
            statusPanel.Children.Add(CreateStatusItem(
                "Scanner Conflict Check",
                "Ensures no other USB device scanning services are running that could conflict with Limelight device detection.",
                "IsInterferingMounterOk",
                "Scanner Conflicts",
                false));
            statusPanel.Children.Add(CreateStatusItem(
                "Etcher Check",
                "Confirms that BalenaEtcher is not running, as it can interfere with usb scanning and drive access.",
                "IsEtcherClosedOk",
                "BalenaEtcher Closed",
                false));
            statusPanel.Children.Add(CreateStatusItem(
                "Image Validation",
                "Checks if a valid OS image file (typically .img or a .zip archive containing an .img file) has been selected and is ready for flashing.",
                "IsSelectedImageOk",
                "Valid OS",
                false));
            statusPanel.Children.Add(CreateStatusItem(
                "Device Validation",
                "Confirms that a suitable target device (e.g., the Limelight in RPIBoot mode, appearing as a mass storage dev) has been selected for flashing.",
                "IsSelectedDriveOk",
                "Valid Device",
                false));

            // Named so the constructor can reach its Flyout. The Small class switches it to the
            // compact style instead of the base 120-wide button.
            var installDriversButton = Named(new Button(), "InstallDriversButton");
            Grid.SetColumn(installDriversButton, 1);
            installDriversButton.Content = "Install/Reinstall Drivers";
            installDriversButton.Classes.Add("Small");
            installDriversButton.VerticalAlignment = VerticalAlignment.Center;
            installDriversButton.HorizontalAlignment = HorizontalAlignment.Right;
            ToolTip.SetTip(installDriversButton, "Installs or reinstalls necessary USB drivers for device communication.");
            headerGrid.Children.Add(installDriversButton);

            // The content stacks three OS panels in one StackPanel. All start hidden, and
            // RefreshDriverPanel unhides the one for the current OS on each opening.
            var driversFlyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight,
                ShowMode = FlyoutShowMode.Standard
            };
            // This lookup triggers the deferred factory registered earlier. If it fails, the 'as'
            // cast yields null and the flyout keeps its default presenter theme.
            view.TryFindResource("ConfirmationFlyoutPresenterTheme", out var confirmationTheme);
            driversFlyout.FlyoutPresenterTheme = confirmationTheme as ControlTheme;

            // Width is bounded between 250 and 380, so the wrapping text in each panel reflows
            // inside that range.
            var driversFlyoutContent = new StackPanel { MinWidth = 250, MaxWidth = 380 };
            driversFlyout.Content = driversFlyoutContent;

            // Windows driver confirmation
            var windowsDriverPanel = Named(new StackPanel(), "WindowsDriverPanel");
            // Hidden until RefreshDriverPanel finds it is running on Windows.
            windowsDriverPanel.Spacing = 10;
            windowsDriverPanel.IsVisible = false;
            windowsDriverPanel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = "Installing drivers may take up to ten minutes. Continue?"
            });
            var windowsButtonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8
            };
            // The Yes and No buttons are named so the constructor can attach the install and
            // cancel handlers. Yes triggers InstallDriversAsync after closing the flyout.
            var confirmInstallDriversButton = Named(new Button(), "ConfirmInstallDriversButton");
            confirmInstallDriversButton.Content = "Yes";
            confirmInstallDriversButton.MinWidth = 80;
            confirmInstallDriversButton.Classes.Add("Small");
            windowsButtonsPanel.Children.Add(confirmInstallDriversButton);
            var cancelInstallDriversButton = Named(new Button(), "CancelInstallDriversButton");
            cancelInstallDriversButton.Content = "No";
            cancelInstallDriversButton.MinWidth = 80;
            cancelInstallDriversButton.Classes.Add("Small");
            windowsButtonsPanel.Children.Add(cancelInstallDriversButton);
            windowsDriverPanel.Children.Add(windowsButtonsPanel);
            driversFlyoutContent.Children.Add(windowsDriverPanel);

            // Named so SetStatus can find it. The local Width and Height of 10 take precedence
            // over the statusIndicator style's 15, while that style still supplies margin and
            // alignment. The fill appears only once SetStatus adds statusOk or statusNotOk, so
            // until the first refresh neither class is present.
            Ellipse CreateSmallIndicator(string name)
            {
                var indicator = Named(new Ellipse(), name);
                indicator.Width = 10;
                indicator.Height = 10;
                indicator.VerticalAlignment = VerticalAlignment.Center;
                indicator.Classes.Add("statusIndicator");
                return indicator;
            }

            // Shared title format for the macOS and Linux sections: semi-bold white at size 12.
            TextBlock CreateItemTitle(string text)
            {
                return new TextBlock
                {
                    Text = text,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brush.Parse("#FFFFFFFF"),
                    FontSize = 12
                };
            }

            // macOS driver information
            var macDriverPanel = Named(new StackPanel(), "MacDriverPanel");
            // Hidden until RefreshDriverPanel finds it is running on macOS.
            macDriverPanel.Spacing = 8;
            macDriverPanel.IsVisible = false;
            var macLibusbSection = new StackPanel { Spacing = 4 };
            var macLibusbHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            macLibusbHeader.Children.Add(CreateSmallIndicator("MacLibusbStatus"));
            macLibusbHeader.Children.Add(CreateItemTitle("USB support (libusb)"));
            macLibusbSection.Children.Add(macLibusbHeader);
            // Starts empty and is filled only by RefreshDriverPanel on macOS, with the resolved
            // path, the diagnostics or the install hint.
            var macLibusbDetail = Named(new TextBlock(), "MacLibusbDetail");
            macLibusbDetail.TextWrapping = TextWrapping.Wrap;
            macLibusbDetail.Foreground = Brush.Parse("#FFAAAAAA");
            macLibusbDetail.FontSize = 11;
            macLibusbDetail.Margin = new Thickness(16, 0, 0, 0);
            macLibusbSection.Children.Add(macLibusbDetail);
            macDriverPanel.Children.Add(macLibusbSection);
            // OK only closes the flyout; the handler is attached in the constructor.
            var closeMacDriverPanelButton = Named(new Button(), "CloseMacDriverPanelButton");
            closeMacDriverPanelButton.Content = "OK";
            closeMacDriverPanelButton.MinWidth = 60;
            closeMacDriverPanelButton.HorizontalAlignment = HorizontalAlignment.Right;
            closeMacDriverPanelButton.Classes.Add("Small");
            macDriverPanel.Children.Add(closeMacDriverPanelButton);
            driversFlyoutContent.Children.Add(macDriverPanel);

            // Linux driver information
            var linuxDriverPanel = Named(new StackPanel(), "LinuxDriverPanel");
            // Hidden until RefreshDriverPanel finds it is running on Linux.
            linuxDriverPanel.Spacing = 8;
            linuxDriverPanel.IsVisible = false;

            var linuxLibusbSection = new StackPanel { Spacing = 4 };
            var linuxLibusbHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            linuxLibusbHeader.Children.Add(CreateSmallIndicator("LinuxLibusbStatus"));
            linuxLibusbHeader.Children.Add(CreateItemTitle("Install libusb"));
            linuxLibusbSection.Children.Add(linuxLibusbHeader);
            // These instructions are fixed text. In this section, only the status dot changes on
            // refresh.
            linuxLibusbSection.Children.Add(new TextBlock
            {
                Text = "Run in Terminal:",
                Foreground = Brush.Parse("#FFAAAAAA"),
                FontSize = 11,
                Margin = new Thickness(16, 0, 0, 0)
            });
            linuxLibusbSection.Children.Add(new TextBlock
            {
                Text = "sudo apt install libusb-1.0-0",
                Foreground = Brush.Parse("#FFAAAAAA"),
                FontSize = 11,
                Margin = new Thickness(16, 0, 0, 0),
                FontFamily = new FontFamily("Consolas, Menlo, monospace")
            });
            linuxLibusbSection.Children.Add(new TextBlock
            {
                Text = "or: sudo dnf install libusb1",
                Foreground = Brush.Parse("#FF888888"),
                FontSize = 10,
                Margin = new Thickness(16, 2, 0, 0)
            });
            linuxDriverPanel.Children.Add(linuxLibusbSection);

            var linuxUdevSection = new StackPanel { Spacing = 4 };
            var linuxUdevHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            linuxUdevHeader.Children.Add(CreateSmallIndicator("LinuxUdevStatus"));
            linuxUdevHeader.Children.Add(CreateItemTitle("USB Boot Access (udev rule)"));
            linuxUdevSection.Children.Add(linuxUdevHeader);
            // Filled by RefreshDriverPanel with one of two sentences, depending on whether the
            // udev rule is detected.
            var linuxUdevDetail = Named(new TextBlock(), "LinuxUdevDetail");
            linuxUdevDetail.TextWrapping = TextWrapping.Wrap;
            linuxUdevDetail.Foreground = Brush.Parse("#FFAAAAAA");
            linuxUdevDetail.FontSize = 11;
            linuxUdevDetail.Margin = new Thickness(16, 0, 0, 0);
            linuxUdevSection.Children.Add(linuxUdevDetail);
            // Its handler awaits InstallLinuxUdevRuleCommand and then refreshes the panel, so the
            // udev dot and text reflect the outcome without reopening the flyout.
            var installLinuxUdevRuleButton = Named(new Button(), "InstallLinuxUdevRuleButton");
            installLinuxUdevRuleButton.Content = "Enable USB Boot Access";
            installLinuxUdevRuleButton.Classes.Add("Small");
            installLinuxUdevRuleButton.HorizontalAlignment = HorizontalAlignment.Left;
            installLinuxUdevRuleButton.Margin = new Thickness(16, 4, 0, 0);
            linuxUdevSection.Children.Add(installLinuxUdevRuleButton);
            linuxDriverPanel.Children.Add(linuxUdevSection);

            var closeLinuxDriverPanelButton = Named(new Button(), "CloseLinuxDriverPanelButton");
            closeLinuxDriverPanelButton.Content = "OK";
            closeLinuxDriverPanelButton.MinWidth = 60;
            closeLinuxDriverPanelButton.HorizontalAlignment = HorizontalAlignment.Right;
            closeLinuxDriverPanelButton.Classes.Add("Small");
            linuxDriverPanel.Children.Add(closeLinuxDriverPanelButton);
            driversFlyoutContent.Children.Add(linuxDriverPanel);

            // The flyout is attached after its content is complete. The constructor later
            // retrieves this same instance through the button.
            installDriversButton.Flyout = driversFlyout;

            // Row 1-4: OS selection
            var step1Header = new TextBlock { Text = "Step 1: Select Operating System (OS)" };
            // The step headers use the SectionHeader class, but each sets a local Margin, and a
            // local value overrides the style's margin.
            Grid.SetRow(step1Header, 1);
            step1Header.Classes.Add("SectionHeader");
            step1Header.Margin = new Thickness(0, 10, 0, 0);
            rootGrid.Children.Add(step1Header);

            var osGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 5,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetRow(osGrid, 2);
            rootGrid.Children.Add(osGrid);

            var osPathTextBox = new TextBox { IsReadOnly = true };
            Grid.SetColumn(osPathTextBox, 0);
            // The FallbackValue appears only when the binding cannot produce a value. When the
            // bound text is empty, the watermark shows instead.
            osPathTextBox.Bind(TextBox.TextProperty, new Binding("SourceUserFirmwarePath")
            {
                FallbackValue = "No user firmware source selected..."
            });
            osPathTextBox.VerticalAlignment = VerticalAlignment.Center;
            osPathTextBox.Watermark = "Path to selected .img or .zip";
            osGrid.Children.Add(osPathTextBox);

            var selectOsButton = new Button();
            Grid.SetColumn(selectOsButton, 1);
            selectOsButton.Content = "Select OS";
            selectOsButton.Bind(Button.CommandProperty, new Binding("BrowseAndPrepareUserFirmwareCommand"));
            // The view itself is passed to BrowseAndPrepareUserFirmwareCommand as its parameter on
            // each click.
            selectOsButton.CommandParameter = view;
            ToolTip.SetTip(selectOsButton, "Select the .img file or a .zip archive containing the .img file to flash.");
            osGrid.Children.Add(selectOsButton);

            var extractedOsLabel = new TextBlock
            {
                Text = "Extracted OS:",
                Margin = new Thickness(0, 5, 10, 0),
                Foreground = Brush.Parse("#FFDCDCDC")
            };
            Grid.SetRow(extractedOsLabel, 3);
            rootGrid.Children.Add(extractedOsLabel);

            var extractedOsBorder = new Border
            {
                Background = Brush.Parse("#FF3B3B3E"),
                BorderBrush = Brush.Parse("#FF5A5A5A"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(5, 0, 5, 0),
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetRow(extractedOsBorder, 4);
            rootGrid.Children.Add(extractedOsBorder);

            var extractedOsText = new TextBlock();
            // Shows the image path used for flashing, separate from the chosen source on row 2.
            // NoWrap with CharacterEllipsis cuts a long path with an ellipsis, and the tooltip
            // bound to the same property below shows it in full.
            extractedOsText.Bind(TextBlock.TextProperty, new Binding("FinalUserImageToFlashPath")
            {
                FallbackValue = "No .img file prepared..."
            });
            extractedOsText.VerticalAlignment = VerticalAlignment.Center;
            extractedOsText.MinHeight = 20;
            extractedOsText.TextWrapping = TextWrapping.NoWrap;
            extractedOsText.TextTrimming = TextTrimming.CharacterEllipsis;
            extractedOsText.Bind(ToolTip.TipProperty, new Binding("FinalUserImageToFlashPath"));
            extractedOsText.Classes.Add("DisplayField");
            extractedOsBorder.Child = extractedOsText;

            // Row 5-6: target device selection
            var step2Header = new TextBlock { Text = "Step 2: Select Target Device" };
            Grid.SetRow(step2Header, 5);
            step2Header.Classes.Add("SectionHeader");
            step2Header.Margin = new Thickness(0, 10, 10, 0);
            rootGrid.Children.Add(step2Header);

            var deviceGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 5,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetRow(deviceGrid, 6);
            rootGrid.Children.Add(deviceGrid);

            var deviceTextBox = new TextBox { IsReadOnly = true };
            Grid.SetColumn(deviceTextBox, 0);
            // Binds through the nested SelectedDriveForFlashing property. The fallback covers the
            // case where the path cannot be resolved, and the tooltip repeats the text so a long
            // device name can be read in full.
            deviceTextBox.Bind(TextBox.TextProperty, new Binding("SelectedDriveForFlashing.DriveDisplayText")
            {
                FallbackValue = "No target device selected..."
            });
            deviceTextBox.VerticalAlignment = VerticalAlignment.Center;
            deviceTextBox.Watermark = "Selected target device will appear here.";
            deviceTextBox.Bind(ToolTip.TipProperty, new Binding("SelectedDriveForFlashing.DriveDisplayText")
            {
                FallbackValue = "No target device selected..."
            });
            deviceGrid.Children.Add(deviceTextBox);

            var selectDeviceButton = new Button();
            Grid.SetColumn(selectDeviceButton, 1);
            selectDeviceButton.Content = "Select Device";
            Named(selectDeviceButton, "SelectDeviceButton");
            ToolTip.SetTip(selectDeviceButton, "Click to select the target device from a list.");
            deviceGrid.Children.Add(selectDeviceButton);

            // The device picker flyout opens below the button, aligned to its right edge, using
            // the wide presenter theme.
            var deviceFlyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight,
                ShowMode = FlyoutShowMode.Standard
            };
            // Same deferred-lookup pattern as the drivers flyout. A failed lookup again leaves the
            // default presenter theme.
            view.TryFindResource("WideFlyoutPresenterTheme", out var wideTheme);
            deviceFlyout.FlyoutPresenterTheme = wideTheme as ControlTheme;

            // Equal MinWidth and MaxWidth fix the width at 600. MaxHeight caps the whole flyout at
            // 300, and the list inside it is capped lower at 165 so the checkbox and refresh
            // button still fit.
            var deviceFlyoutContent = new StackPanel
            {
                MinWidth = 600,
                MaxWidth = 600,
                MaxHeight = 300,
                Spacing = 10,
                Margin = new Thickness(10)
            };
            deviceFlyout.Content = deviceFlyoutContent;

            deviceFlyoutContent.Children.Add(new TextBlock
            {
                Text = "Available Target Devices:",
                FontWeight = FontWeight.SemiBold
            });

            var driveSelectionListBox = Named(new ListBox(), "DriveSelectionListBox");
            driveSelectionListBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectableDrives"));
            // TwoWay makes a pick in the list write SelectedDriveForFlashing back to the
            // view-model, which updates the device text box and tooltip bound to the same
            // property. A selection set by the view-model appears as the highlighted item.
            driveSelectionListBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedDriveForFlashing")
            {
                Mode = BindingMode.TwoWay
            });
            driveSelectionListBox.MaxHeight = 165;
            // Disabling horizontal scrolling constrains items to the list's width, so each
            // template lays out inside the flyout instead of growing sideways. Vertical scrolling
            // appears only when items exceed 165.
            ScrollViewer.SetHorizontalScrollBarVisibility(driveSelectionListBox, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(driveSelectionListBox, ScrollBarVisibility.Auto);
            // CreateDriveItemTemplate builds the visual for each item. This FuncDataTemplate
            // matches only items of type DriveInfoViewModel.
            driveSelectionListBox.ItemTemplate = new FuncDataTemplate<DriveInfoViewModel>(CreateDriveItemTemplate);
            deviceFlyoutContent.Children.Add(driveSelectionListBox);

            var usbDrivesCheckBox = new CheckBox();
            // In Avalonia, IsChecked binds two-way by default, so toggling the box writes
            // IncludeUsbFlashDrives back to the view-model.
            usbDrivesCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IncludeUsbFlashDrives"));
            usbDrivesCheckBox.Content = "Show USB flash drives (to flash a USB stick instead of the Systemcore's eMMC)";
            usbDrivesCheckBox.FontSize = 12;
            ToolTip.SetTip(usbDrivesCheckBox, "Lists USB drives (4GB or larger) plugged into this computer or into the Systemcore. This computer's own drives are never listed. Everything on the selected device is erased when flashing.");
            // Resources on the checkbox are found before theme resources, so these six
            // checked-state fill and stroke keys override the theme's brushes for this checkbox
            // only. Each factory runs when its key is first requested.
            var checkBoxResources = new ResourceDictionary();
            checkBoxResources.AddDeferred("CheckBoxCheckBackgroundFillChecked", CreateCheckBoxCheckBackgroundFillChecked);
            checkBoxResources.AddDeferred("CheckBoxCheckBackgroundFillCheckedPointerOver", CreateCheckBoxCheckBackgroundFillCheckedPointerOver);
            checkBoxResources.AddDeferred("CheckBoxCheckBackgroundFillCheckedPressed", CreateCheckBoxCheckBackgroundFillCheckedPressed);
            checkBoxResources.AddDeferred("CheckBoxCheckBackgroundStrokeChecked", CreateCheckBoxCheckBackgroundStrokeChecked);
            checkBoxResources.AddDeferred("CheckBoxCheckBackgroundStrokeCheckedPointerOver", CreateCheckBoxCheckBackgroundStrokeCheckedPointerOver);
            checkBoxResources.AddDeferred("CheckBoxCheckBackgroundStrokeCheckedPressed", CreateCheckBoxCheckBackgroundStrokeCheckedPressed);
            usbDrivesCheckBox.Resources = checkBoxResources;
            deviceFlyoutContent.Children.Add(usbDrivesCheckBox);

            // Stretches across the flyout. The command updates the view-model, and the list
            // follows through its SelectableDrives binding.
            var refreshDrivesButton = new Button { Content = "Refresh Device List" };
            refreshDrivesButton.Bind(Button.CommandProperty, new Binding("RefreshDrivesCommand"));
            refreshDrivesButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            ToolTip.SetTip(refreshDrivesButton, "Refresh the list of available drives.");
            deviceFlyoutContent.Children.Add(refreshDrivesButton);

            selectDeviceButton.Flyout = deviceFlyout;

            // Row 7-9: flashing
            var step3Header = new TextBlock { Text = "Step 3: Flash OS to Device" };
            Grid.SetRow(step3Header, 7);
            step3Header.Classes.Add("SectionHeader");
            step3Header.Margin = new Thickness(0, 10, 10, 0);
            rootGrid.Children.Add(step3Header);

            var flashButton = new Button();
            Grid.SetRow(flashButton, 8);
            // The name matters: the template and all three state styles in AddStyles select this
            // button by the name FlashButton.
            Named(flashButton, "FlashButton");
            flashButton.Content = "Flash Device (All data will be permanently erased)";
            flashButton.Height = 50;
            flashButton.Bind(Button.CommandProperty, new Binding("FlashUserImageToSelectedDriveCommand"));
            // When CanFlashUserImage is false the button is disabled. A disabled button matches
            // none of the three state styles, so none of their colours or animations apply.
            flashButton.Bind(InputElement.IsEnabledProperty, new Binding("CanFlashUserImage"));
            // The is-flashing class follows IsFlashingToDrive. Its style turns off hit testing
            // while a flash runs, so the button ignores clicks and pointer hover until the flash
            // ends.
            flashButton.BindClass("is-flashing", new Binding("IsFlashingToDrive"), null);
            flashButton.Margin = new Thickness(0, 0, 10, 0);
            rootGrid.Children.Add(flashButton);

            // Visible only while IsFlashingToDrive is true. Value, maximum and indeterminate mode
            // all come from the view-model. The style sets a 5-high bar, but the local Margin here
            // replaces the style's margin.
            var flashProgressBar = new ProgressBar();
            Grid.SetRow(flashProgressBar, 9);
            flashProgressBar.VerticalAlignment = VerticalAlignment.Bottom;
            flashProgressBar.Foreground = Brush.Parse("#FF63AB1D");
            flashProgressBar.Bind(RangeBase.ValueProperty, new Binding("FlashProgressValue"));
            flashProgressBar.Bind(RangeBase.MaximumProperty, new Binding("FlashProgressMaximum"));
            flashProgressBar.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsFlashProgressIndeterminate"));
            flashProgressBar.Bind(Visual.IsVisibleProperty, new Binding("IsFlashingToDrive"));
            flashProgressBar.Margin = new Thickness(0, 0, 10, 0);
            rootGrid.Children.Add(flashProgressBar);

            // Row 10: operation log
            var logGrid = new Grid { Margin = new Thickness(0, 0, 10, 10) };
            Grid.SetRow(logGrid, 10);
            rootGrid.Children.Add(logGrid);

            // MinHeight keeps at least 75 of log visible even when the star row has little height
            // left.
            var logDisplayTextBox = new TextBox { MinHeight = 75 };
            Named(logDisplayTextBox, "LogDisplayTextBox");
            logDisplayTextBox.Classes.Add("LogArea");
            // The text follows OperationLog, which the constructor's Copy handler reads and its
            // Clear handler resets through ClearLog. The box itself is read-only and wraps long
            // lines.
            logDisplayTextBox.Bind(TextBox.TextProperty, new Binding("OperationLog"));
            logDisplayTextBox.IsReadOnly = true;
            logDisplayTextBox.AcceptsReturn = true;
            logDisplayTextBox.TextWrapping = TextWrapping.Wrap;
            ScrollViewer.SetVerticalScrollBarVisibility(logDisplayTextBox, ScrollBarVisibility.Auto);
            ScrollViewer.SetHorizontalScrollBarVisibility(logDisplayTextBox, ScrollBarVisibility.Auto);
            logGrid.Children.Add(logDisplayTextBox);

            // Top-right alignment with a small margin floats the two log buttons inside the log
            // box's corner.
            var logButtonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 5, 5, 0),
                Spacing = 3
            };
            logGrid.Children.Add(logButtonsPanel);

            // Named so the constructor can attach the copy and clear handlers. The local MinWidth
            // of 22 is needed alongside Width 22: the base Button style sets MinWidth 120, and a
            // minimum larger than Width wins in layout. Without it, each button would be 120 wide.
            Button CreateLogButton(string name, string symbol, string tip)
            {
                var button = Named(new Button(), name);
                button.Content = symbol;
                button.FontFamily = new FontFamily("Segoe UI Symbol");
                button.Width = 22;
                button.Height = 22;
                ToolTip.SetTip(button, tip);
                button.MinWidth = 22;
                button.FontSize = 10;
                button.Padding = new Thickness(0);
                button.Background = Brush.Parse("#AA2D2D30");
                button.BorderBrush = Brush.Parse("#FF686868");
                button.BorderThickness = new Thickness(1);
                button.CornerRadius = new CornerRadius(2);
                // Reduced opacity and a translucent background keep the buttons from fully
                // covering log text beneath them.
                button.Opacity = 0.8;
                return button;
            }

            logButtonsPanel.Children.Add(CreateLogButton("CopyFirmwareLogButton", "⧉", "Copy log to clipboard"));
            logButtonsPanel.Children.Add(CreateLogButton("ClearFirmwareLogButton", "✕", "Clear log"));

            // The scope is attached last, after every Named call, and then marked complete. This
            // is what lets the constructor's Find calls resolve all the names once BuildLayout
            // returns.
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Adds view-level styles. When two matching styles set the same property, the one added
        /// later takes priority: a Small button, for example, gets MinWidth 0 over the base 120.
        /// Values set locally on a control still beat all of these styles.
        /// </summary>
        private static void AddStyles(FirmwareView view)
        {
            var white = Brush.Parse("#FFFFFFFF");
            var green = Brush.Parse("#FF63AB1D");
            var lightGreen = Brush.Parse("#FF7BC142");

            // Base style for Buttons: padding, a 120 minimum width and horizontal stretch. Buttons
            // that need otherwise either carry the Small class or set local values.
            view.Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)),
                    new Setter(Layoutable.MinWidthProperty, 120d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)
                }
            });

            // Height NaN means automatic height. MinHeight and MinWidth 0 let a Small button
            // shrink to its size-10 text plus the 8/3 padding, with content centred.
            view.Styles.Add(new Style(x => x.OfType<Button>().Class("Small"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, 10d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3, 8, 3)),
                    new Setter(Layoutable.HeightProperty, double.NaN),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(Layoutable.MinWidthProperty, 0d),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Section headers are semi-bold white at 14. The style's margin is replaced wherever a
            // header sets a local Margin, which all three step headers do.
            view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("SectionHeader"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 14d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 5)),
                    new Setter(TextBlock.ForegroundProperty, white)
                }
            });

            // The log box uses a monospaced font at 12.
            view.Styles.Add(new Style(x => x.OfType<TextBox>().Class("LogArea"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Consolas, Menlo, monospace")),
                    new Setter(TemplatedControl.FontSizeProperty, 12d)
                }
            });

            // Every ProgressBar in the view becomes a thin 5-high bar. The flash bar's local
            // margin overrides the margin set here.
            view.Styles.Add(new Style(x => x.OfType<ProgressBar>())
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 5d),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 0))
                }
            });

            // Read-only display text gets padding, dark background, light foreground and a 30
            // minimum height, so it lines up with the text boxes on other rows.
            view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("DisplayField"))
            {
                Setters =
                {
                    new Setter(TextBlock.PaddingProperty, new Thickness(5, 2, 5, 2)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBlock.BackgroundProperty, Brush.Parse("#FF3B3B3E")),
                    new Setter(TextBlock.ForegroundProperty, Brush.Parse("#FFDCDCDC")),
                    new Setter(Layoutable.MinHeightProperty, 30d)
                }
            });

            // Baseline size, margin and alignment for every status dot. Fill comes only from the
            // two class styles below, so an ellipse with neither statusOk nor statusNotOk has no
            // fill.
            view.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("statusIndicator"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 15d),
                    new Setter(Layoutable.HeightProperty, 15d),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 5, 0)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Requiring both classes makes this selector more specific than the plain
            // statusIndicator style; it supplies only the green fill.
            view.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("statusIndicator").Class("statusOk"))
            {
                Setters = { new Setter(Shape.FillProperty, green) }
            });

            // Red counterpart of the style above. SetStatus and the header bindings keep statusOk
            // and statusNotOk from being set together.
            view.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("statusIndicator").Class("statusNotOk"))
            {
                Setters = { new Setter(Shape.FillProperty, Brush.Parse("#FFFF0000")) }
            });

            // Status labels are white at 12, centred vertically against their dots.
            view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("statusLabel"))
            {
                Setters =
                {
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBlock.ForegroundProperty, white),
                    new Setter(TextBlock.FontSizeProperty, 12d)
                }
            });

            // This style is the only source of the "?" text for HelpIcon blocks. The negative top
            // margin raises the glyph beside the label like a superscript.
            view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("HelpIcon"))
            {
                Setters =
                {
                    new Setter(TextBlock.TextProperty, "?"),
                    new Setter(TextBlock.ForegroundProperty, white),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Normal),
                    new Setter(TextBlock.FontSizeProperty, 9d),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                    new Setter(Layoutable.MarginProperty, new Thickness(2, -2, 0, 0)),
                    new Setter(TextBlock.FontFamilyProperty, new FontFamily("Verdana"))
                }
            });

            // Dark rounded frame with padding for every tooltip shown from this view.
            view.Styles.Add(new Style(x => x.OfType<ToolTip>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#FF424245")),
                    new Setter(TemplatedControl.BorderBrushProperty, Brush.Parse("#FF5A5A5A")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8))
                }
            });

            // Any TextBlock inside a tooltip gets light gray text.
            view.Styles.Add(new Style(x => x.OfType<ToolTip>().Descendant().OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, Brush.Parse("#FFDCDCDC")) }
            });

            // The added TooltipTitle class makes this selector more specific than the gray one
            // above, so titles render bold and white while descriptions stay gray.
            view.Styles.Add(new Style(x => x.OfType<ToolTip>().Descendant().OfType<TextBlock>().Class("TooltipTitle"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                    new Setter(TextBlock.ForegroundProperty, white)
                }
            });

            // Swaps the flash button's control template for the one built by
            // CreateFlashButtonTemplate. The template applies in every state the button can be in.
            view.Styles.Add(new Style(x => x.OfType<Button>().Name("FlashButton"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(CreateFlashButtonTemplate))
                }
            });

            // Idle state: matches only while the button is enabled, not flashing and not hovered.
            // The hover style requires :pointerover, so at most one of the two animated styles
            // matches at any time.
            view.Styles.Add(new Style(x => x.OfType<Button>().Name("FlashButton")
                .Not(y => y.Class(":disabled"))
                .Not(y => y.Class("is-flashing"))
                .Not(y => y.Class(":pointerover")))
            {
                Animations =
                {
                    new Animation
                    {
                        // Each pass lasts 4 seconds, alternating in direction and repeating
                        // forever. A pass goes from green at 0 s to gray #555555 at 2 s and back
                        // to green at 4 s, so the button pulses slowly. FillMode Both holds
                        // keyframe values outside the active period.
                        Duration = TimeSpan.FromSeconds(4),
                        IterationCount = IterationCount.Infinite,
                        FillMode = FillMode.Both,
                        PlaybackDirection = PlaybackDirection.Alternate,
                        Children =
                        {
                            new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(TemplatedControl.BackgroundProperty, green) } },
                            new KeyFrame { Cue = new Cue(0.5d), Setters = { new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#FF555555")) } },
                            new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(TemplatedControl.BackgroundProperty, green) } }
                        }
                    }
                },
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, white),
                    new Setter(TemplatedControl.BackgroundProperty, green)
                }
            });

            view.Styles.Add(new Style(x => x.OfType<Button>().Name("FlashButton")
                .Not(y => y.Class(":disabled"))
                .Not(y => y.Class("is-flashing"))
                .Class(":pointerover"))
            {
                // Hover state: the same shape with lighter colours and 1-second passes, so
                // hovering quickens the pulse. For example, the gray peak arrives at 0.5 s instead
                // of 2 s.
                Animations =
                {
                    new Animation
                    {
                        Duration = TimeSpan.FromSeconds(1),
                        IterationCount = IterationCount.Infinite,
                        FillMode = FillMode.Both,
                        PlaybackDirection = PlaybackDirection.Alternate,
                        Children =
                        {
                            new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(TemplatedControl.BackgroundProperty, lightGreen) } },
                            new KeyFrame { Cue = new Cue(0.5d), Setters = { new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#FF777777")) } },
                            new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(TemplatedControl.BackgroundProperty, lightGreen) } }
                        }
                    }
                },
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, white),
                    new Setter(TemplatedControl.BackgroundProperty, lightGreen)
                }
            });

            view.Styles.Add(new Style(x => x.OfType<Button>().Name("FlashButton").Class("is-flashing")
                .Not(y => y.Class(":disabled")))
            {
                // Flashing state: static green with no animation, and hit testing turned off, so
                // the button stays inert until IsFlashingToDrive becomes false. Because of the
                // :disabled exclusion, a disabled button still matches none of the three state
                // styles.
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, white),
                    new Setter(TemplatedControl.BackgroundProperty, green),
                    new Setter(InputElement.IsHitTestVisibleProperty, false)
                }
            });
        }
    }
}
