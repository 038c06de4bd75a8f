using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// Keeps customers only for as long as the process runs (phase ㉗).
/// </summary>
public sealed class InMemoryCustomerRepository : ICustomerRepository
{
    private readonly Lock _gate = new();
    private readonly List<Customer> _customers;
    private Func<int>? register;
    /// <summary>VersionOf per customer — the name and discount a customer is sold on never reads silently changed under it.</summary>
    private readonly Dictionary<string, Guid> _versions;

    public InMemoryCustomerRepository(IEnumerable<Customer> customers, Func<int>? register = null)
    {
        this.register = register;
        // Sorted by name ignoring case from the start, the same order Keep restores after every
        // store, so Search always returns customers in name order.
        _customers = customers.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
        _versions = new Dictionary<string, Guid>();
    }

    /// <inheritdoc/>
    public IReadOnlyList<Customer> Search(string? text)
    {
        lock (_gate)
        {
            return [.. _customers.Where(c => c.Matches(text))];
        }
    }

    /// <inheritdoc/>
    public void Save(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentException.ThrowIfNullOrWhiteSpace(customer.Id);
        // A customer the store could not later read back is not stored either — one Save path, one rule
        var bad = customer.StoredProblem();
        if (bad != null) throw new ArgumentException(bad, nameof(customer));
        // A number with leading or trailing spaces would be two different keys — and a Search for "004" would
        // find one and not the other, a hole the next customer walks straight into
        lock (_gate) Keep(customer with { Id = customer.Id.Trim() });
    }

    /// <inheritdoc/>
    public Guid? VersionOf(string id)
    {
        // A customer not on file has no version (null); one on file but never stored through Keep
        // gets a version made up here and kept, so later calls agree.
        lock (_gate) return _customers.Any(c => c.Id == id?.Trim()) ? Version(id!.Trim()) : null;
    }

    /// <inheritdoc/>
    /// <exception cref="ArgumentNullException"><paramref name="customer"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="customer"/> is one the store could not later read back.</exception>
    public Customer Add(Customer customer, ChangedBy by)
    {
        ArgumentNullException.ThrowIfNull(customer);
        var bad = customer.StoredProblem();
        if (bad != null) throw new ArgumentException(bad, nameof(customer));
        lock (_gate)
        {
            // The register defaults to 1 when none is given, and the number is taken while the
            // lock is held so two Adds cannot draw the same one.
            var number = Customer.NextNumber(_customers, register?.Invoke() ?? 1);
            // One lock, so a count-taken Add and a count-numbered one cannot reuse the same number
            if (_customers.Any(c => c.Id == number)) throw new CustomerNumberTakenException(number);
            return Keep(customer with { Id = number });
        }
    }

    /// <inheritdoc/>
    /// <exception cref="ArgumentNullException"><paramref name="customer"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="customer"/> is one the store could not later read back.</exception>
    /// <exception cref="CustomerChangedMeanwhileException"><paramref name="loaded"/> is older than what is on file — someone else changed this customer while it was open.</exception>
    public Customer Change(Customer customer, Guid? loaded, ChangedBy by)
    {
        ArgumentNullException.ThrowIfNull(customer);
        var bad = customer.StoredProblem();
        if (bad != null) throw new ArgumentException(bad, nameof(customer));
        lock (_gate)
        {
            // The stored key is always trimmed, matching Save, so " 004" and "004" can never both
            // be on file.
            var id = customer.Id.Trim();
            if (!_customers.Any(c => c.Id == id)) throw new ArgumentException($"There is no customer {id} on file to change.", nameof(customer));
            // What they were shown no longer matches what is on file — the name a sale is about to be made in must be the one they saw
            if (loaded != Version(id)) throw new CustomerChangedMeanwhileException(id);
            return Keep(customer with { Id = id });
        }
    }

    /// <summary>The customer's current version, made up the first time one is asked for.</summary>
    private Guid Version(string id) =>
        _versions.TryGetValue(id, out var v) ? v : _versions[id] = Guid.CreateVersion7();

    /// <summary>Stores a customer that has already passed StoredProblem under its number, with a fresh version for it, and keeps the list in name order.</summary>
    private Customer Keep(Customer stored)
    {
        var current = _customers.FindIndex(c => c.Id == stored.Id);
        if (current == -1) _customers.Add(stored);
        else _customers[current] = stored;
        // Every store replaces the version, so anyone holding the old one is refused by Change
        // from now on.
        _versions[stored.Id] = Guid.CreateVersion7();
        // The sort runs after every store, because a changed name can move the customer anywhere
        // in the list.
        _customers.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
        return stored;
    }
}
