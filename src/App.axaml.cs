/*
 * Starts the Avalonia application by loading the XAML, removing Avalonia's data-annotation
 * validator, creating one MainWindowViewModel and, on desktop, showing it in the main window while
 * firmware initialization starts in the background. That one view model instance is disposed from
 * the window Closing, desktop ShutdownRequested and process exit events, so Dispose may run more
 * than once. An About dialog is built in code and shown modally over the main window.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using cydetra.ViewModels;
using cydetra.Views;

namespace cydetra;

public class App : Application
{
    /// <summary>
    /// Holds the single view model created in either lifetime branch; it stays null when neither
    /// branch matches, which the handlers allow for with ?.
    /// </summary>
    private MainWindowViewModel? _mainWindowViewModelInstance;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Avoid duplicate validations from both Avalonia and the CommunityToolkit. 
            // More info: https://docs.avaloniaui.net/docs/guides/development-guides/data-validation#manage-validationplugins
            DisableAvaloniaDataAnnotationValidation();
            // The view model is created before the window so it can be set as its DataContext.
            _mainWindowViewModelInstance = new MainWindowViewModel();
            desktop.MainWindow = new MainWindow
            {
                DataContext = _mainWindowViewModelInstance
            };

            // Handle application shutdown to ensure proper cleanup
            desktop.MainWindow.Closing += OnMainWindowClosing;
            // The returned task is discarded, so startup does not wait for firmware initialization
            // to finish.
            _ = _mainWindowViewModelInstance.FirmwareVm.InitializeAsync();
            desktop.ShutdownRequested += OnShutdownRequested;
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime)
        {
            DisableAvaloniaDataAnnotationValidation();
            // In single-view mode the view model is created without a window and without the
            // firmware initialization call.
            _mainWindowViewModelInstance = new MainWindowViewModel();
        }

        // Also handle process exit for extra safety
        System.AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

        base.OnFrameworkInitializationCompleted();
    }

    private void OnMainWindowClosing(object? sender, Avalonia.Controls.WindowClosingEventArgs e)
    {
        _mainWindowViewModelInstance?.Dispose();
    }

    private void OnShutdownRequested(object? sender, Avalonia.Controls.ApplicationLifetimes.ShutdownRequestedEventArgs e)
    {
        _mainWindowViewModelInstance?.Dispose();
    }
    private void OnProcessExit(object? sender, System.EventArgs e)
    {
        // Exceptions are swallowed because the process is already exiting and nothing could handle
        // them.
        try
        {
            _mainWindowViewModelInstance?.Dispose();
        }
        catch (System.Exception)
        {
            // Back up in case process exit happens before UI shuts down
        }
    }
    
    private void AboutMenuItem_Click(object? sender, System.EventArgs e)
    {
        // The dialog needs an owner, so nothing is shown outside desktop mode or before the main
        // window exists.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && 
            desktop.MainWindow is not null)
        {
            var aboutWindow = new Avalonia.Controls.Window
            {
                Title = "About Limelight Hardware Manager",
                Width = 300,
                Height = 150,
                CanResize = false,
                WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                Background = Avalonia.Media.SolidColorBrush.Parse("#FF3B3B3E"),
                Content = new Avalonia.Controls.TextBlock
                {
                    Text = "Limelight Hardware Manager\nVersion 2.0.12\nCopyright Brightfield Optics 2026",
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    TextAlignment = Avalonia.Media.TextAlignment.Center
                }
            };
            
            // The dialog is modal to the main window, and the returned task is not awaited.
            aboutWindow.ShowDialog(desktop.MainWindow);
        }
    }

    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry found
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }
}
