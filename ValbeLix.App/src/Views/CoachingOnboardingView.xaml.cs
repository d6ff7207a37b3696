/*
 * Shows each onboarding question as a label followed by a multi-line answer box, built once in the
 * constructor in the order OnboardingService.Questions gives. Finish collects every box's text
 * under its question key, saves it through the onboarding service and hands the returned profile
 * markdown to Completed. A failed save is reported, shown inline, and leaves the form open for
 * another try.
 */
using System.Windows;
using System.Windows.Controls;
using ValbeLix.App.Services;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Services;

namespace ValbeLix.App.Views;

/// <summary>
/// Coaching onboarding gate: asks the coaching questions, saves the answers to the profile, and
/// raises <see cref="Completed"/> with the profile markdown made from them.
/// </summary>
public partial class CoachingOnboardingView : UserControl
{
    private readonly AppServices _services;
    /// <summary>
    /// Maps each question's Key to its answer box; the map is the only link from answers back to
    /// questions.
    /// </summary>
    private readonly Dictionary<string, TextBox> _answers = new();

    public event Action<string>? Completed;

    public CoachingOnboardingView(AppServices services)
    {
        _services = services;
        InitializeComponent();
        foreach (var question in OnboardingService.Questions)
        {
            QuestionsPanel.Children.Add(new TextBlock
            {
                Text = question.Question,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("Fg1"),
                Margin = new Thickness(0, 0, 0, 6),
            });
            var box = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48, Padding = new Thickness(4), Margin = new Thickness(0, 0, 0, 16) };
            _answers[question.Key] = box;
            QuestionsPanel.Children.Add(box);
        }
        Loaded += (_, _) => Analytics.Screen("Coaching Onboarding");
    }

    private async void OnFinish(object sender, RoutedEventArgs e)
    {
        // Disabling the button blocks a second save while one runs. It is re-enabled only on
        // failure, because success hands control to the Completed handler.
        FinishButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        Analytics.Capture(AnalyticsEvents.OnboardingSaveStarted);
        try
        {
            // Every box is sent, so an unanswered question arrives as an empty string.
            var markdown = await _services.Onboarding.CompleteAsync(_answers.ToDictionary(a => a.Key, a => a.Value.Text));
            Analytics.Capture(AnalyticsEvents.OnboardingEnteredApp);
            Completed?.Invoke(markdown);
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "CoachingOnboardingView.OnFinish");
            // Only the exception message goes to analytics; the full exception goes to
            // ErrorReporter above.
            Analytics.Capture(AnalyticsEvents.OnboardingSaveFailed, new Dictionary<string, object> { ["error"] = ex.Message });
            ErrorText.Text = "Could not save your answers. Check your connection and try again.";
            ErrorText.Visibility = Visibility.Visible;
            FinishButton.IsEnabled = true;
        }
    }
}
