/*
 * Shows one job and keeps it current from the job store. On load it subscribes to the store's
 * Changed event, draws what the store already holds, then fetches the job list if the job is
 * missing and waits on a job still analyzing, drawing again when that ends. Render reads
 * everything from the store each time, so a store change, a save or closing the brief editor all
 * redraw from the same source. Redraws leave the open brief editor and notes the user is typing
 * untouched. Unloading unsubscribes and cancels the pending load.
 */
using System.Windows;
using System.Windows.Controls;
using ValbeLix.App.Services;
using ValbeLix.App.Views.MeetingPage;
using ValbeLix.Core.Demo;
using ValbeLix.Core.Models;

namespace ValbeLix.App.Views;

/// <summary>
/// One job: its analysis state, the brief (editable), the likely interview questions with a way
/// to practise each, and the user's notes; the job can be re-analyzed or archived.
/// </summary>
public partial class JobDetailView : UserControl
{
    private readonly AppServices _services;
    private readonly Guid _jobId;
    /// <summary>
    /// Kept as one delegate so the same instance is added on Loaded and removed on Unloaded; a new
    /// lambda at each site would never unsubscribe.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Created anew on each Loaded, so a view loaded again after an unload gets a token that is not
    /// already cancelled.
    /// </summary>
    private CancellationTokenSource? _cts;
    // The notes last put in the box, so a refresh never overwrites what the user is typing.
    private string _shownNotes = "";

    public JobDetailView(AppServices services, Guid jobId)
    {
        _services = services;
        _jobId = jobId;
        InitializeComponent();

        // Changed is raised on the poll thread too.
        _changed = () => Dispatcher.Invoke(Render);
        Loaded += (_, _) =>
        {
            _services.Jobs.Changed += _changed;
            _cts = new CancellationTokenSource();
            // Drawing first shows whatever the store has, so the view is not blank while LoadAsync
            // fetches or waits.
            Render();
            _ = LoadAsync(_cts.Token);
        };
        Unloaded += (_, _) =>
        {
            _services.Jobs.Changed -= _changed;
            // Cancelling ends a fetch or wait in LoadAsync; the resulting exception is swallowed
            // there and Render still runs once.
            _cts?.Cancel();
        };
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        try
        {
            // Opened from a link before the list was loaded.
            if (_services.Jobs.JobWithId(_jobId) is null) await _services.Jobs.FetchJobsAsync(ct);
            // A job left analyzing (say, by an earlier run) is followed until it is ready or failed.
            if (_services.Jobs.JobWithId(_jobId)?.Status == "analyzing")
                await _services.Jobs.WaitUntilReadyAsync(_jobId, ct);
        }
        catch
        {
            // keep what we have
        }
        // Runs whether the fetch and wait succeeded, failed or were cancelled; Invoke runs Render
        // on the UI thread whichever thread the awaits resumed on.
        Dispatcher.Invoke(Render);
    }

    private void Render()
    {
        var job = _services.Jobs.JobWithId(_jobId);
        bool found = job is not null;
        // Archiving and editing need a job, so both are offered only when the store has it.
        ArchiveButton.Visibility = found ? Visibility.Visible : Visibility.Collapsed;
        EditBriefButton.IsEnabled = found;
        if (job is null)
        {
            TitleText.Text = "Job";
            CompanyText.Text = "This job couldn't be found.";
            ReanalyzeButton.Visibility = Visibility.Collapsed;
            return;
        }

        bool analyzing = job.Status == "analyzing";
        TitleText.Text = JobsView.TitleOf(job);
        CompanyText.Text = string.IsNullOrWhiteSpace(job.Company) ? "" : job.Company.Trim();
        StatusHost.Content = JobsView.StatusPill(job.Status);
        // Sample jobs have no server row to analyze again.
        ReanalyzeButton.Visibility = !analyzing && !DemoData.IsDemo(_jobId) ? Visibility.Visible : Visibility.Collapsed;

        // While the editor is open the drawn brief is left alone, so a store change during editing
        // does not rebuild BriefView; CloseBriefEditor calls Render to catch up.
        if (BriefEditor.Visibility != Visibility.Visible)
        {
            if (string.IsNullOrWhiteSpace(job.BriefMarkdown))
            {
                BriefView.Children.Clear();
                BriefView.Children.Add(PageStyle.Text(analyzing
                    ? "The brief is being written from the job description…"
                    : "No brief yet.", 14, PageStyle.Fg3));
            }
            else
            {
                MarkdownRenderer.Render(BriefView, job.BriefMarkdown);
            }
        }

        RenderQuestions(job);

        // Notes are replaced only while the box still holds what was last put in it. Example: box
        // and _shownNotes are "A", the user types "AB", a refresh with stored "A" sees "AB" ≠ "A"
        // and keeps the typing.
        if (NotesBox.Text == _shownNotes)
        {
            _shownNotes = job.Notes ?? "";
            NotesBox.Text = _shownNotes;
        }
    }

    private void RenderQuestions(Job job)
    {
        QuestionsList.Children.Clear();
        // The store's insight context holds the analysis questions (up to 10) once the job is ready.
        var questions = _services.Jobs.InsightsContext(_jobId) is Dictionary<string, object> context
                        && context["questions"] is List<object> list
            ? list.OfType<Dictionary<string, object>>().ToList()
            : [];
        if (questions.Count == 0)
        {
            QuestionsList.Children.Add(PageStyle.Text(job.Status switch
            {
                "analyzing" => "The likely questions appear when the analysis is ready.",
                "failed" => "The analysis failed. Re-analyze to try again.",
                _ => "No questions for this job."
            }, 14, PageStyle.Fg3));
            return;
        }

        foreach (var question in questions)
        {
            // Null when the stored id is not a string; it is passed on to the scenario generator
            // as it is.
            var questionId = question["id"] as string;
            var practise = new Button { Content = "Practise", MinWidth = 80, VerticalAlignment = VerticalAlignment.Center };
            if (DemoData.IsDemo(_jobId))
            {
                practise.IsEnabled = false;
                practise.ToolTip = "Add a job of your own to practise its questions.";
            }
            // The handler captures this row's questionId and button, so each button prepares its
            // own question and shows its own progress.
            practise.Click += async (_, _) => await PractiseAsync(questionId, practise);
            DockPanel.SetDock(practise, Dock.Right);

            var text = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            text.Children.Add(PageStyle.Text((string)question["text"], 14, PageStyle.Fg0, FontWeights.Medium));
            var meta = PageStyle.Text($"{PageStyle.Nice((string)question["theme"])} · {question["likelihood"]} likelihood",
                12, PageStyle.Fg3);
            meta.Margin = new Thickness(0, 3, 0, 0);
            text.Children.Add(meta);

            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            // The button is added before the text so its Dock.Right applies; the last child, the
            // text, fills the width left over.
            row.Children.Add(practise);
            row.Children.Add(text);
            QuestionsList.Children.Add(row);
        }
    }

    // Turns one interview question into a roleplay scenario, then opens Roleplay where it is listed.
    private async Task PractiseAsync(string? questionId, Button button)
    {
        HideError();
        // Disabled while preparing so a second click cannot request another scenario for the same
        // question; it is enabled again whatever the result.
        button.IsEnabled = false;
        button.Content = "Preparing…";
        var result = await _services.Roleplay.GenerateScenariosFromJobAsync(_jobId, questionId);
        button.Content = "Practise";
        button.IsEnabled = true;
        // Success moves to the Roleplay page; a failure without an error message leaves the page
        // silently as it is.
        if (result.Ok) _services.Navigate?.Invoke("roleplay");
        else if (result.Error is { } error) ShowError(error);
    }

    private void OnBack(object sender, RoutedEventArgs e) => _services.Navigate?.Invoke("jobs");

    private async void OnReanalyze(object sender, RoutedEventArgs e)
    {
        HideError();
        ReanalyzeButton.IsEnabled = false;
        // The job shows as analyzing while the store polls it to ready or failed.
        var job = await _services.Jobs.ReanalyzeJobAsync(_jobId);
        ReanalyzeButton.IsEnabled = true;
        // Anything but a job now marked ready counts as not finished, including a null result and
        // a failed status; Render then shows the state the store ends with.
        if (job is null || job.Status != "ready") ShowError("The analysis didn't finish. Try again in a moment.");
        Render();
    }

    private async void OnArchive(object sender, RoutedEventArgs e)
    {
        // Any answer other than Yes leaves the job untouched.
        if (MessageBox.Show("The job is removed from your list.", "Archive job?",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await _services.Jobs.ArchiveJobAsync(_jobId);
            // Navigation happens only after the archive call returns; on failure the page stays
            // open with the error.
            _services.Navigate?.Invoke("jobs");
        }
        catch
        {
            ShowError("Couldn't archive the job.");
        }
    }

    private void OnEditBrief(object sender, RoutedEventArgs e)
    {
        // The editor starts from the stored brief, or empty when the job or its brief is missing.
        BriefBox.Text = _services.Jobs.JobWithId(_jobId)?.BriefMarkdown ?? "";
        BriefView.Visibility = Visibility.Collapsed;
        EditBriefButton.Visibility = Visibility.Collapsed;
        BriefEditor.Visibility = Visibility.Visible;
        BriefBox.Focus();
    }

    private void OnCancelBrief(object sender, RoutedEventArgs e) => CloseBriefEditor();

    private void CloseBriefEditor()
    {
        BriefEditor.Visibility = Visibility.Collapsed;
        BriefView.Visibility = Visibility.Visible;
        EditBriefButton.Visibility = Visibility.Visible;
        // Redraws now that the editor is hidden, so the drawn brief takes a just-saved brief from
        // the store.
        Render();
    }

    private async void OnSaveBrief(object sender, RoutedEventArgs e)
    {
        HideError();
        SaveBriefButton.IsEnabled = false;
        try
        {
            await _services.Jobs.UpdateBriefAsync(_jobId, BriefBox.Text);
            // The editor closes only after a successful save; on failure it stays open with the
            // typed text kept.
            CloseBriefEditor();
        }
        catch
        {
            ShowError("Couldn't save the brief. Try again in a moment.");
        }
        finally
        {
            SaveBriefButton.IsEnabled = true;
        }
    }

    private async void OnSaveNotes(object sender, RoutedEventArgs e)
    {
        HideError();
        SaveNotesButton.IsEnabled = false;
        // Marked as shown first, so the refresh the save raises takes the saved text.
        _shownNotes = NotesBox.Text;
        try
        {
            await _services.Jobs.UpdateNotesAsync(_jobId, NotesBox.Text);
        }
        catch
        {
            ShowError("Couldn't save the notes. Try again in a moment.");
        }
        finally
        {
            SaveNotesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Every action shares this one error line and hides it before starting, so only the latest
    /// failure shows.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
}
