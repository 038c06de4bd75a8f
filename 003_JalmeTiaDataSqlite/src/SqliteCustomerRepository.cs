/*
 * Keeps customers as records under heads prefixed customer:, read into a list sorted by name plus
 * a map from each customer id to its newest entry id. Search, VersionOf and Loaded answer from the
 * cached snapshot in _all. Add and Change read the heads again through the write context, so the
 * number they pick or the version they compare reflects what is stored at that moment. Save
 * appends with no version check at all. Every write goes through Append, which stores the payload
 * and returns the customer rebuilt from it.
 */
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The customer list: one record per customer (head <c>customer:&lt;id&gt;</c>), a change
/// superseding the last. <see cref="Add"/> picks the station's next number <i>inside the write</i>,
/// so two stations adding a customer together cannot both take the same number.
/// </summary>
public sealed class SqliteCustomerRepository : ICustomerRepository
{
    private readonly PosDatabase _db;
    /// <summary>
    /// Snapshot built by Read from the current customer heads, pairing the sorted list with the
    /// id-to-entry lookup that VersionOf and Loaded use.
    /// </summary>
    private readonly Cached<(List<Customer> Customers, Dictionary<string, Guid> Newest)> _all;

    public SqliteCustomerRepository(PosDatabase db)
    {
        this._db = db;
        this._all = new(db, () => Read(db.Heads("customer:")));
    }

    /// <summary>
    /// The customers in name order, and each one's newest version id.
    /// </summary>
    private static (List<Customer> Customers, Dictionary<string, Guid> Newest) Read(
        IEnumerable<RecordHead> heads)
    {
        List<(Customer Customer, Guid Entry)> rows = heads
            .Select(h => (PayloadJson.Read<CustomerPayload>(h.Payload).ToCustomer(), h.EntryId))
            .ToList();
        // Sorting ignores case, so "ana" comes before "Bo". The lookup compares ids ordinally, so
        // ids that differ only in case are separate keys.
        return (rows
                .Select(r => r.Customer)
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            rows.ToDictionary(r => r.Customer.Id, r => r.Entry, StringComparer.Ordinal));
    }

    public IReadOnlyList<Customer> Search(string? text) =>
        [.. this._all.Value.Customers.Where(c => c.Matches(text))];

    /// <summary>
    /// The id is trimmed before lookup, so " 12 " finds the entry stored for "12". A null or
    /// unknown id gives null.
    /// </summary>
    public Guid? VersionOf(string id) =>
        id is { } && this._all.Value.Newest.TryGetValue(id.Trim(), out Guid entry) ? entry : null;

    public (Customer Customer, Guid? Version)? Loaded(string id)
    {
        (List<Customer> customers, Dictionary<string, Guid> newest) = this._all.Value;
        // Gives null for a null id, an id not in the list, or a customer with no entry in the
        // lookup. The customer returned is the cached instance.
        return id is { }
            && customers.FirstOrDefault(c => c.Id == id.Trim()) is { } customer
            && newest.TryGetValue(customer.Id, out Guid entry)
                ? (customer, entry)
                : null;
    }

    public void Save(Customer customer) => this.Save(customer, by: null);

    public void Save(Customer customer, ChangedBy? by)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentException.ThrowIfNullOrWhiteSpace(customer.Id);
        if (customer.StoredProblem() is { } problem)
        {
            throw new ArgumentException(problem, nameof(customer));
        }
        // Trimming keeps the stored id matching the trimmed lookups in VersionOf and Loaded. No
        // version is compared, so this record supersedes whatever is newest.
        this._db.Write(ctx => Append(ctx, customer with { Id = customer.Id.Trim() }, by));
    }

    public Customer Add(Customer customer, ChangedBy by)
    {
        ArgumentNullException.ThrowIfNull(customer);
        if (customer.StoredProblem() is { } problem)
        {
            throw new ArgumentException(problem, nameof(customer));
        }
        return this._db.Write(ctx =>
        {
            (List<Customer> stored, Dictionary<string, Guid> newest) = Read(ctx.Heads("customer:"));
            string id = Customer.NextNumber(stored, ctx.Station);
            // NextNumber already steps past every number on file — this guards that claim.
            if (newest.ContainsKey(id))
            {
                throw new CustomerNumberTakenException(id);
            }
            // Any Id the caller set is replaced by the chosen number.
            return Append(ctx, customer with { Id = id }, by);
        });
    }

    public Customer Change(Customer customer, Guid? loaded, ChangedBy by)
    {
        ArgumentNullException.ThrowIfNull(customer);
        if (customer.StoredProblem() is { } problem)
        {
            throw new ArgumentException(problem, nameof(customer));
        }
        string id = customer.Id.Trim();
        return this._db.Write(ctx =>
        {
            // Only a customer already on file can be changed; an unknown id is an argument error,
            // not an add.
            if (!Read(ctx.Heads("customer:")).Newest.TryGetValue(id, out Guid newest))
            {
                throw new ArgumentException("There is no customer " + id + " on file to change.", nameof(customer));
            }
            // A null loaded never equals a stored entry id, so a caller that passes no version is
            // always refused here.
            if (loaded != newest)
            {
                throw new CustomerChangedMeanwhileException(id);
            }
            return Append(ctx, customer with { Id = id }, by);
        });
    }

    /// <summary>Appends one customer record to the open write.</summary>
    private static Customer Append(PosDatabase.WriteContext ctx, Customer customer, ChangedBy? by)
    {
        CustomerPayload payload = CustomerPayload.From(customer, by);
        ctx.AppendRecord("customer.saved", PayloadJson.Write(payload), null, null);
        // The payload's round trip is returned, so the caller gets the customer as it reads back
        // from storage.
        return payload.ToCustomer();
    }
}
