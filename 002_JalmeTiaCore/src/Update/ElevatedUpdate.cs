using System.ComponentModel;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using JalmeTia.Core.Site;

namespace JalmeTia.Core.Update;

/// <summary>
/// Runs the update the register asked for: the request and the installer are read only from the
/// updates folder, the installer is started only once its signed manifest and its own signature
/// check out, and every answer - started or refused - is written down as the update's outcome.
/// </summary>
public sealed class ElevatedUpdate
{
    /// <summary>
    /// Refused with this text when the staging folder cannot be cleared; the exception's own
    /// message is appended in brackets after it.
    /// </summary>
    public const string PrepareFailed =
        "the installer was not run: the update's working folder could not be cleared, because something on this computer still has a file in it open - try the update again in a few minutes, or restart the computer first";
    private readonly ElevatedUpdateOptions _options;
    private readonly IInstallerSignature _signatures;
    private readonly IStagingFolder _staging;
    private readonly IInstallerLauncher _launcher;
    private readonly IUpdateOutcomeStore _outcomes;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<SafeFileHandle, string?> _finalPath;
    private readonly PlainOpener _open;
    private readonly IRunningProcesses _processes;

    // Where this run's hand-over stands.
    private HandOverStage _stage;

    public ElevatedUpdate(ElevatedUpdateOptions options, IInstallerSignature signatures,
        IStagingFolder staging, IInstallerLauncher launcher, IUpdateOutcomeStore outcomes,
        Func<DateTimeOffset> now, Func<SafeFileHandle, string?>? finalPath = null,
        PlainOpener? open = null, IRunningProcesses? processes = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(signatures);
        ArgumentNullException.ThrowIfNull(staging);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(outcomes);
        ArgumentNullException.ThrowIfNull(now);
        _options = options;
        _signatures = signatures;
        _staging = staging;
        _launcher = launcher;
        _outcomes = outcomes;
        _now = now;
        _finalPath = finalPath ?? FinalPath.Of;
        _open = open ?? PlainFile.Open;
        _processes = processes ?? new ThisComputersProcesses();
    }

    public ElevatedUpdateResult Run()
    {
        // Read once, before anything moves: both the busy check and the refusal reply below answer
        // from this same outcome.
        var beforeNow = _outcomes.Read();

        // An installer still at work leaves this run nothing to take.
        _stage = HandOver.HelperLeavesItAlone(HandOver.ForTheHelper(beforeNow, _options.StagingFolder, _processes, _now()))
            ? HandOverStage.Installing
            : HandOverStage.Requested;

        // Take only succeeds from Requested, so a run that found an installer at work (Installing)
        // is turned away here and writes no outcome.
        if (!HandOver.TryMove(ref _stage, HandOverStep.Take))
        {
            return new ElevatedUpdateResult(false,
                "an update is already being installed; this request was left alone, and nothing was changed",
                beforeNow ?? new UpdateOutcome(string.Empty, string.Empty, string.Empty,
                    string.Empty, UpdateOutcomes.Stamp(_now()), 0, string.Empty));
        }

        var request = ReadPlain("update-request.json",
            65536, out var requestProblem);
        if (request is null)
        {
            return Refuse(string.Empty, string.Empty, "the update request " + requestProblem);
        }

        var parsed = UpdateRequest.Parse(request);
        if (parsed is null)
        {
            return Refuse(string.Empty, string.Empty, "the update request is not one the register writes");
        }

        // The release key and the installed version are this install's own, never the request's.
        var verdict = InstallerCheck.VerifyManifest(_options.ReleasePublicKey, parsed.Manifest,
            parsed.Signature, _options.InstalledVersion);
        // Either a missing manifest or a refusal stops the run; the manifest's version is still
        // recorded when one was read.
        if (verdict?.Manifest is null || verdict.Refused is not null)
        {
            return Refuse(parsed.Id, verdict?.Manifest?.Version ?? string.Empty,
                "the installer was not run: " + verdict?.Refused);
        }

        var manifest = verdict.Manifest;

        // What is checked and run is a copy in the staging folder, made through the same opened
        // handle that was checked, so the name checked and the bytes run are one and the same.
        try
        {
            // Prepare must leave the folder empty: the copy below opens its target with CreateNew
            // and would fail on a file left behind.
            _staging.Prepare(_options.StagingFolder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Refuse(parsed.Id, manifest.Version, PrepareFailed + " (" + exception.Message + ")");
        }

        string staged;
        try
        {
            // The staged name comes from the signed manifest, never from the request, so the copy
            // and the later name check agree.
            staged = Path.Combine(_options.StagingFolder, manifest.File);
            if (!CopyPlain(manifest.File, manifest.Size, staged, out var stagedProblem))
            {
                return Refuse(parsed.Id, manifest.Version, "the installer " + stagedProblem, staged);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Refuse(parsed.Id, manifest.Version,
                "the installer could not be copied into the helper's own folder: " + exception.Message);
        }

        string? warning = null;
        // The manifest is verified a second time here together with the staged copy, so the file
        // check never rests on a verdict taken apart from it.
        var proof = InstallerCheck.Verify(_options.ReleasePublicKey, parsed.Manifest, parsed.Signature,
            _options.InstalledVersion, staged, _signatures, w => warning = w);
        if (!proof.Passed)
        {
            return Refuse(parsed.Id, manifest.Version, "the installer was not run: " + proof.Refused, staged);
        }

        int processId;
        try
        {
            var temp = Path.Combine(_options.StagingFolder, "temp");
            // The installer gets its own temp folder inside the staging folder, created before the
            // start.
            Directory.CreateDirectory(temp);
            processId = _launcher.Start(staged, InstallerArguments, _options.StagingFolder, temp);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or Win32Exception)
        {
            return Refuse(parsed.Id, manifest.Version,
                "the installer could not be started: " + exception.Message, staged);
        }

        // Moves Checking to Installing; it comes only after the launcher has returned a process
        // id.
        Step(HandOverStep.Start);

        var outcome = new UpdateOutcome(parsed.Id, "started", manifest.Version,
            warning ?? string.Empty, UpdateOutcomes.Stamp(_now()), processId, manifest.File);
        try
        {
            _outcomes.Write(outcome);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            try
            {
                // If the started outcome cannot be recorded, the installer just started is
                // stopped, so nothing runs that the outcome does not show; any failure to stop it
                // is swallowed so the write failure is the one rethrown.
                _launcher.Stop(processId);
            }
            catch (Exception)
            {
            }

            // Rethrows the write failure with its own stack; the hand-over is left at Installing.
            throw;
        }

        return new ElevatedUpdateResult(true,
            "started the installer for " + manifest.Version + ", verified" +
            (warning is null ? string.Empty : "; " + warning), outcome);
    }

    /// <remarks>
    /// Walks the hand-over on by one step; a step that does not apply where it stands is a fault
    /// of this build, and throws.
    /// </remarks>
    private void Step(HandOverStep step)
    {
        var was = _stage;
        if (!HandOver.TryMove(ref _stage, step))
        {
            throw new InvalidOperationException(
                $"the update helper tried to {step} from {was}, which is no step of the hand-over");
        }
    }

    private ElevatedUpdateResult Refuse(string request, string version, string why, string? staged = null)
    {
        // Every refusal moves Checking to Refused; calling Refuse from any other stage throws, so
        // it is only reached after Take.
        Step(HandOverStep.Refuse);

        if (staged is not null)
        {
            try
            {
                // A refused copy is deleted so bytes that failed a check are not left in the
                // staging folder.
                File.Delete(staged);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                why += "; the copy could not be deleted: " + exception.Message;
            }
        }

        var outcome = new UpdateOutcome(request, "refused", version, why,
            UpdateOutcomes.Stamp(_now()), 0, string.Empty);

        // A failure to write the refused outcome is not caught here and reaches the caller.
        _outcomes.Write(outcome);

        return new ElevatedUpdateResult(false, why, outcome);
    }

    /// <summary>
    /// Opens a file of the updates folder only when it is a plain file, and only when what was
    /// opened is the thing at that name: a link, or a folder swapped for another under the same
    /// name, fails, however it is reached on the way there.
    /// </summary>
    /// <remarks>
    /// The check after the opening is the whole of it - the file is told apart only once it is
    /// open, never before.
    /// </remarks>
    private SafeFileHandle? OpenPlain(string name, out string why)
    {
        var path = Path.Combine(_options.UpdatesFolder, name);
        SafeFileHandle? handle;
        try
        {
            // The opener returns null with its own reason when the path is not a plain file; that
            // reason is passed on in brackets.
            handle = _open(path, out var said);
            if (handle is null)
            {
                why = "is not a plain file in the updates folder (" + (said ?? "not plain") + ")";
                return null;
            }
        }
        catch (FileNotFoundException)
        {
            why = "is not in the updates folder";
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            why = "could not be opened";
            return null;
        }

        // The path behind the open handle must equal the path asked for; a link, or a folder
        // changed along the way, gives another path, and a platform with no answer gives null,
        // which is refused.
        if (!Update.FinalPath.Same(_finalPath(handle), path))
        {
            // The handle is disposed here because the caller only receives null.
            handle.Dispose();
            why = "is not a plain file in the updates folder (a link, or a folder swapped for another)";
            return null;
        }

        why = string.Empty;
        return handle;
    }

    /// <summary>
    /// Reads a plain file of the updates folder no longer than its limit, and only a valid text.
    /// </summary>
    /// <returns>The text read, or <see langword="null"/> together with the reason in <paramref name="why"/>.</returns>
    private string? ReadPlain(string name, int max, out string? why)
    {
        using var handle = OpenPlain(name, out why);
        if (handle is null)
        {
            return null;
        }

        using var stream = new FileStream(handle, FileAccess.Read);
        // One byte past the limit: a read that fills max + 1 bytes proves the file is longer. For
        // example, max 65536 gives a buffer of 65537.
        var buffer = new byte[max + 1];
        var read = 0;
        int next;
        while (read < buffer.Length && (next = stream.Read(buffer, read, buffer.Length - read)) > 0)
        {
            read += next;
        }

        if (read > max)
        {
            why = "is longer than any request the register writes";
            return null;
        }

        try
        {
            // throwOnInvalidBytes makes bad UTF-8 fail instead of being replaced with U+FFFD
            // characters, so malformed text never reaches the parser.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(buffer, 0, read);
        }
        catch (DecoderFallbackException)
        {
            why = "is not text";
            return null;
        }
    }

    /// <summary>
    /// Copies a plain file of the updates folder of exactly its declared size.
    /// </summary>
    /// <remarks>
    /// The copy made is what the check saw and what the installer runs: the source read is the
    /// handle that was opened and checked, no other name anything could still be swapped
    /// under. A file that does not measure what its signed manifest names is refused.
    /// </remarks>
    private bool CopyPlain(string name, long size, string target, out string? why)
    {
        using var handle = OpenPlain(name, out why);
        if (handle is null)
        {
            return false;
        }

        // A stream over the handle itself: nothing is reopened under the name, and closing the
        // stream is the handle's to close.
        using var source = new FileStream(handle, FileAccess.Read);
        var copied = 0L;
        using (var destination = new FileStream(target, FileMode.CreateNew,
            FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[81920];
            int read;

            // Reading the source one past its named size is how a file that does not measure
            // what its manifest names is told apart while copying, not only while checking.
            while (copied <= size && (read = source.Read(buffer, 0,
                (int)Math.Min(buffer.Length, size + 1 - copied))) > 0)
            {
                destination.Write(buffer, 0, read);
                copied += read;
            }
        }

        // Catches both a short file and a long one; a copy left at the wrong size is deleted by
        // Refuse through the staged path.
        if (copied != size)
        {
            why = "is not the size its signed manifest names";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The two switches the installer's own silent updater asks for, in the order it writes them.
    /// </summary>
    public static IReadOnlyList<string> InstallerArguments { get; } = ["/S", "/UPDATE"];
}
