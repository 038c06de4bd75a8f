using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using JalmeTia.ViewModels.Sale;

namespace JalmeTia.App.Infrastructure;

/// <summary>
/// Type-ahead field. Text typed at the end of the box is offered the rest of a matching entry,
/// shown from the typed text onward and selected, so the next keystroke replaces it and Delete removes
/// it. A deletion or paste is not a keystroke and only refreshes the suggestions rather than
/// extending the text.
/// </summary>
public sealed class AutoFillField
{
    private readonly TextBox _box;
    private readonly AutoFill _fill;
    private readonly Action _accept;
    private bool _setting;

    public AutoFillField(TextBox box, AutoFill fill, Action accept)
    {
        ArgumentNullException.ThrowIfNull(box);

        _box = box;
        _fill = fill;
        _accept = accept;
        box.PreviewTextInput += OnTextInput;
        box.PreviewKeyDown += OnKeyDown;
        box.TextChanged += (_, _) =>
        {
            // Only user edits in the focused box refresh the suggestions.
            if (!_setting && _box.IsKeyboardFocused)
            {
                _fill.Refresh(_box.Text);
            }
        };
        box.LostKeyboardFocus += (_, _) => _fill.Close();
    }

    private void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        if (e.Text.Any(char.IsControl))
        {
            e.Handled = true;
            return;
        }

        if (e.Text.Length == 0
            || e.Text.Contains('\'', StringComparison.Ordinal)
            || _box.SelectionStart + _box.SelectionLength != _box.Text.Length)
        {
            return;
        }

        // The selected completion is dropped before the new text is appended, so typing replaces
        // the suggested tail.
        var completion = _fill.Type(_box.Text[.._box.SelectionStart] + e.Text);
        Set(completion.Text, completion.SelectionStart, completion.SelectionLength);
        e.Handled = true;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (!_fill.IsOpen)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                var text = _fill.Escape();
                Set(text, text.Length, 0);
                e.Handled = true;
                break;
            // Tab is not marked handled, so focus still moves on after accepting.
            case Key.Tab:
                _accept();
                break;
            case Key.Up:
            case Key.Down:
                var candidate = _fill.Move(e.Key == Key.Down ? 1 : -1);
                if (candidate is not null)
                {
                    // When the candidate starts with the typed text, only the part after it is
                    // selected; otherwise the whole candidate is selected.
                    var start = candidate.StartsWith(_fill.Typed, StringComparison.OrdinalIgnoreCase)
                        ? _fill.Typed.Length : 0;
                    Set(candidate, start, candidate.Length - start);
                }

                e.Handled = true;
                break;
        }
    }

    // Changes made by code rather than the user are not keystrokes and must not refresh the
    // suggestion list.
    private void Set(string text, int start, int length)
    {
        // TextChanged fires synchronously inside SetCurrentValue, so the flag must be set first or
        // the handler would refresh with the completed text; finally clears it even if setting
        // throws.
        _setting = true;
        try
        {
            _box.SetCurrentValue(TextBox.TextProperty, text);
            // The length is clamped to what remains after start, e.g. text "Tea" with start 2 and
            // length 5 selects one character; a start past the end lands at the end.
            _box.Select(Math.Min(start, text.Length), Math.Max(0, Math.Min(length, text.Length - start)));
        }
        finally
        {
            _setting = false;
        }
    }
}
