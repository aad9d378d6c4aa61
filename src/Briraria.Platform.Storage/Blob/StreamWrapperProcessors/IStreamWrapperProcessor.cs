/*
 * Hooks around the reads of a wrapped stream. A processor has a pre-process step, before-read and
 * after-read calls in span, array and async forms, a post-process step and a dispose step.
 */
namespace Briraria.Platform.Storage.Blob.StreamWrapperProcessors;

public interface IStreamWrapperProcessor
{
    ValueTask PreProcessAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Each read shape of Stream has a matching overload: Span and Memory for the span forms, and
    /// buffer with offset and count for the array forms.
    /// </summary>
    void BeforeRead(Span<byte> destination);
    void BeforeRead(byte[] buffer, int offset, int count);
    ValueTask BeforeReadAsync(Memory<byte> destination, CancellationToken cancellationToken = default);
    ValueTask BeforeReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken = default);
    void AfterRead(Span<byte> destination, int bytesReadCount);
    void AfterRead(byte[] buffer, int offset, int count, int bytesReadCount);
    ValueTask AfterReadAsync(Memory<byte> destination, int bytesReadCount, CancellationToken cancellationToken = default);
    ValueTask AfterReadAsync(byte[] buffer, int offset, int count, int bytesReadCount, CancellationToken cancellationToken = default);
    ValueTask PostProcessAsync(CancellationToken cancellationToken = default);
    void DisposeProcess();
}
