using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace JalmeTia.App.Infrastructure;

/// <summary>"This changed, and what it now reads as should be said" — the one
/// announcement WPF will not make for us: a busy sentence, an error that has
/// appeared, the number a total or a change line settles on.</summary>
public static class Live
{
    /// <summary>Off by default: announcing an element that is already read in
    /// ordinary order would only repeat it.</summary>
    public static readonly DependencyProperty AnnounceProperty =
        DependencyProperty.RegisterAttached("Announce", typeof(bool), typeof(Live),
            new PropertyMetadata(default(bool), OnChanged));

    public static bool GetAnnounce(DependencyObject d) => (bool)d.GetValue(AnnounceProperty);
    public static void SetAnnounce(DependencyObject d, bool value) => d.SetValue(AnnounceProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a TextBlock set to true is hooked. Setting it back to false takes the
        // handler off, and it is held only while the TextBlock is loaded.
        if (d is not TextBlock text) return;
        TextDescriptor.RemoveValueChanged(text, OnTextChanged);
        text.Loaded -= OnLoaded;
        text.Unloaded -= OnUnloaded;
        if (e.NewValue is not true) return;
        text.Loaded += OnLoaded;
        text.Unloaded += OnUnloaded;
        TextDescriptor.AddValueChanged(text, OnTextChanged);
    }

    private static readonly DependencyPropertyDescriptor TextDescriptor =
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBlock text) return;
        TextDescriptor.RemoveValueChanged(text, OnTextChanged);
        TextDescriptor.AddValueChanged(text, OnTextChanged);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock text) TextDescriptor.RemoveValueChanged(text, OnTextChanged);
    }

    private static void OnTextChanged(object sender, System.EventArgs e)
    {
        if (sender is not TextBlock text) return;
        // Without a listener for live-region changes nothing is raised, so no peer is made
        // just for a text change.
        if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;
        // Only when somebody listens is the peer fetched, or created
        // if there is none yet.
        var peer = UIElementAutomationPeer.FromElement(text)
            ?? UIElementAutomationPeer.CreatePeerForElement(text);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
