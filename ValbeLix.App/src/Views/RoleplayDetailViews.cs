using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ValbeLix.App.Services;
using ValbeLix.App.Views.MeetingPage;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;

namespace ValbeLix.App.Views;

/// <summary>
/// One practice scenario: what it asks for, its past sessions, and practise, dismiss or delete.
/// A scenario opened from a link that is not cached yet is fetched first.
/// </summary>
public sealed class RoleplayScenarioDetailView : UserControl
{
    private readonly AppServices _services;
    private readonly Guid _scenarioId;
    private readonly StackPanel _body = new();
    private readonly Action _changed;
    private bool _fetched;

    public RoleplayScenarioDetailView(AppServices services, Guid scenarioId)
    {
        _services = services;
        _scenarioId = scenarioId;
        Background = PageStyle.Bg1;
        Content = RoleplayView.Page(_body);
        _changed = () => Dispatcher.Invoke(Render);
        Loaded += async (_, _) =>
        {
            _services.Roleplay.Changed += _changed;
            Render();
            // FetchAsync reports its own failure; the page then says the scenario is gone.
            if (Scenario is null) { try { await _services.Roleplay.FetchAsync(); } catch { } }
            // This is set even after a failed fetch, so a missing item then reads as no longer
            // available instead of loading forever.
            _fetched = true;
            Render();
        };
        Unloaded += (_, _) => _services.Roleplay.Changed -= _changed;
    }

    /// <summary>
    /// The scenario is looked up again on every read, so one removed from the store shows as gone
    /// on the next render.
    /// </summary>
    private RoleplayScenario? Scenario => _services.Roleplay.Scenarios.FirstOrDefault(s => s.Id == _scenarioId);

    private void Render()
    {
        _body.Children.Clear();
        _body.Children.Add(RoleplayDetail.Back(_services));
        if (Scenario is not { } scenario)
        {
            _body.Children.Add(PageStyle.Text(_fetched ? "This scenario is no longer available." : "Loading…", 13, PageStyle.Fg3));
            return;
        }
        // A null criteria list counts as empty. The same list goes to the practice call.
        var criteria = scenario.EvaluationCriteria ?? new List<string>();
        _body.Children.Add(RoleplayView.Spaced(PageStyle.Text(scenario.Title ?? "Scenario", 22, PageStyle.Fg0, FontWeights.SemiBold), 12));
        // Blank parts are dropped so the line never shows doubled or trailing separators.
        _body.Children.Add(PageStyle.Text(string.Join(" · ", new[] { scenario.Category, scenario.CharacterRole, scenario.Status }.Where(p => !string.IsNullOrWhiteSpace(p))), 12, PageStyle.Fg3));
        if (!string.IsNullOrWhiteSpace(scenario.Description))
            _body.Children.Add(RoleplayView.Spaced(PageStyle.Text(scenario.Description, 14, PageStyle.Fg1), 12));
        if (criteria.Count > 0)
        {
            _body.Children.Add(RoleplayView.Section("What you're practising"));
            foreach (var c in criteria) _body.Children.Add(PageStyle.Text("• " + c, 13, PageStyle.Fg1));
        }

        // Recording counts as off when the current application is not App.
        var actions = new List<UIElement>
        {
            PageStyle.FilledPill("Practise", () => RoleplayView.StartCall(_services, this,
                (Application.Current as App)?.Coordinator.IsRecording == true,
                scenario.PromptTemplate ?? "", scenario.Title ?? "Scenario", null, scenario.Id, criteria)),
        };
        // Delete is always offered. Dismiss is offered only while the status is not "dismissed".
        if (scenario.Status != "dismissed")
            actions.Add(PageStyle.OutlinePill("Dismiss", () => _ = Dismiss()));
        actions.Add(PageStyle.OutlinePill("Delete", () => _ = Delete(), foreground: PageStyle.FgSerious));
        _body.Children.Add(RoleplayView.Spaced(PageStyle.Row(8, actions.ToArray()), 20));

        var sessions = _services.Roleplay.Sessions.Where(s => s.ScenarioId == _scenarioId).ToList();
        if (sessions.Count > 0)
        {
            _body.Children.Add(RoleplayView.Section("Sessions"));
            foreach (var session in sessions) _body.Children.Add(RoleplayView.SessionRow(_services, session));
        }
    }

    private async Task Dismiss()
    {
        // The page navigates away only on success. On failure TryAsync has already shown the
        // message, and the page stays.
        if (await RoleplayDetail.TryAsync(() => _services.Roleplay.DismissScenarioAsync(_scenarioId), "RoleplayScenarioDetailView.Dismiss"))
            _services.Navigate?.Invoke("roleplay");
    }

    private async Task Delete()
    {
        if (MessageBox.Show("Delete this scenario? Its past sessions are kept.", "ValbeLix",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (await RoleplayDetail.TryAsync(() => _services.Roleplay.DeleteScenarioAsync(_scenarioId), "RoleplayScenarioDetailView.Delete"))
            _services.Navigate?.Invoke("roleplay");
    }
}

/// <summary>
/// One practice session: its feedback and transcript, and delete. A session with no analysis yet
/// is sent for one when the page opens; a failed analysis can be tried again.
/// </summary>
public sealed class RoleplaySessionDetailView : UserControl
{
    private readonly AppServices _services;
    private readonly Guid _sessionId;
    private readonly StackPanel _body = new();
    private readonly Action _changed;
    private bool _fetched;
    private bool _analysisRequested;

    public RoleplaySessionDetailView(AppServices services, Guid sessionId)
    {
        _services = services;
        _sessionId = sessionId;
        Background = PageStyle.Bg1;
        Content = RoleplayView.Page(_body);
        _changed = () => Dispatcher.Invoke(Render);
        Loaded += async (_, _) =>
        {
            _services.Roleplay.Changed += _changed;
            Analytics.Capture(AnalyticsEvents.RoleplaySessionViewed);
            Render();
            // FetchAsync reports its own failure; the page then says the session is gone.
            if (Session is null) { try { await _services.Roleplay.FetchAsync(); } catch { } }
            _fetched = true;
            Render();
        };
        Unloaded += (_, _) => _services.Roleplay.Changed -= _changed;
    }

    private RoleplaySession? Session => _services.Roleplay.Sessions.FirstOrDefault(s => s.Id == _sessionId);

    private void Render()
    {
        _body.Children.Clear();
        _body.Children.Add(RoleplayDetail.Back(_services));
        if (Session is not { } session)
        {
            _body.Children.Add(PageStyle.Text(_fetched ? "This session is no longer available." : "Loading…", 13, PageStyle.Fg3));
            return;
        }
        _body.Children.Add(RoleplayView.Spaced(PageStyle.Text(session.Title ?? "Practice session", 22, PageStyle.Fg0, FontWeights.SemiBold), 12));
        _body.Children.Add(PageStyle.Text(RoleplayView.SessionMeta(session), 12, PageStyle.Fg3));

        _body.Children.Add(RoleplayView.Section("Feedback"));
        // Only an object or array counts as an analysis. Null or any scalar falls through to the
        // status checks.
        var hasAnalysis = session.Analysis is { ValueKind: JsonValueKind.Object or JsonValueKind.Array };
        if (hasAnalysis)
            _body.Children.Add(AnalysisBlock(session.Analysis!.Value));
        else if (session.AnalysisStatus == "failed")
            _body.Children.Add(PageStyle.Stack(8,
                PageStyle.Text("The analysis failed.", 13, PageStyle.FgSerious),
                PageStyle.OutlinePill("Try again", () => _ = Analyze(session))));
        else
        {
            // Render runs on every Changed event. Without the checks below, each store update
            // during the wait would start another analysis.
            _body.Children.Add(PageStyle.Text("Analyzing your session…", 13, PageStyle.Fg3));
            // Only once per page, and not while another pass (the call window's) is running.
            if (session.AnalysisStatus != "analyzing" && !_analysisRequested) _ = Analyze(session);
        }

        _body.Children.Add(RoleplayView.Section("Transcript"));
        List<TranscriptSegment>? segments = null;
        try
        {
            // Only an array is deserialized. A malformed one throws JsonException and the plain
            // transcript is shown instead.
            if (session.TimestampedTranscript is { ValueKind: JsonValueKind.Array } lines)
                segments = lines.Deserialize<List<TranscriptSegment>>();
        }
        catch (JsonException) { /* the plain transcript below stands in */ }
        // An empty segment list also falls back to the plain transcript.
        if (segments is { Count: > 0 })
        {
            foreach (var line in segments)
                _body.Children.Add(RoleplayView.Spaced(PageStyle.Stack(2,
                    PageStyle.Eyebrow($"{(line.Speaker == "Me" ? "You" : "Partner")} · {PageStyle.Mmss(line.StartTime)}"),
                    PageStyle.Text(line.Text, 14, PageStyle.Fg1)), 6));
        }
        else
        {
            _body.Children.Add(PageStyle.Text(string.IsNullOrWhiteSpace(session.Transcript) ? "No transcript." : session.Transcript, 14, PageStyle.Fg1));
        }

        var delete = PageStyle.OutlinePill("Delete session", () => _ = Delete(), foreground: PageStyle.FgSerious);
        delete.HorizontalAlignment = HorizontalAlignment.Left;
        _body.Children.Add(RoleplayView.Spaced(delete, 24));
    }

    private async Task Analyze(RoleplaySession session)
    {
        // The flag is set before the await, so the renders caused by this pass's own store updates
        // do not start a second pass. It is never cleared, so after this only "Try again" starts
        // another pass.
        _analysisRequested = true;
        // The criteria come from the session's template, else from its scenario.
        var criteria = (session.TemplateId is { } templateId ? RoleplayTemplates.Find(templateId)?.EvaluationCriteria : null)
            ?? (IReadOnlyList<string>?)_services.Roleplay.Scenarios.FirstOrDefault(s => s.Id == session.ScenarioId)?.EvaluationCriteria;
        Analytics.Capture(AnalyticsEvents.RoleplayAnalysisRequested);
        // The store reports a failed pass, marks the session failed and returns null.
        JsonElement? analysis = null;
        try { analysis = await _services.Roleplay.AnalyzeSessionAsync(session.Id, criteria); }
        catch (Exception ex) { ErrorReporter.Capture(ex, "RoleplaySessionDetailView.Analyze"); }
        // A null result counts as failed, whether the store returned null or the call threw.
        Analytics.Capture(analysis.HasValue ? AnalyticsEvents.RoleplayAnalysisCompleted : AnalyticsEvents.RoleplayAnalysisFailed);
    }

    private async Task Delete()
    {
        if (MessageBox.Show("Delete this practice session and its recording?", "ValbeLix",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (await RoleplayDetail.TryAsync(() => _services.Roleplay.DeleteSessionAsync(_sessionId), "RoleplaySessionDetailView.Delete"))
        {
            Analytics.Capture(AnalyticsEvents.RoleplaySessionDeleted);
            _services.Navigate?.Invoke("roleplay");
        }
    }

    /// <summary>
    /// The analysis is whatever JSON the function returned: each field is shown under its name,
    /// lists as bullets, nested objects indented.
    /// </summary>
    private static FrameworkElement AnalysisBlock(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => PageStyle.Stack(10, value.EnumerateObject()
            .Where(p => p.Value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
            .Select(p => (UIElement)PageStyle.Stack(4, PageStyle.Eyebrow(PageStyle.Nice(p.Name)), AnalysisBlock(p.Value)))
            .ToArray()),
        JsonValueKind.Array => PageStyle.Stack(6, value.EnumerateArray()
            .Select(item => item.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                ? Indented(AnalysisBlock(item))
                : PageStyle.Text("• " + Scalar(item), 13, PageStyle.Fg1))
            .ToArray()),
        _ => PageStyle.Text(Scalar(value), 13, PageStyle.Fg1),
    };

    private static FrameworkElement Indented(FrameworkElement element)
    {
        // This replaces any margin the element already had.
        element.Margin = new Thickness(12, 0, 0, 0);
        return element;
    }

    /// <summary>
    /// Strings are shown without quotes. Numbers and booleans are shown as their raw JSON text.
    /// </summary>
    private static string Scalar(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString();
}

/// <summary>Pieces the two roleplay detail pages share.</summary>
internal static class RoleplayDetail
{
    public static UIElement Back(AppServices services)
    {
        var back = PageStyle.Plain(PageStyle.Text("‹ Roleplay", 13, PageStyle.FgAccent, FontWeights.SemiBold),
            () => services.Navigate?.Invoke("roleplay"));
        back.HorizontalAlignment = HorizontalAlignment.Left;
        return back;
    }

    /// <summary>Runs a store call; a failure is reported and shown, and gives false.</summary>
    public static async Task<bool> TryAsync(Func<Task> action, string where)
    {
        try
        {
            await action();
            return true;
        }
        catch (Exception ex)
        {
            // The failure is reported first, then its message is shown in a warning box. The
            // caller gets false and does not navigate.
            ErrorReporter.Capture(ex, where);
            MessageBox.Show(ex.Message, "ValbeLix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
}
