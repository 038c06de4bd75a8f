using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalmeTia.App.Infrastructure;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sale;

namespace JalmeTia.App.Views;

/// <summary>
/// Typing straight into the number boxes, letter keys that jump between the
/// tender lines, and "E" for the exact amount. The rest of the payment lives
/// in the view-model.
/// </summary>
public partial class PaymentView : UserControl
{
    /// <summary>
    /// Only the cash, card, check amount and check number boxes get the number filter; the flag
    /// says whether a decimal point is allowed, so the check number takes digits only. The gift
    /// card box is left free for its code.
    /// </summary>
    public PaymentView()
    {
        InitializeComponent();
        ThemeManager.Applied += (_, _) => Reflow();
        Reflow();
        // Hooked on the whole view in the preview phase, so a jump letter is caught before any
        // box's own text handler sees it.
        PreviewTextInput += OnJumpKey;
        foreach (var (box, point) in new[] { (CashBox, true), (CardBox, true), (CheckAmountBox, true), (CheckNumberBox, false) })
        {
            box.PreviewTextInput += (_, e) => OnNumberTextInput(box, point, e);
            DataObject.AddPastingHandler(box, (_, e) => OnNumberPaste(box, point, e));
        }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == Infrastructure.Reflow.IsNarrowProperty) Reflow();
    }

    /// <summary>When narrow, the tenders take the whole width, the messages go
    /// underneath them, and the tender columns grow with the text.</summary>
    private void Reflow()
    {
        var narrow = Infrastructure.Reflow.GetIsNarrow(this);
        // The tender columns grow with the text factor only when narrow; at full width they keep
        // their fixed sizes, e.g. a factor of 1.5 gives 195 and 255 when narrow.
        var growth = narrow ? ThemeManager.TextFactor : 1.0;
        TendersColumn.Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(460);
        TendersGapColumn.Width = new GridLength(narrow ? 0 : 24);
        MessagesColumn.Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(Messages, narrow ? 0 : 2);
        Grid.SetRow(Messages, narrow ? 1 : 0);
        Messages.Margin = new Thickness(0, narrow ? 12 : 0, 0, 0);
        TenderLabelColumn.Width = new GridLength(System.Math.Round(130 * growth));
        TenderAmountColumn.Width = new GridLength(System.Math.Round(170 * growth));
    }

    public void FocusFirstField()
    {
        // While a send is in progress, focusing waits: it is hooked once on IsSending turning
        // false, unhooks itself, and retries through the dispatcher.
        if (DataContext is PaymentViewModel busy && busy.IsSending)
        {
            void Open(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName == nameof(PaymentViewModel.IsSending) && !busy.IsSending)
                {
                    busy.PropertyChanged -= Open;
                    Dispatcher.BeginInvoke(FocusFirstField);
                }
            }
            busy.PropertyChanged += Open;
            return;
        }

        // With no payment view-model, or any other field, the cash box gets the focus.
        var box = (DataContext as PaymentViewModel)?.FocusField switch
        {
            PaymentField.Card => CardBox,
            PaymentField.CheckNumber => CheckNumberBox,
            PaymentField.GiftCard => GiftCardBox,
            _ => CashBox
        };
        box.Focus();
        box.SelectAll();
    }

    /// <summary>A letter jumps to its tender line's box and selects what is in
    /// it; the letter itself is consumed. Skipped while the gift card box has
    /// the keyboard, where letters are part of the code.</summary>
    private void OnJumpKey(object sender, TextCompositionEventArgs e)
    {
        // Letters typed into the gift card box belong to its code, so jumping is off there, and
        // input some earlier handler has taken is left alone.
        if (e.Handled || Keyboard.FocusedElement == GiftCardBox) return;
        TextBox? box = e.Text switch
        {
            "C" or "c" => CashBox,
            "D" or "d" => CardBox,
            "H" or "h" => CheckAmountBox,
            "G" or "g" => GiftCardBox,
            "N" or "n" => CheckNumberBox,
            _ => null
        };
        // A hidden or disabled box leaves the letter to go through as ordinary text.
        if (box is { IsVisible: true, IsEnabled: true })
        {
            e.Handled = true;
            box.Focus();
            box.SelectAll();
        }
    }

#region Typing

    /// <summary>"E" is the exact amount: the cash box is filled and the caret
    /// put at its end.</summary>
    private bool TakeExactAmountKey(TextCompositionEventArgs e)
    {
        // Both cases count. The key is consumed even without a view-model, so an "E" never lands
        // in a number box.
        if (e.Text is not "e" and not "E") return false;
        e.Handled = true;
        if (DataContext is PaymentViewModel vm)
        {
            vm.CashExact();
            // The caret goes to the end of the text the view-model has just put in the cash box.
            CashBox.CaretIndex = CashBox.Text.Length;
        }
        return true;
    }

    /// <summary>Judged against what the box keeps once a replaced selection
    /// has gone; text the filter would change is refused. "E" is taken first.</summary>
    private void OnNumberTextInput(TextBox box, bool point, TextCompositionEventArgs e)
    {
        if (e.Handled || TakeExactAmountKey(e)) return;
        // Input is refused whole rather than trimmed: if the filter would change even one
        // character, none of it goes in.
        if (EntryCharacters.Filter(e.Text, Kept(box), point, false) != e.Text) e.Handled = true;
    }

    /// <summary>Pasting runs through the same filter a letter does, minus the
    /// "E". The caret is put after what the paste put in.</summary>
    private static void OnNumberPaste(TextBox box, bool point, DataObjectPastingEventArgs e)
    {
        // The built-in paste is always cancelled. Only filtered text is put in, and text that is
        // not Unicode pastes nothing.
        e.CancelCommand();
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string paste) return;
        box.SelectedText = EntryCharacters.Filter(paste, Kept(box), point, false);
        // Setting SelectedText leaves the new text selected; the caret goes past it and the
        // selection is cleared.
        box.CaretIndex = box.SelectionStart + box.SelectionLength;
        box.SelectionLength = 0;
    }

    /// <summary>What the box holds once a replaced selection has gone, which
    /// is what the filter is reasoned from.</summary>
    private static string Kept(TextBox box) => box.Text.Remove(box.SelectionStart, box.SelectionLength);

    private void OnFieldKeyDown(object sender, KeyEventArgs e)
    {
        // Enter is consumed in every box once a payment view-model is present, even when the
        // command cannot run.
        if (e.Key != Key.Enter || DataContext is not PaymentViewModel vm) return;

        if (sender == CardBox)
        {
            if (vm.SendToTerminalCommand.CanExecute(null)) vm.SendToTerminalCommand.Execute(null);
        }
        else if (sender == GiftCardBox)
        {
            if (vm.ApplyGiftCardCommand.CanExecute(null)) vm.ApplyGiftCardCommand.Execute(null);
        }
        else if (sender is TextBox)
        {
            // Enter moves forward to the next box, selecting its text so
            // typing can start straight away.
            ((TextBox)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            // The selection is made only if the focus landed on another text box.
            if (Keyboard.FocusedElement is TextBox next) next.SelectAll();
        }
        e.Handled = true;
    }

    #endregion Typing
}
