/*
 * Opens MainWindow headlessly and checks the three navigation tabs, that the first tab shows
 * LimelightsView, and the version string exposed by the view model.
 */
using System.Linq;
using Avalonia.Headless.XUnit;
using cydetra.ViewModels;
using cydetra.Views;
using Xunit;

namespace cydetra.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void Window_opens_with_three_tabs_and_the_version()
    {
        using var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();

        Assert.Equal(new[] { "Find Devices", "Flash OS", "Bootloader" }, vm.NavigationItems.Select(n => n.DisplayName));
        Assert.IsType<LimelightsView>(vm.SelectedNavigationItem!.Content);
        Assert.Equal("v2.0.12", vm.AppVersion);
        window.Close();
    }
}
