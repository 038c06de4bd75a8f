using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Reporting;

namespace JalmeTia.ViewModels.Reports;

/// <summary>Steps through a report's pages, one page at a time.</summary>
public sealed partial class PageNavigator : ObservableObject
{
    /// <summary>The report being read.</summary>
    [ObservableProperty]
    public partial ReportPages? Pages { get; private set; }

    /// <summary>Which page is shown.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Page), nameof(Label))]
    public partial int Index { get; private set; }

    /// <summary>Sets up the commands that step to the earlier and the next page.</summary>
    public PageNavigator()
    {
        // CanExecute reads Index and Pages, so Refresh has to be called after any change to
        // either.
        PreviousCommand = new RelayCommand(() => Go(Index - 1), () => Index > 0);
        NextCommand = new RelayCommand(() => Go(Index + 1), () => Pages is not null && Index < Pages.Pages.Count - 1);
    }

    /// <summary>The page shown, or null when none.</summary>
    public ReportPage? Page => Pages is { Pages.Count: > 0 } value ? value.Pages[Index] : null;

    /// <summary>The shown page's footer, or empty when no page is shown.</summary>
    public string Label => Page?.Footer ?? string.Empty;

    /// <summary>Steps to the earlier page.</summary>
    public IRelayCommand PreviousCommand { get; }

    /// <summary>Steps to the next page.</summary>
    public IRelayCommand NextCommand { get; }

    /// <summary>Shows a report from its first page.</summary>
    public void Show(ReportPages pages)
    {
        ArgumentNullException.ThrowIfNull(pages);

        Pages = pages;
        Index = 0;
        // Index may already be 0, in which case setting it raises nothing; Page and Label are
        // raised here so the new report's first page still shows.
        OnPropertyChanged(nameof(Page));
        OnPropertyChanged(nameof(Label));
        Refresh();
    }

    private void Go(int index)
    {
        // Out-of-range steps are ignored rather than clamped, so Index stays on a real page.
        if (Pages is null || index < 0 || index >= Pages.Pages.Count)
        {
            return;
        }

        Index = index;
        Refresh();
    }

    /// <summary>Tells the frame which commands can do anything again, after the page changed.</summary>
    private void Refresh()
    {
        PreviousCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
    }
}
