using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Atlas.Windows.Tests.TestApp))]

namespace Atlas.Windows.Tests;

/// <summary>The headless test application is the app's own AtlasApp, so the real styles load.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<AtlasApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
