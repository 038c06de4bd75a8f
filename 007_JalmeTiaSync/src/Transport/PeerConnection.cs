using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Security;
using System.Threading.Channels;
using JalmeTia.Sync.Protocol;

namespace JalmeTia.Sync.Transport;

/// <summary>
/// One secured connection to another register: requests going out and their answers coming back,
/// and the other end's requests coming in, one message a line. Every message carries the
/// sender's heartbeat, so each one heard is a beat of the other register.
/// </summary>
public sealed class PeerConnection : IAsyncDisposable
{
    private readonly Stream _stream;
    private readonly Func<HeartbeatInfo> _own;
    private readonly TimeSpan _requestTimeout;
    private readonly SemaphoreSlim _writing = new(1, 1);
    private readonly ConcurrentDictionary<long, TaskCompletionSource<Envelope>> _waiting = new();
    private readonly Channel<Envelope> _incoming = Channel.CreateUnbounded<Envelope>();
    private readonly CancellationTokenSource _closing = new();
    private readonly Lock _gate = new();
    private readonly Task _reading;
    private PeerVerdict _peer;
    private (HeartbeatInfo Heartbeat, DateTimeOffset At)? _lastHeard;
    private long _lastId;
    private int _disposed;

    /// <param name="stream">The secured stream.</param>
    /// <param name="peer">What this register's trust policy said of the other end.</param>
    /// <param name="own">This register's heartbeat, put on every message it sends.</param>
    /// <param name="requestTimeout">How long a request waits for its answer.</param>
    public PeerConnection(Stream stream, PeerVerdict peer, Func<HeartbeatInfo> own, TimeSpan requestTimeout)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(peer);
        ArgumentNullException.ThrowIfNull(own);
        _stream = stream;
        _peer = peer;
        _own = own;
        _requestTimeout = requestTimeout;
        _reading = Task.Run(ReadLoopAsync);
    }

    /// <summary>What is known of the other end; moves on when it is let in under a number.</summary>
    public PeerVerdict Peer { get { using (_gate.EnterScope()) return _peer; } }

    /// <summary>The other end's last heartbeat, and when it was heard; null before any.</summary>
    public (HeartbeatInfo Heartbeat, DateTimeOffset At)? LastHeard { get { using (_gate.EnterScope()) return _lastHeard; } }

    /// <summary>What secures the connection, as the log shows it.</summary>
    public string Protocol => _stream is SslStream ssl ? ssl.SslProtocol.ToString() : "unsecured";

    /// <summary>Raised with the heartbeat of every message the other end sends, on the reading thread.</summary>
    public event Action<HeartbeatInfo>? Heard;

    /// <summary>The other end has been let in as register <paramref name="station"/>: it is known from now on.</summary>
    public void Upgrade(int station)
    {
        using (_gate.EnterScope())
            _peer = _peer with { Standing = PeerStanding.Known, Station = station, Why = null, Reason = null };
    }

    /// <summary>Asks the other end and waits for its answer.</summary>
    /// <exception cref="PeerRefusalException">The other end refused, in its own words.</exception>
    /// <exception cref="IOException">No answer came in time, or the connection closed.</exception>
    public async Task<Envelope> RequestAsync(string type, object? body)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var id = Interlocked.Increment(ref _lastId);
        var answer = new TaskCompletionSource<Envelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waiting[id] = answer;
        try
        {
            await SendAsync(body is null ? Wire.Empty(id, type, _own()) : Wire.Message(id, type, _own(), body)).ConfigureAwait(false);
            Envelope reply;
            try { reply = await answer.Task.WaitAsync(_requestTimeout).ConfigureAwait(false); }
            catch (TimeoutException)
            {
                throw new IOException(string.Create(CultureInfo.InvariantCulture,
                    $"The other register did not answer \"{type}\" within {_requestTimeout.TotalSeconds:0.#} s."));
            }

            if (reply.Error is { } error)
                throw new PeerRefusalException(error) { Reason = reply.Reason, Licence = reply.Licence, Proof = reply.Proof };
            return reply;
        }
        finally
        {
            _waiting.TryRemove(id, out _);
        }
    }

    /// <summary>The other end's next request; null once the connection has closed.</summary>
    public async Task<Envelope?> ReadAsync(CancellationToken ct)
    {
        while (await _incoming.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
            if (_incoming.Reader.TryRead(out var request))
                return request;
        return null;
    }

    /// <summary>Sends the answer to one of the other end's requests.</summary>
    public Task AnswerAsync(Envelope answer)
    {
        ArgumentNullException.ThrowIfNull(answer);
        return SendAsync(answer);
    }

    private async Task SendAsync(Envelope envelope)
    {
        // A message that shows no licence of its own says so, rather than leaving the field out.
        var encoded = Wire.Encode(envelope.Licence is null ? envelope with { Licence = LicenceBody.None } : envelope);
        var line = new byte[encoded.Length + 1];
        encoded.CopyTo(line, 0);
        line[^1] = (byte)'\n';
        await _writing.WaitAsync(_closing.Token).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(line, _closing.Token).ConfigureAwait(false);
            await _stream.FlushAsync(_closing.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            throw new IOException("The connection to the other register closed.");
        }
        finally
        {
            _writing.Release();
        }
    }

    /// <summary>Reads the other end's lines until the connection closes: answers go to the requests
    /// waiting for them, anything else is a request of the other end's.</summary>
    private async Task ReadLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        using var line = new MemoryStream();
        try
        {
            while (true)
            {
                var read = await _stream.ReadAsync(buffer, _closing.Token).ConfigureAwait(false);
                if (read == 0) break;
                var start = 0;
                for (var i = Array.IndexOf(buffer, (byte)'\n', 0, read); i >= 0; i = Array.IndexOf(buffer, (byte)'\n', start, read - start))
                {
                    line.Write(buffer, start, i - start);
                    Take(Wire.Decode(line.GetBuffer().AsSpan(0, (int)line.Length)));
                    line.SetLength(0);
                    start = i + 1;
                }
                line.Write(buffer, start, read - start);
            }
        }
        catch (Exception ex) when (ex is IOException or ProtocolException or ObjectDisposedException or OperationCanceledException)
        {
            // A connection that breaks, or says what cannot be read, is not kept: it ends here.
        }
        finally
        {
            _incoming.Writer.TryComplete();
            foreach (var waiting in _waiting.Values)
                waiting.TrySetException(new IOException("The connection to the other register closed."));
        }
    }

    private void Take(Envelope envelope)
    {
        using (_gate.EnterScope())
            _lastHeard = (envelope.Heartbeat, DateTimeOffset.UtcNow);
        Heard?.Invoke(envelope.Heartbeat);
        if (_waiting.TryRemove(envelope.Id, out var waiting))
            waiting.TrySetResult(envelope);
        else
            _incoming.Writer.TryWrite(envelope);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await _closing.CancelAsync().ConfigureAwait(false);
        try { await _stream.DisposeAsync().ConfigureAwait(false); }
        catch (IOException) { }
        await _reading.ConfigureAwait(false);
        _closing.Dispose();
        _writing.Dispose();
    }
}
