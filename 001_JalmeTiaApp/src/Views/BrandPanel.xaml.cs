using System.Windows.Controls;

namespace JalmeTia.App.Views;

/// <summary>The shop's hint, logo and steps.</summary>
public partial class BrandPanel : UserControl
{
    public BrandPanel()
    {
        // There is no logic here. The hint, logo and steps come from the XAML.
        InitializeComponent();
    }
}
