namespace JalmeTia.Core.Sales;

/// <summary>Invoice numbers: the register id and the per-register sequence, as shown on the
/// receipt.</summary>
/// <remarks>Two numbers are equal when their register and sequence are equal.</remarks>
public readonly record struct InvoiceNumber(int Register, int Sequence)
{
    /// <summary>Which series the number reads from: sales (<c>S</c>), returns (<c>R</c>) or
    /// voids (<c>V</c>).</summary>
    public InvoiceKind Kind { get; init; } = InvoiceKind.Sale;

    /// <summary>Demo invoices carry a <c>D</c> prefix.</summary>
    public bool Demo { get; init; }

    /// <summary>The series letter a number carries: <c>S</c> sale, <c>R</c> return, <c>V</c> void,
    /// each behind a <c>D</c> when demo.</summary>
    public string Letter => (Demo ? "D" : "") + (Kind == InvoiceKind.Return ? "R" : Kind == InvoiceKind.Void ? "V" : "S");

    /// <summary>Reads the number the screens show — <c>register-</c>, an optional <c>D</c>, an
    /// optional series letter, then the sequence digits.</summary>
    public static bool TryParse(string text, out InvoiceNumber number)
    {
        // On any failure the out value is left as default.
        number = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // The text must have exactly one dash, so "1-2-3" and a bare "12" are both refused.
        var parts = text.Trim().Split('-');
        if (parts.Length != 2
            || !int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var register))
        {
            return false;
        }
        var tail = parts[1].ToUpperInvariant();
        // The demo D is read before the series letter, so "4-DR7" is a demo return. "4-D7" is a
        // demo sale, because a missing letter means sale.
        var demo = tail.StartsWith('D');
        tail = demo ? tail[1..] : tail;
        InvoiceKind? kind;
        if (tail.Length > 0 && char.IsAsciiLetter(tail[0]))
        {
            kind = tail[0] switch
            {
                'S' => InvoiceKind.Sale,
                'R' => InvoiceKind.Return,
                'V' => InvoiceKind.Void,
                _ => null,
            };
        }
        else
        {
            kind = InvoiceKind.Sale;
        }
        // Only the single series letter is dropped. An unknown letter has already made kind null.
        tail = tail.Length > 0 && char.IsAsciiLetter(tail[0]) ? tail[1..] : tail;
        // NumberStyles.None refuses signs, spaces and separators. A zero register or sequence is
        // refused too, matching what the counter issues.
        if (kind is null || !int.TryParse(tail, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var sequence)
            || register < 1 || sequence < 1)
        {
            return false;
        }
        number = new InvoiceNumber(register, sequence) { Kind = kind.Value, Demo = demo };
        return true;
    }

    /// <summary>The same number in another series.</summary>
    public InvoiceNumber As(InvoiceKind kind) => this with { Kind = kind };

    /// <summary>
    /// Kind and Demo are ignored, so "2-S9", "2-R9" and "2-DV9" are all equal and hash alike.
    /// </summary>
    public bool Equals(InvoiceNumber other) => Register == other.Register && Sequence == other.Sequence;

    public override int GetHashCode() => HashCode.Combine(Register, Sequence);

    /// <summary>
    /// For example, register 2, sequence 9 as a demo return prints "2-DR9". TryParse reads that
    /// text back to the same values.
    /// </summary>
    public override string ToString() => Register.ToString(System.Globalization.CultureInfo.InvariantCulture) + '-' + Letter + Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>The per-register invoice counter — an increasing sequence that never moves back.</summary>
/// <remarks>
/// <para>A thread-safe in-memory counter: <see cref="Next"/> hands out the next number atomically, so
/// two checkouts can never be issued the same number.</para>
/// </remarks>
public sealed class InvoiceNumberSequence
{
    private readonly Lock _gate = new();
    private int _last;

    /// <summary>
    /// lastIssued is the last number already used. Passing 0 makes the first number issued 1.
    /// </summary>
    public InvoiceNumberSequence(int register, int lastIssued, bool demo = false)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(register, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(lastIssued);
        Register = register;
        Demo = demo;
        _last = lastIssued;
    }

    public int Register { get; }

    public bool Demo { get; }

    /// <summary>The invoice number that <see cref="Next"/> would hand out next, without issuing it —
    /// the checkout's view of what the finished invoice will be called.</summary>
    public InvoiceNumber Peek()
    {
        // Peek reserves nothing. A Next call from another checkout can take this number before
        // this one finishes.
        lock (_gate)
        {
            return new InvoiceNumber(Register, _last + 1) { Demo = Demo };
        }
    }

    /// <summary>Issues the next number — strictly increasing, never reissued.
    /// The number that prints on the receipt.</summary>
    public InvoiceNumber Next()
    {
        lock (_gate)
        {
            // The increment and the read happen under one lock, so no two callers get the same
            // sequence.
            _last++;
            return new InvoiceNumber(Register, _last) { Demo = Demo };
        }
    }
}
