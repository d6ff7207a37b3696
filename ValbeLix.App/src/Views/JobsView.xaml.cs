using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValbeLix.App.Services;
using ValbeLix.App.Views.MeetingPage;
using ValbeLix.Core.Models;

namespace ValbeLix.App.Views;

/// <summary>
/// The job applications: each job's analysis turns its description into a brief and the likely
/// interview questions. A new job shows as analyzing until the analysis is ready or has failed.
/// </summary>
public partial class JobsView : UserControl
{
    private readonly AppServices _services;
    private readonly Action _changed;
    private bool _loading = true;

    public JobsView(AppServices services)
    {
        _services = services;
        InitializeComponent();

        // Changed is raised on the poll thread too.
        _changed = () => Dispatcher.Invoke(Render);
        Loaded += (_, _) =>
        {
            _services.Jobs.Changed += _changed;
            Render();
            _ = Fetch();
        };
        Unloaded += (_, _) => _services.Jobs.Changed -= _changed;
    }

    private async Task Fetch()
    {
        _loading = true;
        try
        {
            await _services.Jobs.FetchJobsAsync();
        }
        catch
        {
            // keep what we have
        }
        finally
        {
            _loading = false;
            Dispatcher.Invoke(Render);
        }
    }

    private void Render()
    {
        // An archived job stays a row on the server; the list leaves it out.
        var jobs = _services.Jobs.Jobs.Where(j => j.Status != "archived").ToList();
        DemoNotice.Visibility = _services.Jobs.IsShowingDemoData ? Visibility.Visible : Visibility.Collapsed;
        List.Children.Clear();
        if (jobs.Count == 0)
        {
            List.Children.Add(PageStyle.Text(_loading ? "Loading jobs…" : "No jobs yet. Add one to prepare for its interviews.",
                14, PageStyle.Fg3));
            return;
        }
        foreach (var job in jobs) List.Children.Add(JobRow(job));
    }

    private UIElement JobRow(Job job)
    {
        var content = new DockPanel();
        var chev = PageStyle.Icon(PageStyle.IconChevronRight, 10, PageStyle.Fg4);
        chev.Margin = new Thickness(14, 0, 0, 0);
        DockPanel.SetDock(chev, Dock.Right);
        content.Children.Add(chev);
        var pill = StatusPill(job.Status);
        DockPanel.SetDock(pill, Dock.Right);
        content.Children.Add(pill);

        var middle = new StackPanel();
        middle.Children.Add(PageStyle.Text(TitleOf(job), 15, PageStyle.Fg0, FontWeights.SemiBold, wrap: false));
        if (!string.IsNullOrWhiteSpace(job.Company))
        {
            var company = PageStyle.Text(job.Company.Trim(), 13, PageStyle.Fg3, wrap: false);
            company.Margin = new Thickness(0, 3, 0, 0);
            middle.Children.Add(company);
        }
        content.Children.Add(middle);
        foreach (FrameworkElement part in content.Children) part.VerticalAlignment = VerticalAlignment.Center;

        var row = new Border
        {
            Child = content,
            Padding = new Thickness(18, 13, 18, 13),
            Margin = new Thickness(0, 0, 0, 8),
            CornerRadius = new CornerRadius(12),
            Background = PageStyle.BgCard,
            BorderBrush = PageStyle.Hairline,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand
        };
        row.MouseEnter += (_, _) => row.Background = PageStyle.Bg1;
        row.MouseLeave += (_, _) => row.Background = PageStyle.BgCard;
        row.MouseLeftButtonUp += (_, _) => _services.Navigate?.Invoke($"job/{job.Id}");
        return row;
    }

    internal static string TitleOf(Job job) =>
        string.IsNullOrWhiteSpace(job.Title) ? "Untitled role" : job.Title.Trim();

    /// <summary>The job's analysis state as a small pill: analyzing, ready or failed.</summary>
    internal static FrameworkElement StatusPill(string? status)
    {
        var (label, fg, bg) = status switch
        {
            "analyzing" => ("Analyzing…", PageStyle.FgModerate, PageStyle.BgModerate),
            "failed" => ("Analysis failed", PageStyle.FgSerious, PageStyle.BgSerious),
            "archived" => ("Archived", PageStyle.Fg3, PageStyle.Bg2),
            _ => ("Ready", PageStyle.FgAccent, PageStyle.BgAccent)
        };
        var text = PageStyle.Text(label, 12, fg, FontWeights.Medium, wrap: false);
        text.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            Child = text,
            Height = 24,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(14, 0, 0, 0),
            CornerRadius = new CornerRadius(12),
            Background = bg,
            HorizontalAlignment = HorizontalAlignment.Left
        };
    }

    private void OnShowAddJob(object sender, RoutedEventArgs e)
    {
        AddPanel.Visibility = Visibility.Visible;
        AddJobButton.Visibility = Visibility.Collapsed;
        TitleBox.Focus();
    }

    private void OnCancelAddJob(object sender, RoutedEventArgs e) => CloseAddPanel();

    private void CloseAddPanel()
    {
        TitleBox.Text = CompanyBox.Text = JdBox.Text = "";
        AddPanel.Visibility = Visibility.Collapsed;
        AddJobButton.Visibility = Visibility.Visible;
    }

    // A title and a description are needed; the company may stay blank.
    private void OnAddChanged(object sender, TextChangedEventArgs e) =>
        AnalyzeButton.IsEnabled = TitleBox.Text.Trim().Length > 0 && JdBox.Text.Trim().Length > 0;

    private async void OnAddJob(object sender, RoutedEventArgs e)
    {
        string title = TitleBox.Text.Trim(), company = CompanyBox.Text.Trim(), jd = JdBox.Text.Trim();
        if (title.Length == 0 || jd.Length == 0) return;
        ErrorText.Visibility = Visibility.Collapsed;
        // The row shows as analyzing as soon as it is inserted; the store polls it to ready or
        // failed, so the form closes at once.
        CloseAddPanel();
        try
        {
            await _services.Jobs.CreateJobAsync(title, company, jd);
        }
        catch
        {
            // Nothing was saved: the form comes back with what was typed.
            ErrorText.Text = "Couldn't add the job. Check your connection and try again.";
            ErrorText.Visibility = Visibility.Visible;
            OnShowAddJob(sender, e);
            TitleBox.Text = title;
            CompanyBox.Text = company;
            JdBox.Text = jd;
        }
    }
}
