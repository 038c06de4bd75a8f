/*
 * Tests the settings screen and its sections end to end. Values changed in a section are saved on
 * Accept and show again in a freshly built screen, and a station rename reaches the register list.
 * The section view models are also tested on their own for secret editing and for row deletion
 * once a row has been applied. Each test composes its own session over a unique temporary folder,
 * which Dispose removes.
 */
using JalmeTia.Core.Plugins;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.Display;
using JalmeTia.ViewModels.Settings;

namespace JalmeTia.Tests.ViewModels;

public sealed class SettingsFlowTests : IDisposable
{
    /// <summary>
    /// A new Guid per instance keeps parallel tests from sharing saved settings.
    /// </summary>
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
        // The toggle flips whatever the sample session starts with, so the test works for either
        // default.
        var before = s.Settings.Store.AllowReturns;

        var settings = SettingsFlow.Build(s, display, admin);
        settings.Sections.OfType<FeaturesSectionViewModel>().Single().AllowReturns = !before;
        settings.Accept();

        Assert.True(settings.Result);
        Assert.Equal(!before, s.Settings.Store.AllowReturns);
        // A second Build reads the section back from the store, which shows the value was saved,
        // not just held by the first screen.
        Assert.Equal(!before, SettingsFlow.Build(s, display, admin).Sections.OfType<FeaturesSectionViewModel>().Single().AllowReturns);
    }

    [Fact]
    public void Renaming_the_sample_register_in_settings_renames_it_in_the_list_and_saves_the_sections_after_it()
    {
        var s = SampleSession.Compose(new DialogScript(), _folder);
        var admin = AuthorizationResult.AllowedByAdmin(new Operator("u1", "Ada", OperatorKind.Admin));
        var before = s.Settings.Store.AllowReturns;

        var settings = SettingsFlow.Build(s, new DisplayViewModel(new InMemoryDisplayPreferencesStore()), admin);
        // The station section is changed together with a later features section, so the test also
        // shows that a rename does not stop the sections after it from being saved.
        settings.Sections.OfType<StationSectionViewModel>().Single().StationName = "By the door";
        settings.Sections.OfType<FeaturesSectionViewModel>().Single().AllowReturns = !before;
        settings.Accept();

        // Problem is passed as the assertion message so a failed save reports why.
        Assert.True(settings.Result, settings.Problem);
        Assert.Equal("By the door", s.Settings.Station.StationName);
        Assert.Equal("By the door", s.Registers.Current().Find(1)!.Name);
        Assert.Equal(!before, s.Settings.Store.AllowReturns);
    }

    [Fact]
    public void A_cleared_secret_stays_cleared_when_a_new_value_is_typed_and_then_erased_before_saving()
    {
        // The editor starts with a stored sealed value. Clearing it, then typing and erasing a new
        // value, must store the empty string, not bring the old value back.
        var editor = new OptionEditorViewModel(new PluginOptionDescriptor("ApiKey", "API key", PluginOptionType.Secret, ""), "sealed-old-key");
        editor.ClearSecretCommand.Execute(null);
        editor.EnterSecret("new-key");
        editor.EnterSecret("");

        Assert.Equal("", editor.ToStored());
    }

    [Fact]
    public void A_running_vendor_sale_with_its_percent_cleared_is_not_deleted()
    {
        var s = DialogScript.Register(new DialogScript());
        var sales = new DealerSalesSectionViewModel(s.DealerSales, s.Dealers, s.Clock);
        var running = sales.Rows.Single(r => r.DealerCode == "WIWA0");
        sales.Selected = running;
        // Clearing the percent makes the row incomplete. Delete must still treat it as a saved
        // running sale and keep it, not drop it as unsaved.
        running.PercentText = "";

        sales.DeleteCommand.Execute(null);

        Assert.Contains(running, sales.Rows);
    }

    [Fact]
    public void A_vendor_sale_added_and_applied_is_no_longer_deleted_as_never_saved()
    {
        var s = DialogScript.Register(new DialogScript());
        var sales = new DealerSalesSectionViewModel(s.DealerSales, s.Dealers, s.Clock);
        sales.AddCommand.Execute(null);
        var added = sales.Selected!;
        added.DealerCode = "DUPE0";
        // Apply saves the new row. After that, Delete no longer treats it as a never-saved row to
        // discard outright.
        sales.Apply();

        sales.DeleteCommand.Execute(null);

        Assert.Contains(added, sales.Rows);
    }

    [Fact]
    public void A_booth_added_and_applied_is_no_longer_taken_back_as_not_saved()
    {
        var s = DialogScript.Register(new DialogScript());
        var booths = new BoothsSectionViewModel(s.Booths, s.Dealers, s.Clock);
        booths.AddCommand.Execute(null);
        var added = booths.Selected!;
        added.Code = "Z-01";
        // The booth needs a code and rent before Apply can save it. After that, Remove keeps the
        // row instead of taking it back as unsaved.
        added.RentText = "100";
        booths.Apply();

        booths.RemoveCommand.Execute(null);

        Assert.Contains(added, booths.Rows);
    }
}
