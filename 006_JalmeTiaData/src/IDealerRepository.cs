using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Data;

/// <summary>
/// The dealer roster: one dealer per code, the code fixed once saved. A write may carry the
/// version the caller loaded, and is refused with <see cref="DealerChangedMeanwhileException"/>
/// when another writer got there first.
/// </summary>
public interface IDealerRepository
{
    /// <summary>The dealer shown under <paramref name="code"/>, matched as dealer codes are; null when none is.</summary>
    Dealer? Find(string code);

    /// <summary>The dealers whose code, name or alias matches <paramref name="text"/>, in code order.</summary>
    IReadOnlyList<Dealer> Search(string text);

    /// <summary>The dealer kept under <paramref name="id"/>, shown or not; null when none is.</summary>
    Dealer? ById(Guid id);

    /// <summary>The version the dealer is stored at, for a later write to compare against.</summary>
    Guid? VersionOf(Guid id);

    /// <summary>The dealer and its version, read together.</summary>
    (Dealer Dealer, Guid? Version)? Loaded(Guid id);

    /// <summary>Keeps a new dealer; refused with <see cref="DealerCodeTakenException"/> when the code is taken.</summary>
    Dealer Add(Dealer dealer);

    /// <summary>Keeps the dealer under its code, with no version check.</summary>
    Dealer Save(Dealer dealer);

    /// <summary>Keeps the dealer only when it still stands at <paramref name="loaded"/>.</summary>
    DealerSaved Change(Dealer dealer, Guid? loaded);

    /// <summary>As <see cref="Change(Dealer, Guid?)"/>, saying who made the change; a store that keeps no author drops it.</summary>
    DealerSaved Change(Dealer dealer, Guid? loaded, ChangedBy? by) => Change(dealer, loaded);

    /// <summary>
    /// Keeps the dealer, new or changed, and records under <paramref name="rate"/> the change of
    /// its commission rate when the rate moved.
    /// </summary>
    DealerSaved SaveWithRate(Dealer dealer, bool adding, Guid? loaded, ChangedBy by, RateHistory rate,
        ICommissionHistoryRepository plans)
    {
        ArgumentNullException.ThrowIfNull(rate);
        ArgumentNullException.ThrowIfNull(plans);
        var before = ById(dealer.Id)?.CommissionPercent;
        var saved = adding ? new DealerSaved(Add(dealer), null) : Change(dealer, loaded, by);
        if (saved.Kept.CommissionPercent != before)
            plans.Record(rate.Of(saved.Kept.Code, before, saved.Kept.CommissionPercent));
        return saved;
    }

    /// <summary>Codes added on more than one register while they were apart.</summary>
    IReadOnlyList<DealerCollision> Collisions();
}
