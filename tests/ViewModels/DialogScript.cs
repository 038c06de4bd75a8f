using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Tax;
using JalmeTia.Data.InMemory;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Security;

namespace JalmeTia.Tests.ViewModels;

/// <summary>The person at the register: answers each dialog in turn as the test says (an unexpected one
/// is cancelled), and keeps every dialog shown.</summary>
internal sealed class DialogScript : IDialogService
{
    private readonly Queue<Action<DialogViewModel>> _answers = new();

    public List<DialogViewModel> Shown { get; } = [];

    public DialogScript Then(Action<DialogViewModel> answer)
    {
        _answers.Enqueue(answer);
        return this;
    }

    /// <summary>Types into a prompt and presses Enter.</summary>
    public DialogScript Type(string text) => Then(d =>
    {
        ((JalmeTia.ViewModels.Dialogs.PromptViewModel)d).Text = text;
        d.Accept();
    });

    /// <summary>Types a PIN on a PIN pad and presses Enter.</summary>
    public DialogScript Pin(string pin) => Then(d =>
    {
        foreach (char digit in pin) ((PinDialogViewModel)d).Type(digit);
        d.Accept();
    });

    public DialogScript Yes() => Then(d => d.Accept());

    public Task<bool> ShowAsync(DialogViewModel dialog)
    {
        Shown.Add(dialog);
        if (_answers.TryDequeue(out var answer)) answer(dialog); else dialog.Cancel();
        return Task.FromResult(dialog.Result == true);
    }

    /// <summary>The sample shop's register, at noon on a weekday, with no past sales.</summary>
    public static RegisterServices Register(DialogScript dialogs, DateTimeOffset? at = null) =>
        RegisterServices.Simulated(dialogs, new Clock(at ?? new DateTimeOffset(2026, 5, 12, 12, 0, 0, TimeSpan.Zero)),
            pinIterations: 1000, salesHistory: false);

    /// <summary>A cash sale of one line for a vendor, completed the way the payment screen completes one.</summary>
    public static CompletedSale CashSale(RegisterServices s, string dealer, decimal price)
    {
        var invoice = new Invoice(TaxSetup.Resolve(s.Settings.Store.Tax));
        invoice.AddLine(InvoiceLine.Create(dealer, "ART", "Figurine", 1, price, 0m, true,
            SampleData.ItemTypes.First(t => t.Code == "ART").TaxCategory), s.Clock.Now);
        var total = invoice.Totals.Total;
        return s.Sales.Complete(invoice, new Settlement(total, total, 0m, null, []), s.Clock.Now, s.Settings.Station.StationName);
    }

    /// <summary>Sets an admin PIN on the register.</summary>
    public static void AdminPin(RegisterServices s, string pin) => s.Pins.AddUser("Owner", UserRole.Admin, pin);

    internal sealed class Clock(DateTimeOffset now) : IClock
    {
        public DateTimeOffset Now { get; set; } = now;
    }
}
