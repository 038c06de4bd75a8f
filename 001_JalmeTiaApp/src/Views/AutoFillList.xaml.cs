using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalmeTia.ViewModels.Sale;

namespace JalmeTia.App.Views;

/// <summary>The list of name suggestions. Clicking a row picks the suggestion it stands for.</summary>
public partial class AutoFillList : UserControl
{
    public AutoFillList()
    {
        InitializeComponent();
    }

    /// <summary>Raised with the suggestion whose row was clicked.</summary>
    public event EventHandler<AutoFillSuggestion>? Picked;

    // Any part of the row counts.
    private void Rows_Click(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource is whatever element inside the row was hit. Its inherited DataContext is
        // the suggestion, and clicks on anything else are ignored.
        if (e.OriginalSource is FrameworkElement { DataContext: AutoFillSuggestion name })
            Picked?.Invoke(this, name);
    }
}
