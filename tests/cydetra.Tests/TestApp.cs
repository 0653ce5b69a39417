/*
 * Registers TestApp as the assembly's Avalonia test application, builds the real App on the
 * headless platform, and runs tests one at a time.
 */
using Avalonia;
using Avalonia.Headless;
using cydetra;

[assembly: AvaloniaTestApplication(typeof(cydetra.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace cydetra.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
