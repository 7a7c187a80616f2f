using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Atlas.Windows.Tests.TestApp))]

namespace Atlas.Windows.Tests;

/// <summary>
/// The headless test application is the app's own AtlasApp, so the real styles load; Skia draws, so
/// screenshots decode and render as in the app.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<AtlasApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
