using JalmeTia.Core.Site;

namespace JalmeTia.Sync.Protocol;

// What a station reports about the licence it holds, in one record so a heartbeat that
// traded a new licence and a new key cannot say one and carry the other.
public sealed record LicenceBody(
    // The signed licence text. Null before this site has one.
    SignedText? Licence,
    
    // The signed seats text. Null until granted.
    SignedText? Seats,
    
    // The signed keys text. Null until one has been applied.
    SignedText? Keys,
    
    // Set while a handover between generations is in progress.
    bool Migrating)
{
    // The same triple as a LicenceShown.
    public LicenceShown Shown => new(Licence, Seats, Keys);
    
    // A station's own presented group, from its shown triple and its Migrating flag.
    public static LicenceBody Of((LicenceShown Show, bool Migrating) own)
        => new(own.Show.Licence, own.Show.Seats, own.Show.Keys, own.Migrating);

    /// <summary>
    /// All three texts null and Migrating false, the group of a station that holds no licence yet
    /// and is not handing over.
    /// </summary>
    public static LicenceBody None { get; } = new(null, null, null, false);
}
