/*
 * Formats values as CSV fields and writes them row by row to a TextWriter. Each WriteValue call
 * appends one field, with the separator in front unless it is the row's first field. A field is
 * quoted when it holds a quote, a line break or the separator. NextLine ends the row and flushes
 * the buffered text. Dispose and DisposeAsync flush anything still buffered and then dispose the
 * writer unless leaveOpen was set.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Briraria.Platform.Storage.Utilities;

/// <summary>
/// Writes values to a text writer in CSV format
/// </summary>
internal class CsvWriter : IDisposable, IAsyncDisposable
{
    private readonly TextWriter _writer;
    private readonly bool _leaveOpen;
    /// <summary>
    /// Holds the current row until NextLine or disposal writes it out.
    /// </summary>
    private readonly StringBuilder _builder;

    private static readonly char[] _escapeChars = ['\n', '\r', '"'];

    /// <summary>
    /// Built lazily because Separator is an init property, and an object initializer can change it
    /// after the constructor has run.
    /// </summary>
    private SearchValues<char>? _searchEscapeValues;

    private bool _firstValue;
    private bool _disposed;

    public CsvWriter(TextWriter writer, bool leaveOpen = false)
    {
        _writer = writer;
        _leaveOpen = leaveOpen;
        FormatProvider = CultureInfo.InvariantCulture;
        Separator = ',';
        NewLine = Environment.NewLine;
        _builder = new StringBuilder();
        _firstValue = true;
    }

    public IFormatProvider FormatProvider { get; init; }
    public char Separator { get; init; }
    public string NewLine { get; init; }

    private SearchValues<char> SearchEscapeValues =>
        _searchEscapeValues ??= SearchValues.Create(
            [.. _escapeChars, Separator]);

    public void NextLine()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        _builder.Append(NewLine);
        // When the target is a StringWriter, the fields are already in its builder, so only the
        // line break is in _builder here and the order stays correct.
        _writer.Write(_builder);
        _builder.Clear();
        _firstValue = true;
    }

    public async Task NextLineAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        _builder.Append(NewLine);
        await _writer.WriteAsync(_builder);
        _builder.Clear();
        _firstValue = true;
    }

    public async Task WriteLineAsync<T>(IEnumerable<T> values)
    {
        foreach (var value in values)
        {
            WriteValue(value);
        }
        await NextLineAsync();
    }

    public void WriteLine<T>(IEnumerable<T> values)
    {
        foreach (var value in values)
        {
            WriteValue(value);
        }
        NextLine();
    }

    public void WriteValue<T>(T value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (value is null)
        {
            // Null becomes an empty field, so a null middle value gives a,,b.
            WriteValue([]);
            return;
        }

        if (value is string text)
        {
            if (text.Length == 0)
            {
                // An empty string is written as two quotes so that it can be told apart from a
                // null field.
                WriteRawValue("\"\"");
                return;
            }
            WriteValue(text.AsSpan());
            return;
        }

        // Special cases to consider date and time as
        // invariate values by default
        if (value is ISpanFormattable spanFormattable && value
            is DateTime or DateTimeOffset or DateOnly or TimeOnly)
        {
            // Dates and times use the round-trip "O" pattern, which does not depend on culture.
            WriteSpanFormattable(spanFormattable, "O");
            return;
        }

        if (value is ISpanFormattable spanFormattable2)
        {
            WriteSpanFormattable(spanFormattable2);
            return;
        }

        if (value is IFormattable formattable)
        {
            WriteFormattable(formattable);
            return;
        }

        WriteValue(value.ToString().AsSpan());
    }

    private void WriteSpanFormattable(ISpanFormattable value, string? format = null)
    {
        // When TryFormat runs out of room in the 128 characters, the value falls back to an
        // allocated ToString with the same format and provider.
        Span<char> span = stackalloc char[128];
        scoped ReadOnlySpan<char> result;

        // An empty format string asks for the type's default format.
        if (value.TryFormat(span, out var charsWritten, format ?? "", FormatProvider))
        {
            result = span[..charsWritten];
        }
        else
        {
            result = ((IFormattable)value).ToString(format, FormatProvider).AsSpan();
        }

        WriteValue(result);
    }

    private void WriteFormattable(IFormattable value)
    {
        WriteValue(value.ToString(null, FormatProvider).AsSpan());
    }

    public void WriteValue(ReadOnlySpan<char> value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Writing straight into a StringWriter's own builder skips the extra copy through
        // _builder.
        StringBuilder builder = _writer is StringWriter stringWriter
            ? stringWriter.GetStringBuilder()
            : _builder;
        WriteValue(builder, value);
    }

    private void WriteRawValue(ReadOnlySpan<char> value)
    {
        StringBuilder builder = _writer is StringWriter stringWriter
            ? stringWriter.GetStringBuilder()
            : _builder;

        NextValue(builder);
        builder.Append(value);
    }

    private void WriteValue(StringBuilder builder, ReadOnlySpan<char> value)
    {
        NextValue(builder);

        if (IsEscapeNeeded(value))
        {
            WriteValueEscaping(builder, value);
        }
        else
        {
            builder.Append(value);
        }
    }

    private static void WriteValueEscaping(StringBuilder builder, ReadOnlySpan<char> value)
    {
        builder.Append('"');
        int quotesTaken;
        while ((quotesTaken = value.IndexOf('"')) != -1)
        {
            // Example: a"b becomes "a""b". The slice up to and including the quote is copied, a
            // second quote is added, and the scan continues after it.
            builder.Append(value[..(quotesTaken + 1)]);
            builder.Append('"');
            value = value[(quotesTaken + 1)..];
        }
        builder.Append(value);
        builder.Append('"');
    }

    private void NextValue(StringBuilder builder)
    {
        // Only a row's first field leaves out the leading separator; NextLine resets the flag.
        if (!_firstValue)
        {
            builder.Append(Separator);
            return;
        }

        _firstValue = false;
    }

    private bool IsEscapeNeeded(ReadOnlySpan<char> value)
    {
        return value.ContainsAny(SearchEscapeValues);
    }

    public void Dispose()
    {
        if (_disposed) return;

        GC.SuppressFinalize(this);

        // Flushes a row that was started but not ended with NextLine.
        _writer.Write(_builder);
        _builder.Clear();

        if (!_leaveOpen)
        {
            _writer.Dispose();
        }

        _disposed = true;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;

        GC.SuppressFinalize(this);

        await _writer.WriteAsync(_builder);
        _builder.Clear();

        if (!_leaveOpen)
        {
            await _writer.DisposeAsync();
        }

        _disposed = true;
    }
}
