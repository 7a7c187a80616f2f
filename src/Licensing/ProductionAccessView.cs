/*
 * Shows the main window content only while the license snapshot is Active; otherwise it closes
 * child windows and shows a welcome screen that hosts the activation view. Apply makes the choice
 * and acts only when the active state changes. The workspace is created once and reused on later
 * switches, while a fresh activation view is built each time.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Atlas.Windows.Licensing;

public sealed class ProductionAccessView : ContentControl
{
    private readonly LicenseService service;
    private readonly Func<Control> createWorkspace;
    private readonly Action closeChildWindows;
    private readonly Action<Uri> openExternal;
    private Control? workspace;
    /// <summary>
    /// Null until the first Apply, so the first call always renders.
    /// </summary>
    private bool? showingWorkspace;

    public ProductionAccessView(LicenseService service, Func<Control> createWorkspace, Action closeChildWindows, Action<Uri> openExternal)
    {
        this.service = service;
        this.createWorkspace = createWorkspace;
        this.closeChildWindows = closeChildWindows;
        this.openExternal = openExternal;
        service.Changed += OnChanged;
        Apply();
        DetachedFromVisualTree += (_, _) => service.Changed -= OnChanged;
        // Removing before adding keeps exactly one handler, since the constructor has already
        // subscribed.
        AttachedToVisualTree += (_, _) => { service.Changed -= OnChanged; service.Changed += OnChanged; Apply(); };
    }

    /// <summary>
    /// Always posts, so Apply runs later on the UI thread even when the event was raised there.
    /// </summary>
    private void OnChanged(LicenseSnapshot _) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(Apply);

    private void Apply()
    {
        var active = service.Snapshot.Status == LicenseStatus.Active;
        if (showingWorkspace == active) return;
        showingWorkspace = active;
        if (active)
        {
            Content = workspace ??= createWorkspace();
            return;
        }

        // Child windows are closed before the workspace is replaced by the welcome screen.
        closeChildWindows();
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                MaxWidth = 720,
                Margin = new(32),
                Spacing = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = "Welcome to BelveLia Atlas", FontSize = 28, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = "Activate your Windows license to open the app. After activation, you can continue using Atlas offline.", TextWrapping = TextWrapping.Wrap },
                    LicenseView.Create(service, openExternal),
                }
            }
        };
    }
}
