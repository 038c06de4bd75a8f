using JalmeTia.Core.Security;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.Display;
using JalmeTia.ViewModels.Settings;

namespace JalmeTia.Tests.ViewModels;

public sealed class SettingsFlowTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "jt-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void A_setting_saved_from_its_section_is_kept_and_shown_the_next_time_settings_opens()
    {
        var s = SampleSession.Compose(new DialogScript(), _folder);
        var display = new DisplayViewModel(new InMemoryDisplayPreferencesStore());
        var admin = AuthorizationResult.AllowedByAdmin(new Operator("u1", "Ada", OperatorKind.Admin));
        var before = s.Settings.Store.AllowReturns;

        var settings = SettingsFlow.Build(s, display, admin);
        settings.Sections.OfType<FeaturesSectionViewModel>().Single().AllowReturns = !before;
        settings.Accept();

        Assert.True(settings.Result);
        Assert.Equal(!before, s.Settings.Store.AllowReturns);
        Assert.Equal(!before, SettingsFlow.Build(s, display, admin).Sections.OfType<FeaturesSectionViewModel>().Single().AllowReturns);
    }
}
