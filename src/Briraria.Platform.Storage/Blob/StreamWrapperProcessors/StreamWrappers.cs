/*
 * Lets processors see data as it is read from a stream. StreamWrapper forwards each read to the
 * inner stream, then hands the buffer and the byte count to StreamWrapperProcessorList. The list
 * calls every processor's before-read hook, then every after-read hook, in list order. The length
 * checker is one such processor: it keeps a running total and passes it to a check delegate that
 * can throw to stop the read. The wrapper never calls PreProcessAsync or PostProcessAsync, so its
 * builder calls them around the reads; disposing the list calls each processor's DisposeProcess.
 */
namespace Briraria.Platform.Storage.Blob.StreamWrapperProcessors;

/// <summary>Processors called together, in order.</summary>
public sealed class StreamWrapperProcessorList(IReadOnlyList<IStreamWrapperProcessor> processors) : IDisposable
{
    public async ValueTask PreProcessAsync(CancellationToken cancellationToken = default)
    {
        foreach (var processor in processors) await processor.PreProcessAsync(cancellationToken);
    }

    /// <summary>
    /// Both passes run once the inner read has returned, so before-read hooks already see filled
    /// data, and every before hook finishes before any after hook starts.
    /// </summary>
    public void AfterRead(byte[] buffer, int offset, int count, int bytesReadCount)
    {
        foreach (var processor in processors) processor.BeforeRead(buffer, offset, count);
        // count is the size that was asked for; only the first bytesReadCount bytes from offset
        // hold new data.
        foreach (var processor in processors) processor.AfterRead(buffer, offset, count, bytesReadCount);
    }

    public async ValueTask AfterReadAsync(Memory<byte> destination, int bytesReadCount, CancellationToken cancellationToken)
    {
        foreach (var processor in processors) await processor.BeforeReadAsync(destination, cancellationToken);
        foreach (var processor in processors) await processor.AfterReadAsync(destination, bytesReadCount, cancellationToken);
    }

    public async ValueTask PostProcessAsync(CancellationToken cancellationToken = default)
    {
        foreach (var processor in processors) await processor.PostProcessAsync(cancellationToken);
    }

    public void Dispose()
    {
        foreach (var processor in processors) processor.DisposeProcess();
    }
}

/// <summary>A read-only stream over another that lets processors see each block read.</summary>
public class StreamWrapper(Stream inner, StreamWrapperProcessorList processors) : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    /// <summary>
    /// Length and Position pass through to the inner stream, so Length throws NotSupportedException
    /// when the inner stream cannot seek.
    /// </summary>
    public override long Length => inner.Length;
    public override long Position { get => inner.Position; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var read = inner.Read(buffer, offset, count);
        // A zero-byte read at the end of the stream still reaches the processors, with
        // bytesReadCount 0.
        processors.AfterRead(buffer, offset, count, read);
        return read;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var read = await inner.ReadAsync(buffer, cancellationToken);
        await processors.AfterReadAsync(buffer, read, cancellationToken);
        return read;
    }

    /// <summary>
    /// The array overload goes through the Memory overload, so both async paths reach
    /// AfterReadAsync exactly once per read.
    /// </summary>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}

/// <summary>Counts the bytes read and hands the running total to the length check, which refuses a stream that is too long.</summary>
public class StreamWrapperLenghtCheckerProcessor(Func<long, CancellationToken, Task> check) : IStreamWrapperProcessor
{
    /// <summary>
    /// A running total that is never reset, so each instance serves one stream only.
    /// </summary>
    private long _length;

    public ValueTask PreProcessAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
    public void BeforeRead(Span<byte> destination) { }
    public void BeforeRead(byte[] buffer, int offset, int count) { }
    public ValueTask BeforeReadAsync(Memory<byte> destination, CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
    public ValueTask BeforeReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
    /// <summary>
    /// The sync path blocks on the async check and passes no cancellation token; for example, reads
    /// of 4096 and then 1000 bytes call check with 4096 and then 5096.
    /// </summary>
    public void AfterRead(Span<byte> destination, int bytesReadCount) => check(_length += bytesReadCount, default).GetAwaiter().GetResult();
    /// <summary>
    /// The span is count bytes long, not bytesReadCount, but only the added count matters to the
    /// total.
    /// </summary>
    public void AfterRead(byte[] buffer, int offset, int count, int bytesReadCount) => AfterRead(buffer.AsSpan(offset, count), bytesReadCount);
    public async ValueTask AfterReadAsync(Memory<byte> destination, int bytesReadCount, CancellationToken cancellationToken = default) =>
        await check(_length += bytesReadCount, cancellationToken);
    public ValueTask AfterReadAsync(byte[] buffer, int offset, int count, int bytesReadCount, CancellationToken cancellationToken = default) =>
        AfterReadAsync(buffer.AsMemory(offset, count), bytesReadCount, cancellationToken);
    public ValueTask PostProcessAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
    public void DisposeProcess() { }
}
