using JalmeTia.Core.Sync;

namespace JalmeTia.Data;

/// <summary>
/// An edit was refused because this register's records were not up to date - <in>the same answer as
/// another register has now had refused here, before the attempt ever reached that register</in>.
///
/// <para>
/// Carries <see cref="Register"/>, so a screen that knows how to put up a "this register is behind"
/// notice can, and one that does not can fall back to its own words without having to parse the
/// message apart.
/// </para>
/// </summary>
/// <remarks>
/// The register behind the book's own figures is not this exception (that is
/// <see cref="Journal.RegisterBehindException"/>, refused <in>before the thing was worked out</in>,
/// not because of something this register's own copy holds); the notice the add-sale screen puts up
/// for that one after the fact is a separate matter.
/// </remarks>
public sealed class RegisterBehindException : InvalidOperationException
{
    /// <summary>A refusal that assumes the records arrive without waiting for the register.</summary>
    public RegisterBehindException(int register) : this(register, BehindWhy.NotReceived)
    {
    }

    /// <summary>A refusal said as that returns to whatever ran it.</summary>
    public RegisterBehindException(int register, BehindWhy why) : base(Words(register, why))
    {
        Register = register;
        // Why alone decides TryAgainSoon, which is false only for HeldBack. Every other reason,
        // including ones added later without a case in Words, counts as worth retrying.
        Why = why;
    }

    /// <summary>The register behind (by number), or 0 when the caller did not know a number.</summary>
    public int Register { get; }

    /// <summary>What would change the answer (<see cref="BehindWhy"/>).</summary>
    public BehindWhy Why { get; }

    /// <summary>
    /// Whether leaving this register alone and coming back a little later can put it right - every
    /// reason but <see cref="BehindWhy.HeldBack"/>, which waits on the register list and on a register
    /// being told what this one cannot be told.
    /// </summary>
    public bool TryAgainSoon => Why != BehindWhy.HeldBack;

    /// <summary>
    /// The message is built from the constructor's arguments because the base constructor runs
    /// before Register and Why are set. Any reason without its own case, NotReceived included, gets
    /// the last "not received yet" wording. A register of 0 is still written into the text as
    /// "Register 0".
    /// </summary>
    private static string Words(int register, BehindWhy why) => why switch
    {
        BehindWhy.HeldLong => "Register " + register + " is still recording a change to the same " +
                              "thing - try again in a moment. Nothing was recorded.",
        BehindWhy.TookTooLong => "This took too long to be sure no other register was changing the same " +
                                 "thing - try again. Nothing was recorded.",
        BehindWhy.Generation => "Register " + register + " is on another copy of the shop's data (a " +
                                "roll-back not yet followed by both) - try again in a moment. Nothing " +
                                "was recorded.",
        // A change this register has not been given, and has no way to take either, because this
        // register's copy of the list does not accept it.
        BehindWhy.HeldBack => "Register " + register + " has a change this register has not taken (the " +
                              "register list here does not accept it yet). Nothing Register " + register +
                              " may also be changing can be recorded here until it is taken: see " +
                              "Settings, Registers, and call Casey Lane if it stays. Nothing was recorded.",
        _ => "Register " + register + " has a change this register has not received yet - try again in " +
             "a moment. Nothing was recorded.",
    };
}
