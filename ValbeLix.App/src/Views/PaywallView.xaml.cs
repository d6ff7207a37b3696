using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ValbeLix.App.Services;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Services;

namespace ValbeLix.App.Views;

/// <summary>
/// The gate shown when <c>ProfileStore.CanUseApp</c> is false: the account's billing state, the
/// upgrade path through checkout, and sign out. It never lets the account past; the main window
/// leaves this gate only when a fresh billing fetch makes CanUseApp true.
/// </summary>
public partial class PaywallView : UserControl
{
    private readonly AppServices _services;
    private readonly RoutedEventHandler _signOut;

    public PaywallView(AppServices services, RoutedEventHandler signOut)
    {
        _services = services;
        _signOut = signOut;
        InitializeComponent();
        services.Profile.Changed += () => Dispatcher.Invoke(Render);
        Loaded += (_, _) => Analytics.Screen("Paywall");
        Render();
    }

    private void Render()
    {
        var billing = _services.Profile.Billing;
        (TitleText.Text, StatusText.Text) = billing?.Status switch
        {
            "trial" or "expired" => ("Your free trial has ended",
                billing.TrialEndsAt is { } endsAt
                    ? $"Your trial ended on {endsAt.LocalDateTime:d}. Upgrade to keep using ValbeLix."
                    : "Upgrade to keep using ValbeLix."),
            { } status => ("Your subscription is not active", $"Subscription status: {status}. Upgrade to keep using ValbeLix."),
            null => ("Your subscription is not active", "Upgrade to keep using ValbeLix."),
        };
        AccountText.Text = _services.Auth.Email is { } email ? $"Signed in as {email}" : "";
    }

    private async void OnUpgrade(object sender, RoutedEventArgs e)
    {
        UpgradeButton.IsEnabled = false;
        CheckoutError.Visibility = Visibility.Collapsed;
        Analytics.Capture(AnalyticsEvents.PaywallUpgradeTapped);
        try
        {
            var url = await _services.Billing.CreateCheckoutUrlAsync();
            Analytics.Capture(AnalyticsEvents.PaywallCheckoutOpened);
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "PaywallView.OnUpgrade");
            Analytics.Capture(AnalyticsEvents.PaywallCheckoutFailed, new Dictionary<string, object> { ["error"] = ex.Message });
            CheckoutError.Text = "Could not start checkout. Try again.";
            CheckoutError.Visibility = Visibility.Visible;
        }
        finally
        {
            UpgradeButton.IsEnabled = true;
        }
    }

    /// <summary>After paying in the browser: fetches billing again, and the main window's gate
    /// follows the result.</summary>
    private async void OnRecheck(object sender, RoutedEventArgs e)
    {
        RecheckButton.IsEnabled = false;
        try
        {
            await _services.Profile.FetchProfileAsync();
        }
        finally
        {
            RecheckButton.IsEnabled = true;
        }
    }

    private void OnSignOut(object sender, RoutedEventArgs e) => _signOut(sender, e);
}
