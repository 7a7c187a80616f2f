using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Xunit;

namespace Atlas.Windows.Tests;

public class LabTests
{
    /// <summary>The project's own lab checks; each throws on its first failed check.</summary>
    [AvaloniaFact]
    public void LabChecksPass()
    {
        Assert.True(AtlasLabChecks.Run() > 0);
        Assert.True(LegacyAChecks.Run() > 0);
        Assert.True(LegacyBChecks.Run() > 0);
        // A flat, uncontaminated glow is a plane, so the plane correction gives back the scene.
        var background = new LegacyB.BackgroundModel { Curved = false };
        Assert.Equal(background.Truth(.3, .7).R, background.Corrected(0, .3, .7).R, 9);
    }

    /// <summary>The newer labs' invariants and control sweeps at both levels, in a shown window as the diagnostics run them.</summary>
    [AvaloniaFact]
    public async Task NewerLabChecksPass()
    {
        Assert.True(NewerInvariantChecks.Run() > 0);
        var host = new Window { Width = 1000, Height = 760, RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light };
        var folder = Path.Combine(Path.GetTempPath(), "atlas-newer-" + Guid.NewGuid().ToString("N"));
        host.Show();
        try
        {
            var receipts = await NewerUiChecks.RunAsync(host, folder);
            Assert.Equal(2 * NewerLabs.Specs.Count, receipts.Length);
            Assert.All(receipts, r => Assert.True(r.ResetEquivalent && r.GuideStep == (r.Level == "beginner")));
            // Restoration's before/after compares the blurred observation, not the known truth.
            NewerLabView.ResetSession("restoration-psf");
            var view = new NewerLabView(NewerLabs.Specs["restoration-psf"], "advanced");
            host.Content = view;
            while (view.IsComputing) await Task.Delay(10);
            Assert.Contains(view.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Classical RL restoration left · Blurred observation right");
        }
        finally { host.Close(); Directory.Delete(folder, true); }
    }
}
