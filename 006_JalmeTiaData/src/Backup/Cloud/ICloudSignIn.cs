namespace JalmeTia.Data.Backup.Cloud;

/// Which cloud an agreement or a sign-in is for. Google sends email
/// only; Microsoft adds the Mail.Send request.
public enum CloudProvider
{
    Google,
    Microsoft,
}

/// The device-flow half of cloud sign-in: one request asks for a
/// code the person types where they are known signed in, then polls
/// until that signing in completes. The register never holds the
/// person's password - RFC 8628, the same flow a TV uses.
public interface ICloudSignIn
{
    /// The OAuth app to sign the person in to.
    CloudApp? App(CloudProvider provider);

    /// <summary>
    /// Starts a device flow; the returned code is then polled with PollAsync until connected.
    /// </summary>
    Task<DeviceCode> StartAsync(CloudProvider provider, CancellationToken cancellationToken = default);

    /// One poll.
    Task<(CloudConnected? Connected, bool SlowDown)> PollAsync(
        CloudProvider provider, DeviceCode code, CancellationToken cancellationToken = default);
}
