/*
 * Shows a banner in the last days of a free trial, driven by the profile store's billing data.
 * Nothing renders until Initialize supplies the services, subscribes to profile changes and
 * renders once. ComputeRemaining decides whether the banner applies and builds its headline, and
 * Render then shows or hides it. A dismissal holds only while the whole-day count stays the same,
 * so the banner comes back when the count drops. The upgrade button fetches a checkout URL, opens
 * it, and shows any error inline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValbeLix.App.Services;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Services;

namespace ValbeLix.App.Views;

public partial class TrialExpiryBanner : UserControl
{
    /// <summary>
    /// The banner appears only when the whole days left are at most this value.
    /// </summary>
    private const int WarningThresholdDays = 7;

    private AppServices? _services;
    /// <summary>
    /// The whole-day count at the time of dismissal; null means the banner has not been dismissed.
    /// </summary>
    private int? _dismissedForDays;
    private bool _isLoadingCheckout;

    public TrialExpiryBanner()
    {
        InitializeComponent();
    }

    public void Initialize(AppServices services)
    {
        _services = services;
        // Dispatcher.Invoke moves the render onto the UI thread when Changed is raised from
        // another thread.
        services.Profile.Changed += () => Dispatcher.Invoke(Render);
        Render();
    }

    private sealed record Remaining(int Days, string Headline);

    private Remaining? ComputeRemaining()
    {
        var store = _services?.Profile;
        // Returns no banner until billing has been fetched, and for any status other than trial or
        // an end time already passed.
        if (store == null || !store.HasFetchedBilling) return null;
        if (store.Billing?.Status != "trial") return null;
        if (store.Billing.TrialEndsAt is not { } endsAt || endsAt <= DateTimeOffset.UtcNow) return null;

        // Truncates toward zero, so 2.9 days gives 2 and 0.6 days gives 0.
        var days = (int)(endsAt - DateTimeOffset.UtcNow).TotalDays;
        if (days > WarningThresholdDays) return null;

        string headline;
        // Below one full day the headline counts hours instead, so 5.7 hours reads "ends in 5
        // hours" and under one hour reads "ends soon".
        if (days <= 0)
        {
            var hours = (int)(endsAt - DateTimeOffset.UtcNow).TotalHours;
            headline = hours > 0 ? $"Your free trial ends in {hours} hour{(hours == 1 ? "" : "s")}" : "Your free trial ends soon";
        }
        else
        {
            headline = $"{days} day{(days == 1 ? "" : "s")} left in your free trial";
        }
        return new Remaining(days, headline);
    }

    private void Render()
    {
        var remaining = ComputeRemaining();
        if (remaining == null || _dismissedForDays == remaining.Days)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        BannerHeadline.Text = remaining.Headline;
        // Critical covers both the last full day and the final hours.
        var isCritical = remaining.Days <= 1;
        BannerIcon.Text = isCritical ? "⚠" : "🕐";

        BannerBg.Background = (Brush)FindResource(isCritical ? "BgSerious" : "BgModerate");
        BannerDivider.Fill = (Brush)FindResource(isCritical ? "FgSerious" : "FgModerate");

        // The event is sent only on a change from hidden to shown, not on every re-render.
        if (Visibility != Visibility.Visible)
        {
            Visibility = Visibility.Visible;
            Analytics.Capture("trial_banner_shown", new Dictionary<string, object?> { ["days_remaining"] = remaining.Days });
        }
    }

    private async void OnUpgrade(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a checkout is opening or before Initialize has run.
        if (_isLoadingCheckout || _services == null) return;
        _isLoadingCheckout = true;

        Analytics.Capture("trial_banner_upgrade_tapped");
        UpgradeButton.IsEnabled = false;
        UpgradeButton.Content = "Opening…";
        CheckoutError.Visibility = Visibility.Collapsed;
        try
        {
            var url = await _services.Billing.CreateCheckoutUrlAsync();
            Analytics.Capture("trial_banner_checkout_opened");
            // UseShellExecute lets the checkout URL open in the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "TrialExpiryBanner.OnUpgrade");
            Analytics.Capture("trial_banner_checkout_failed", new Dictionary<string, object?> { ["error"] = ex.Message });
            CheckoutError.Text = ex.Message;
            CheckoutError.Visibility = Visibility.Visible;
        }
        finally
        {
            // Restores the button whether the checkout opened or failed.
            _isLoadingCheckout = false;
            UpgradeButton.IsEnabled = true;
            UpgradeButton.Content = "💳 Upgrade";
        }
    }

    private void OnDismiss(object sender, RoutedEventArgs e)
    {
        // Stores the current day count, so Render keeps the banner hidden until that count
        // changes.
        _dismissedForDays = ComputeRemaining()?.Days;
        Visibility = Visibility.Collapsed;
    }
}
