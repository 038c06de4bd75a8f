using System.Security.Cryptography;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.TimeClock;

/// <summary>
/// The timer's clock-in PIN - the same Argon2id store and the same PIN rules as
/// a user or a vendor.
/// </summary>
public static class ClockCodes
{
    /// <summary>Argon2id of <paramref name="code"/> - rejects what the PIN rules reject.</summary>
    public static string Store(ReadOnlySpan<char> code, int iterations = PinHasher.DefaultIterations)
    {
        // The same rules a PIN obeys, with the message naming the clock code.
        var rule = PinRules.Problem(code);
        // Only the word in the message changes; the rule is the same one a PIN obeys.
        if (rule is not null) throw new ArgumentException(rule.Replace("PIN", "clock code", StringComparison.Ordinal), nameof(code));

        return PinHasher.Hash(code, iterations).Format();
    }

    /// <summary>Every person whose stored hash matches <paramref name="code"/> - verified in parallel, since Argon2id costs per candidate. The flag tells that some stored hash could not be evaluated (a <see cref="System.Security.Cryptography.CryptographicException"/>); that line was skipped.</summary>
    public static (IReadOnlyList<ClockPerson> Matches, bool Unreadable) Match(
        IReadOnlyList<ClockPerson> people, ReadOnlySpan<char> code)
    {
        ArgumentNullException.ThrowIfNull(people);

        // A span cannot cross the worker's closure - the copy is cleared on every
        // path out.
        var copy = code.ToArray();

        // 0 - did not match or could not be read; 1 - matched; 3 - had a code the hasher could not evaluate.
        var found = new int[people.Count];

        try
        {
            // A candidate's format and hashing failures are contained to its
            // line - unreadable stored text for one person must not turn every
            // other person's check into a mismatch, and an unevaluable hash
            // must show as unevaluable instead of reading like a wrong code.
            Parallel.For(0, people.Count, i =>
            {
                try
                {
                    // Each worker writes only its own index, so found needs no locking.
                    found[i] = PinHasher.Verify(copy, PinHash.Parse(people[i].Code!))
                        ? 1 : 0;
                }
                catch (FormatException)
                {
                    // Unparseable stored text counts as no match and does not set the unreadable
                    // flag.
                    found[i] = 0;
                }
                catch (CryptographicException)
                {
                    // Kept apart from 0 so the caller can tell an unevaluable hash from a wrong
                    // code.
                    found[i] = 3;
                }
            });
        }
        finally
        {
            Array.Clear(copy);
        }

        IReadOnlyList<ClockPerson> matches = [.. people.Where((_, i) => found[i] == 1)];
        // Several people can match one code, so every match is returned and the caller decides.
        return (matches, found.Contains(3));
    }
}
