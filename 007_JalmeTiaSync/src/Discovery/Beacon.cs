namespace JalmeTia.Sync.Discovery;

/// <summary>A beacon's payload: the format, the station, the port behind it and its code.</summary>
/// <param name="Format"><see cref="Version"/>. A beacon of another format is ignored, as one carrying this station's own code is.</param>
/// <param name="Station">The station's number.</param>
/// <param name="Port">The port to connect to.</param>
/// <param name="Code">The code that identifies the sending station.</param>
public sealed record Beacon(
    [property: System.Text.Json.Serialization.JsonPropertyName("ofp")] int Format,
    int Station,
    int Port,
    string Code)
{
    /// <summary>The format version of a beacon. A beacon of another version is ignored.</summary>
    public const int Version = 1;
}
