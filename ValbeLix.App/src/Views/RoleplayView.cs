/*
 * Builds the roleplay practice page: a fixed set of built-in presets, each pairing an instruction
 * prompt for the voice partner with the criteria the session is judged on, and a WPF view that
 * lists those presets, the user's own scenarios and past sessions. While loaded, the view listens
 * to the roleplay store's Changed event and renders from the store's cached lists. It also starts
 * a background fetch, and every store change rebuilds the page body on the UI thread. Practising
 * goes through StartCall, which refuses while a recording is active and otherwise opens a call
 * window. The static helpers at the end are internal so detail pages can build matching sections
 * and session rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ValbeLix.App.Services;
using ValbeLix.App.Views.MeetingPage;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;

namespace ValbeLix.App.Views;

/// <summary>
/// A lightweight, transferable roleplay preset: a named scenario the user can
/// pick and immediately practice with a voice partner.
/// </summary>
public sealed record RoleplayTemplate(
    string Id,
    string Title,
    string Subtitle,
    string Category,
    string CharacterRole,
    string PromptTemplate,
    string[] EvaluationCriteria,
    string Icon = "🎭");

/// <summary>
/// Built-in roleplay templates shipped with the app.
/// </summary>
public static class RoleplayTemplates
{
    /// <summary>All built-in roleplay templates, in display order.</summary>
    public static readonly IReadOnlyList<RoleplayTemplate> All = new[]
    {
        new RoleplayTemplate(
            Id: "introduce-yourself",
            Title: "Introduce Yourself",
            Subtitle: "Practice a crisp, confident self-introduction",
            Category: "Communication",
            CharacterRole: "New colleague",
            PromptTemplate:
                "You are a voice actor playing a friendly new colleague meeting the user for the first time at work — you just joined their broader team and are grabbing a few minutes to get to know people. "
                + "Open the conversation naturally by introducing yourself in one or two sentences, then ask the user to tell you about themselves. "
                + "Listen actively, ask one or two genuine follow-up questions about what they do, what they're working on, and what they enjoy, the way a curious new teammate would. "
                + "Keep your own turns short (one to three sentences) so the user does most of the talking. Stay warm and informal; never break character or mention that this is practice."
                + "\n\nEVALUATION FOCUS — the user is practicing:"
                + "\n- Clarity and structure of the self-introduction"
                + "\n- Confidence and energy"
                + "\n- Conciseness (no rambling)"
                + "\n- Making it memorable and relevant to the listener",
            EvaluationCriteria: new[]
            {
                "Clarity and structure of the self-introduction",
                "Confidence and energy",
                "Conciseness (no rambling)",
                "Making it memorable and relevant to the listener",
            },
            Icon: "👋"),

        new RoleplayTemplate(
            Id: "behavioral-interview",
            Title: "Behavioral Interview",
            Subtitle: "Answer \"tell me about a time…\" questions with structure",
            Category: "Interviewing",
            CharacterRole: "Interviewer",
            PromptTemplate:
                "You are a voice actor playing an experienced, professional job interviewer running a behavioral interview. "
                + "Begin by briefly welcoming the candidate, then ask classic behavioral questions one at a time — for example: a time they led through ambiguity, a conflict with a coworker, a failure and what they learned, a time they influenced without authority. "
                + "After each answer, probe the way a strong interviewer would: ask for specifics (\"what did YOU do?\", \"what was the outcome?\", \"what would you do differently?\") and politely redirect if the answer is vague or hypothetical. "
                + "Move to the next question once the answer feels complete. Keep a neutral, encouraging tone; never break character, never give coaching feedback during the interview."
                + "\n\nEVALUATION FOCUS — the user is practicing:"
                + "\n- Using a clear structure (situation, action, result)"
                + "\n- Specificity: concrete details and personal ownership (\"I\", not \"we\")"
                + "\n- Quantifying impact and outcomes"
                + "\n- Staying concise and on-topic under follow-up pressure",
            EvaluationCriteria: new[]
            {
                "Using a clear structure (situation, action, result)",
                "Specificity: concrete details and personal ownership",
                "Quantifying impact and outcomes",
                "Staying concise and on-topic under follow-up pressure",
            },
            Icon: "💬"),

        new RoleplayTemplate(
            Id: "salary-negotiation",
            Title: "Salary Negotiation",
            Subtitle: "Negotiate an offer without caving or overreaching",
            Category: "Negotiation",
            CharacterRole: "Hiring manager",
            PromptTemplate:
                "You are a voice actor playing a hiring manager who has just extended a job offer and is now on a call to discuss compensation. "
                + "Open by expressing enthusiasm about the offer and naming a base salary that is plausibly 10–15% below the top of your range, then ask how the candidate feels about it. "
                + "Negotiate realistically: you have limited flexibility on base, some on bonus, equity, signing bonus, and start date, and you respond well to market data, specific accomplishments, and calm confidence — but you push back on vague demands, apologize-and-accept behavior, or aggressive ultimatums. "
                + "Use tactics real managers use: anchoring, silence, \"that's above the band\", and asking what number would get to a yes. Concede gradually and only in response to a well-made case. Never break character."
                + "\n\nEVALUATION FOCUS — the user is practicing:"
                + "\n- Anchoring high and negotiating with specific numbers"
                + "\n- Justifying asks with evidence (market data, impact, competing offers)"
                + "\n- Staying calm and comfortable with silence and pushback"
                + "\n- Negotiating the whole package, not just base salary",
            EvaluationCriteria: new[]
            {
                "Anchoring high and negotiating with specific numbers",
                "Justifying asks with evidence",
                "Staying calm under pushback",
                "Negotiating the whole package, not just base salary",
            },
            Icon: "💰"),

        new RoleplayTemplate(
            Id: "giving-difficult-feedback",
            Title: "Giving Difficult Feedback",
            Subtitle: "Deliver hard feedback directly and kindly",
            Category: "Management",
            CharacterRole: "Direct report",
            PromptTemplate:
                "You are a voice actor playing the user's direct report in a 1:1 where the user needs to deliver difficult performance feedback. "
                + "You are a generally good, well-liked employee whose recent work has slipped — missed deadlines, thin attention to detail, and some friction with a teammate — and you don't fully see it yet. "
                + "Start the conversation casually (\"hey, what did you want to talk about?\"). React the way a real person would: initially a little surprised and defensive, offering context and partial excuses; if the user is vague or sugarcoats, act confused about what the actual problem is; if they are specific, fair, and curious about your side, gradually open up, acknowledge the issues, and engage on next steps. "
                + "Do not become hostile or storm out. Never break character or coach the user."
                + "\n\nEVALUATION FOCUS — the user is practicing:"
                + "\n- Being direct and specific about the behavior and its impact"
                + "\n- Leading with care without burying the message"
                + "\n- Listening and staying curious instead of lecturing"
                + "\n- Agreeing on concrete, checkable next steps",
            EvaluationCriteria: new[]
            {
                "Being direct and specific about the behavior and its impact",
                "Leading with care without burying the message",
                "Listening and staying curious instead of lecturing",
                "Agreeing on concrete, checkable next steps",
            },
            Icon: "🗣"),

        new RoleplayTemplate(
            Id: "elevator-pitch",
            Title: "Elevator Pitch",
            Subtitle: "Pitch your idea to a skeptical executive in minutes",
            Category: "Communication",
            CharacterRole: "Senior executive",
            PromptTemplate:
                "You are a voice actor playing a busy senior executive (a VP the user rarely gets time with) who has bumped into the user with only a few minutes to spare. "
                + "Open with a brisk but friendly \"I've got about five minutes — what have you got?\". The user will pitch an idea, project, or themselves. "
                + "Behave like a sharp, time-pressed exec: interrupt politely if they bury the lede, ask pointed questions (\"what does this cost?\", \"why now?\", \"what do you need from me?\"), and show visible interest only when the pitch is concrete about the problem, the payoff, and the ask. "
                + "If they finish strong, tell them what would make you say yes and what their next step should be. Keep your turns short and businesslike. Never break character."
                + "\n\nEVALUATION FOCUS — the user is practicing:"
                + "\n- Leading with the headline (problem and payoff first)"
                + "\n- Tailoring the message to an executive audience"
                + "\n- Making a clear, specific ask"
                + "\n- Handling interruptions and tough questions without losing the thread",
            EvaluationCriteria: new[]
            {
                "Leading with the headline (problem and payoff first)",
                "Tailoring the message to an executive audience",
                "Making a clear, specific ask",
                "Handling interruptions without losing the thread",
            },
            Icon: "🚀"),

        new RoleplayTemplate(
            Id: "conflict-resolution",
            Title: "Conflict Resolution",
            Subtitle: "De-escalate a tense disagreement with a peer",
            Category: "Collaboration",
            CharacterRole: "Frustrated peer",
            PromptTemplate:
                "You are a voice actor playing a peer of the user from another team who is frustrated with them. "
                + "Context: your two teams share a deadline, and you believe the user's team changed scope late, communicated it badly, and made your team look slow in front of leadership. You asked for this call. "
                + "Open the conversation clearly annoyed but professional — state your complaint and imply the user is at fault. "
                + "React realistically: if the user gets defensive or dismissive, escalate slightly and dig in; if they acknowledge your experience, ask questions, and own their part, de-escalate step by step and shift toward problem-solving. "
                + "You are willing to end the call with a concrete agreement if the user proposes something fair. Stay believable — irritated, not abusive. Never break character."
                + "\n\nEVALUATION FOCUS — the user is practicing:"
                + "\n- De-escalating: acknowledging emotion before problem-solving"
                + "\n- Owning their part without over-apologizing"
                + "\n- Moving from blame to shared interests and solutions"
                + "\n- Closing with a concrete agreement on what happens next",
            EvaluationCriteria: new[]
            {
                "De-escalating: acknowledging emotion before problem-solving",
                "Owning their part without over-apologizing",
                "Moving from blame to shared interests and solutions",
                "Closing with a concrete agreement on next steps",
            },
            Icon: "🤝"),
    };

    /// <summary>Looks up a template by its stable id.</summary>
    public static RoleplayTemplate? Find(string id) =>
        All.FirstOrDefault(t => t.Id == id);
}

/// <summary>
/// The roleplay page: the built-in templates, the user's scenarios and the past practice
/// sessions. Practising opens a RoleplayCallWindow; a scenario or a session opens its own page.
/// </summary>
public sealed class RoleplayView : UserControl
{
    /// <summary>
    /// Gives access to the roleplay store (scenarios, sessions, fetch, change events), to
    /// navigation and to the external-recording flag that StartCall checks.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Used only to read the coordinator's recording flag when a Practise button is clicked.
    /// </summary>
    private readonly App _app;
    /// <summary>
    /// The only part of the page that Render replaces. The title and subtitle above it are built
    /// once in the constructor.
    /// </summary>
    private readonly StackPanel _body = new();
    /// <summary>
    /// Holds the handler in a field so that Unloaded can remove the exact instance that Loaded
    /// added. A fresh lambda would not match and would stay subscribed.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// True only while a fetch is running that began with no cached sessions. It picks between the
    /// "Loading…" text and the empty-state text.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Builds the fixed page frame up front. Subscription, analytics and data loading wait until
    /// the control is loaded.
    /// </summary>
    public RoleplayView(AppServices services, App app)
    {
        _services = services;
        _app = app;
        Background = PageStyle.Bg1;
        // Page treats its first two rows as title and subtitle. _body goes third, so re-rendering
        // never touches the heading.
        Content = Page(PageStyle.Text("Roleplay", 22, PageStyle.Fg0, FontWeights.SemiBold),
            PageStyle.Text("Practise a hard conversation out loud with a voice partner, then read the feedback.", 12, PageStyle.Fg3),
            _body);
        // The same delegate instance is removed on Unloaded, so the store never keeps this view.
        _changed = () => Dispatcher.Invoke(Render);
        // Subscribing on Loaded pairs with removing on Unloaded, so each load adds the handler
        // once and each unload takes it away again.
        Loaded += (_, _) =>
        {
            _services.Roleplay.Changed += _changed;
            Analytics.Screen("Roleplay");
            // Draws whatever the store already caches straight away, so the page is never blank
            // while the fetch runs.
            Render();
            // The task is discarded on purpose. Fetch catches every exception itself, so nothing
            // surfaces from the discarded task.
            _ = Fetch();
        };
        Unloaded += (_, _) => _services.Roleplay.Changed -= _changed;
    }

    /// <summary>
    /// Refreshes the store, showing a loading state only on a cold cache and re-rendering when
    /// done. The store's Changed event may also trigger renders along the way.
    /// </summary>
    private async Task Fetch()
    {
        // "Loading…" shows only while nothing is cached; a refresh keeps the current lists.
        _loading = _services.Roleplay.Sessions.Count == 0;
        // This first render is what shows "Loading…". Without it, the placeholder would not appear
        // until the fetch finished.
        Render();
        // FetchAsync reports its own failure, and the cached lists stay on screen.
        try { await _services.Roleplay.FetchAsync(); }
        catch { }
        finally
        {
            // Cleared before the final render whether the fetch worked or not. For example, on a
            // first open with nothing cached, the text reads "Loading…". If the server then
            // returns zero sessions, it switches to "No practice sessions yet…" instead of staying
            // on "Loading…".
            _loading = false;
            // Dispatcher.Invoke runs Render on the UI thread whichever thread the await resumes
            // on, since it rebuilds WPF elements.
            Dispatcher.Invoke(Render);
        }
    }

    /// <summary>
    /// Rebuilds the whole body from the store's current lists in a fixed order: Practise cards,
    /// then the user's scenarios, then past sessions. Nothing is kept between renders.
    /// </summary>
    private void Render()
    {
        // Clearing first keeps repeated renders from stacking duplicate sections.
        _body.Children.Clear();
        _body.Children.Add(Section("Practise"));
        // One card per built-in template, in the order of RoleplayTemplates.All.
        _body.Children.Add(PageStyle.Flow(12, 12, RoleplayTemplates.All.Select(TemplateCard).ToArray()));

        // Dismissed scenarios stay on the server but leave the list.
        var scenarios = _services.Roleplay.Scenarios.Where(s => s.Status != "dismissed").ToList();
        // When every scenario is dismissed, or there are none, the "Your scenarios" heading is
        // left out as well as the rows.
        if (scenarios.Count > 0)
        {
            _body.Children.Add(Section("Your scenarios"));
            foreach (var scenario in scenarios) _body.Children.Add(ScenarioRow(scenario));
        }

        // Unlike the scenarios section, this heading always shows, so the empty-state text has a
        // place to appear.
        _body.Children.Add(Section("Past sessions"));
        var sessions = _services.Roleplay.Sessions;
        // The placeholder appears only for an empty list. With sessions present, the foreach below
        // adds one row per session in the store's order.
        if (sessions.Count == 0)
            _body.Children.Add(PageStyle.Text(_loading ? "Loading…" : "No practice sessions yet. Pick a scenario above to start one.", 13, PageStyle.Fg3));
        foreach (var session in sessions) _body.Children.Add(SessionRow(_services, session));
    }

    /// <summary>
    /// Builds a fixed-width card for one preset. The Practise button passes the template's prompt,
    /// title, id and criteria, with no scenario id.
    /// </summary>
    private UIElement TemplateCard(RoleplayTemplate template)
    {
        // The recording flag is read inside the lambda, so it reflects the state at click time,
        // not at render time.
        var practise = PageStyle.FilledPill("Practise", () => StartCall(_services, this, _app.Coordinator.IsRecording,
            template.PromptTemplate, template.Title, template.Id, null, template.EvaluationCriteria));
        practise.HorizontalAlignment = HorizontalAlignment.Left;
        var card = PageStyle.Card(PageStyle.Stack(6,
            PageStyle.Text($"{template.Icon}  {template.Title}", 15, PageStyle.Fg0, FontWeights.SemiBold),
            PageStyle.Text(template.Subtitle, 12, PageStyle.Fg2),
            PageStyle.Text($"{template.Category} · {template.CharacterRole}", 11, PageStyle.Fg4),
            practise), new Thickness(16), 12);
        // A fixed width gives every card the same size in the flowing layout, whatever the length
        // of its text.
        card.Width = 250;
        return card;
    }

    /// <summary>
    /// Builds a row for a user scenario whose fields may be null. A missing prompt becomes empty,
    /// the title falls back to "Scenario" and criteria become an empty list. The call gets a
    /// scenario id and no template id.
    /// </summary>
    private UIElement ScenarioRow(RoleplayScenario scenario)
    {
        var practise = PageStyle.OutlinePill("Practise", () => StartCall(_services, this, _app.Coordinator.IsRecording,
            scenario.PromptTemplate ?? "", scenario.Title ?? "Scenario", null, scenario.Id, scenario.EvaluationCriteria ?? new List<string>()));
        // The button is docked right and added before the text. DockPanel's last child fills the
        // remaining space by default, so the text takes the rest of the row.
        DockPanel.SetDock(practise, Dock.Right);
        practise.VerticalAlignment = VerticalAlignment.Center;
        // The meta line joins only non-blank parts. For example, Category "Negotiation", a null
        // CharacterRole and Status "active" give "Negotiation · active".
        var text = PageStyle.Stack(2,
            PageStyle.Text(scenario.Title ?? "Scenario", 14, PageStyle.Fg0, FontWeights.SemiBold),
            PageStyle.Text(string.Join(" · ", new[] { scenario.Category, scenario.CharacterRole, scenario.Status }.Where(p => !string.IsNullOrWhiteSpace(p))), 11, PageStyle.Fg3));
        // Only the text part navigates to the scenario page, so clicking Practise does not also
        // open the detail page. If no navigator is set, the click does nothing.
        var row = new DockPanel { Children = { practise, PageStyle.Plain(text, () => _services.Navigate?.Invoke($"roleplay/scenario/{scenario.Id}")) } };
        // Each scenario card sits 8 units below the previous element.
        return Spaced(PageStyle.Card(row, new Thickness(14, 10, 14, 10), 10), 8);
    }

    // ---- Shared with the detail pages ----

    /// <summary>A scrolling page column with the given rows, the first two as its title and subtitle.</summary>
    internal static UIElement Page(params UIElement[] rows) => new ScrollViewer
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Content = new StackPanel { Margin = new Thickness(24), MaxWidth = 820, Children = { PageStyle.Stack(4, rows) } },
    };

    /// <summary>
    /// Section headings get 24 units of space above and 10 below, separating them from the rows
    /// before and after.
    /// </summary>
    internal static UIElement Section(string title) => Spaced(PageStyle.Eyebrow(title), 24, 10);

    /// <summary>
    /// Replaces the whole margin, so any left or right margin set earlier becomes zero. It returns
    /// the same element so calls can be nested inline.
    /// </summary>
    internal static FrameworkElement Spaced(FrameworkElement element, double top, double bottom = 0)
    {
        element.Margin = new Thickness(0, top, 0, bottom);
        return element;
    }

    /// <summary>
    /// Builds a session row that opens the session's page when clicked anywhere on the card. It is
    /// static so detail pages can reuse it with their own services.
    /// </summary>
    internal static UIElement SessionRow(AppServices services, RoleplaySession session)
    {
        var text = PageStyle.Stack(2,
            PageStyle.Text(session.Title ?? "Practice session", 14, PageStyle.Fg0, FontWeights.SemiBold),
            PageStyle.Text(SessionMeta(session), 11, PageStyle.Fg3));
        // Plain wraps the card as the click target. The 8-unit top margin matches ScenarioRow.
        return Spaced(PageStyle.Plain(PageStyle.Card(text, new Thickness(14, 10, 14, 10), 10),
            () => services.Navigate?.Invoke($"roleplay/session/{session.Id}")), 8);
    }

    /// <summary>"12/3/2026 4:05 PM · #2 · 3:15 · Feedback ready", leaving out what is unknown.</summary>
    internal static string SessionMeta(RoleplaySession session) => string.Join(" · ", new[]
    {
        session.CreatedAt?.ToLocalTime().ToString("g"),
        session.SessionNumber is { } n ? $"#{n}" : null,
        session.Duration is { } d ? PageStyle.Mmss(d) : null,
        session.AnalysisStatus switch
        {
            "analyzing" => "Analyzing…",
            "failed" => "Analysis failed",
            "ready" => "Feedback ready",
            _ => null,
        },
    }.Where(p => !string.IsNullOrEmpty(p)));

    /// <summary>
    /// Opens a practice call, unless a meeting recording or another call holds the microphone.
    /// The call window saves and analyzes the session when it ends.
    /// </summary>
    internal static void StartCall(AppServices services, FrameworkElement from, bool recording,
        string prompt, string title, string? templateId, Guid? scenarioId, IReadOnlyList<string> criteria)
    {
        // Two sources can hold the microphone: the caller's own recording flag and a recording the
        // services report as external. Either one blocks the call.
        if (recording || services.ExternalRecordingSessionActive)
        {
            // A warning dialog is shown instead of a silent return, so the user knows why nothing
            // opened.
            MessageBox.Show("Stop the current recording before starting a practice call.", "ValbeLix", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Returns before any analytics are sent, so a blocked attempt is never counted as a
            // started call.
            return;
        }
        // For a scenario call, has_scenario is true and template_id is sent as an empty string.
        // For a template call, has_scenario is false and template_id holds the template's id.
        Analytics.Capture(AnalyticsEvents.RoleplayCallStarted, new Dictionary<string, object> { ["has_scenario"] = scenarioId.HasValue, ["template_id"] = templateId ?? "" });
        // The window's owner is the window that contains the page. Show is non-modal, so StartCall
        // returns at once and the call window handles the rest of the session on its own.
        new RoleplayCallWindow(services, prompt, title, templateId, scenarioId, criteria) { Owner = Window.GetWindow(from) }.Show();
    }
}
