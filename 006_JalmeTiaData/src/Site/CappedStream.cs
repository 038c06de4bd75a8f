using System.Globalization;

namespace JalmeTia.Data.Site;

/// <summary>A reply body read no further than a cap, and given up on when nothing arrives
/// for a full stall period.</summary>
internal sealed class CappedStream(Stream inner, long max, TimeSpan stall) : Stream
{
    private long _read;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => _read; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count)
        => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // One byte more than the cap is asked for, so a body of exactly the cap still reads whole
        // and one byte over it is caught.
        var room = (int)Math.Min(buffer.Length, max - _read + 1);
        using var stalled = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        stalled.CancelAfter(stall);
        int read;
        try
        {
            read = await inner.ReadAsync(buffer[..room], stalled.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            throw new SiteStalledException(SignedSiteHttp.Stalled(stall), e);
        }
        _read += read;
        if (_read > max)
        {
            throw new SiteAnswerTooLargeException(
                string.Create(CultureInfo.InvariantCulture, $"Contoso's site sent more than the {max} bytes this call takes"));
        }
        return read;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
