/*
 * Builds the license activation panel as a code-only Avalonia control whose action buttons call
 * async methods on the shared LicenseService. Create is the sole public entry and hides the
 * private ActivationView behind a Control. The view draws itself only from LicenseSnapshot values.
 * The constructor, key edits, attaching to the visual tree and the service's Changed event all
 * lead into Update, which sets text, visibility and enabled state. Changed is subscribed only
 * while the view is attached, and snapshots raised off the UI thread are posted to it before
 * Update runs.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Atlas.Windows.Licensing;

public static class LicenseView
{
    /// <summary>
    /// Returns the view typed as Control so callers never depend on the private class; openExternal
    /// is used only for the purchase and recovery links.
    /// </summary>
    public static Control Create(LicenseService service, Action<Uri> openExternal) =>
        new ActivationView(service, openExternal);

    private sealed class ActivationView : UserControl
    {
        private readonly LicenseService service;
        private readonly TextBox key;
        private readonly TextBlock status, message;
        private readonly ProgressBar progress;
        private readonly Button activate, restore, retry, refresh, deactivate, purchase, recover;
        private readonly TextBox instance;
        private readonly StackPanel confirmation;
        private readonly TextBlock availability;
        /// <summary>
        /// Guards against subscribing OnChange twice when the view is attached, detached and
        /// attached again.
        /// </summary>
        private bool subscribed;

        public ActivationView(LicenseService service, Action<Uri> openExternal)
        {
            this.service = service;
            FontSize = 13;
            AutomationProperties.SetName(this, "Windows license");
            // The key is masked by default and capped at 4096 characters; the Show key check box
            // below swaps PasswordChar.
            key = new TextBox { PlaceholderText = "License key", PasswordChar = '•', MaxLength = 4096, MinWidth = 220, FontSize = 13 };
            status = Label("", 16, true);
            message = Label("", 13);
            progress = new ProgressBar { IsIndeterminate = true, Height = 3, Margin = new(0, 4, 0, 4) };
            AutomationProperties.SetName(key, "License key from your purchase email");
            var show = new CheckBox { Content = "Show key", FontSize = 12 };
            // A null char turns masking off, so checking the box reveals the key and unchecking
            // restores the bullet.
            show.IsCheckedChanged += (_, _) => key.PasswordChar = show.IsChecked == true ? '\0' : '•';
            // A null Text is sent as an empty string, though Update keeps this button disabled
            // while the key is blank or whitespace; IsDefault lets Enter trigger it.
            activate = Action("Activate license", () => service.ActivateAsync(key.Text ?? ""));
            activate.IsDefault = true;
            // The lambda reads instance only when clicked, so it can refer to the field assigned
            // on the next line.
            recover = Action("Recover existing activation", () => service.RecoverAsync(key.Text ?? "", instance.Text ?? ""));
            instance = new TextBox { PlaceholderText = "Existing activation instance ID (from seller)", MaxLength = 64 };
            AutomationProperties.SetName(instance, "Existing activation instance ID from seller");
            restore = Action("Restore activation", () => service.RestoreAsync()); retry = Action("Retry", () => service.RetryAsync()); refresh = Action("Refresh status", () => service.RefreshAsync());
            deactivate = new Button { Content = service.DeactivationLabel, FontSize = 13 };
            // Deactivation takes two steps: this button only reveals the confirmation panel, and
            // the DeactivateAsync call lives inside that panel.
            deactivate.Click += (_, _) => confirmation.IsVisible = true;
            purchase = new Button { Content = "Purchase a Windows license", FontSize = 13 }; purchase.Click += (_, _) => { var uri = service.Snapshot.PurchaseUri; if (uri != null) openExternal(uri); };
            confirmation = new() { Spacing = 8 };
            confirmation.Children.Add(Label(service.DeactivationExplanation, 13));
            // The panel hides only after DeactivateAsync finishes; if the call is cancelled, the
            // Action wrapper swallows the exception and the panel stays open.
            confirmation.Children.Add(Row(Action(service.DeactivationConfirmationLabel, async () => { await service.DeactivateAsync(); confirmation.IsVisible = false; }), Cancel()));
            confirmation.IsVisible = false;
            availability = Label("Windows license purchases are not available yet. You can continue using this preview.", 13);
            var panel = new StackPanel { Spacing = 12, MaxWidth = 650, HorizontalAlignment = HorizontalAlignment.Stretch };
            panel.Children.Add(Label("Windows license", 22, true));
            panel.Children.Add(Label("Activate and manage your copy of BelveLia Atlas.", 13));
            panel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)), Margin = new(0, 4) });
            panel.Children.Add(status); panel.Children.Add(message); panel.Children.Add(progress); panel.Children.Add(availability);
            // Optional texts from the service are added only when non-null, so the layout varies
            // with the service's configuration.
            var policy = service.PolicyDescription; if (policy != null) panel.Children.Add(Label(policy, 13));
            var support = service.SupportMessage; if (support != null) panel.Children.Add(Label(support, 12));
            panel.Children.Add(Label("License key", 13, true)); panel.Children.Add(key); panel.Children.Add(show);
            panel.Children.Add(Row(activate, retry, restore)); panel.Children.Add(Row(refresh, deactivate));
            if (service.SupportsKeyRecovery)
            {
                panel.Children.Add(Label("After reinstalling, use your key and the existing instance ID supplied by the seller. Recovery checks that activation without using another slot.", 12));
                panel.Children.Add(instance); panel.Children.Add(recover);
            }
            panel.Children.Add(confirmation);
            panel.Children.Add(purchase);
            var recoveryUri = service.RecoveryUri;
            // The recovery link is offered only for an absolute https URI without user info;
            // anything else, including null, leaves the button out.
            if (recoveryUri?.IsAbsoluteUri == true && recoveryUri.Scheme == Uri.UriSchemeHttps && recoveryUri.UserInfo == "")
            {
                var recovery = new Button { Content = "Recover purchase key", FontSize = 13 };
                recovery.Click += (_, _) => openExternal(recoveryUri);
                panel.Children.Add(recovery);
            }
            panel.Children.Add(Label("Licensing is separate from your personal library. Activation, outages and license changes do not remove your notes or favourites.", 12));
            Content = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = new Border { Padding = new(24, 20), Child = panel } };
            // Typing re-runs Update so the Activate button tracks whether the key is blank.
            key.TextChanged += (_, _) => Update(service.Snapshot);
            // Re-reads the snapshot on attach because any change raised while detached was not
            // delivered.
            AttachedToVisualTree += (_, _) => { if (!subscribed) { service.Changed += OnChange; subscribed = true; } Update(service.Snapshot); };
            DetachedFromVisualTree += (_, _) => { if (subscribed) { service.Changed -= OnChange; subscribed = false; } };
            // Initial render, so the controls start in the right state before the view is
            // attached.
            Update(service.Snapshot);
        }

        private Button Cancel() { var b = new Button { Content = "Cancel", FontSize = 13 }; b.Click += (_, _) => confirmation.IsVisible = false; return b; }
        private Button Action(string title, Func<Task> action)
        {
            var b = new Button { Content = title, FontSize = 13 };
            // Cancellation and disposal exceptions are swallowed so the click handler ends
            // quietly; other exceptions are not caught here.
            b.Click += async (_, _) => { try { await action(); } catch (OperationCanceledException) { } catch (ObjectDisposedException) { } };
            AutomationProperties.SetName(b, title);
            return b;
        }
        private void OnChange(LicenseSnapshot snapshot)
        {
            // When Update is already on the UI thread it runs at once; otherwise it is posted with
            // the same snapshot.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) Update(snapshot);
            else Avalonia.Threading.Dispatcher.UIThread.Post(() => Update(snapshot));
        }
        private void Update(LicenseSnapshot s)
        {
            // Any status not listed falls through to the activation prompt.
            status.Text = s.Status switch { LicenseStatus.Active => "License active", LicenseStatus.NeedsValidation => "Restore your activation", LicenseStatus.Invalid => "Check your license key", LicenseStatus.Inapplicable => "A Windows license is required", LicenseStatus.Revoked => "License unavailable", LicenseStatus.Expired => "License needs attention", LicenseStatus.NotConfigured => "Windows preview", _ => "Activate your license" };
            message.Text = s.Message; AutomationProperties.SetName(message, s.Message); progress.IsVisible = s.IsBusy;
            // NotConfigured disables key entry and shows the availability notice instead.
            var canEnter = s.Status != LicenseStatus.NotConfigured;
            key.IsEnabled = canEnter && !s.IsBusy && s.Status != LicenseStatus.Active;
            // Example: Invalid, not busy, key "ABC" enables both the key box and Activate; while
            // busy or Active, both are disabled.
            activate.IsEnabled = key.IsEnabled && !string.IsNullOrWhiteSpace(key.Text);
            // Recovery does not check whether a key was typed; it needs only an idle service and a
            // license that isn't active yet.
            recover.IsEnabled = !s.IsBusy && s.Status != LicenseStatus.Active; instance.IsEnabled = recover.IsEnabled;
            retry.IsVisible = s.CanRetry; retry.IsEnabled = !s.IsBusy; restore.IsVisible = s.CanRestore; restore.IsEnabled = !s.IsBusy;
            // The is-pattern binds tighter than &&, so Refresh shows only for Invalid, Revoked or
            // Expired when the service is configured.
            refresh.IsVisible = canEnter && s.Status is LicenseStatus.Invalid or LicenseStatus.Revoked or LicenseStatus.Expired; refresh.IsEnabled = !s.IsBusy;
            deactivate.IsVisible = s.CanDeactivate; deactivate.IsEnabled = !s.IsBusy;
            // Disabling the whole panel blocks a second confirm or cancel while a call is in
            // flight.
            confirmation.IsEnabled = !s.IsBusy;
            purchase.IsVisible = !(s.PurchaseUri is null); purchase.IsEnabled = !s.IsBusy;
            availability.IsVisible = !canEnter;
            // The clear raises TextChanged and a second Update, which stops here because the text
            // is now empty.
            if (s.Status == LicenseStatus.Active && !string.IsNullOrEmpty(key.Text)) key.Text = "";
        }
        /// <summary>
        /// Line height scales with font size, e.g. 22 gives 30.8.
        /// </summary>
        private static TextBlock Label(string text, double size = 13, bool bold = false) =>
            new() { Text = text, FontSize = size, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.4 };
        private static WrapPanel Row(params Control[] controls)
        {
            var p = new WrapPanel { Orientation = Orientation.Horizontal };
            // Each control's margin is overwritten, giving 8 units between items and 4 below
            // wrapped rows.
            foreach (var c in controls) { c.Margin = new(0, 0, 8, 4); p.Children.Add(c); }
            return p;
        }
    }
}
