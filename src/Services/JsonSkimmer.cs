using System;
using System.Buffers;
using System.Buffers.Text;
using System.IO;
using System.Text;

namespace Corkboard.Services;

/// <summary>
/// Reads a board file forward without building it in memory: members and elements are
/// walked one at a time and strings are handed over in pieces. A payload is read in
/// bounded pieces, so the largest saved board costs no more memory than a thumbnail.
/// </summary>
internal sealed class JsonSkimmer : IDisposable
{
    private readonly Stream _stream;
    /// <summary>
    /// ArrayPool may hand back an array larger than the 1 MiB asked for; Fill reads into its whole
    /// length, so reads are sized by what was rented.
    /// </summary>
    private readonly byte[] _buffer = ArrayPool<byte>.Shared.Rent(1 << 20);
    private int _at, _end;

    public JsonSkimmer(Stream stream)
    {
        _stream = stream;
        // A leading 0xEF is taken as the start of the three-byte UTF-8 byte order mark, and all
        // three bytes are dropped before the first value.
        if (Peek() == 0xEF) { Take(); Take(); Take(); }
    }

    public void Dispose()
    {
        _stream.Dispose();
        // The skimmer owns the stream. Disposing it closes the stream and gives the buffer back to
        // the pool.
        ArrayPool<byte>.Shared.Return(_buffer);
    }

    private bool Fill()
    {
        // Fill starts the buffer over and drops whatever was in it. It is only reached once every
        // buffered byte has been consumed.
        _at = 0;
        _end = _stream.Read(_buffer, 0, _buffer.Length);
        return _end > 0;
    }

    private int Peek()
    {
        // At the end of the stream this gives -1, which matches no byte, so the scanning loops
        // stop instead of throwing.
        if (_at >= _end && !Fill()) return -1;
        return _buffer[_at];
    }

    private byte Take()
    {
        if (_at >= _end && !Fill()) throw new EndOfStreamException("The board file ends in the middle of a value.");
        return _buffer[_at++];
    }

    private void SkipSpace()
    {
        while (Peek() is 0x20 or (byte)'\n' or (byte)'\r' or (byte)'\t') _at++;
    }

    /// <summary>
    /// Throws when the file has anything but <paramref name="wanted"/> at this point.
    /// </summary>
    private void Expect(char wanted)
    {
        SkipSpace();
        var at = Take();
        if (at != wanted)
            throw new InvalidDataException($"Expected '{wanted}' in the board file and found '{(char)at}'.");
    }

    public void BeginObject() => Expect('{');
    public void BeginArray() => Expect('[');

    /// <returns>True while there is a member left to read; <paramref name="key"/> names it.</returns>
    public bool NextKey(out string key)
    {
        key = "";
        SkipSpace();
        // A comma before a member is taken if present but is not required.
        if (Peek() == ',') { _at++; SkipSpace(); }
        if (Peek() == '}') { _at++; return false; }
        Expect('"');
        // Keys are cut to 256 characters.
        key = Text(256);
        Expect(':');
        return true;
    }

    /// <returns>True while there is an element left to read.</returns>
    public bool NextElement()
    {
        SkipSpace();
        if (Peek() == ',') { _at++; SkipSpace(); }
        if (Peek() == ']') { _at++; return false; }
        return true;
    }

    /// <summary>
    /// Moves past whatever value comes next — scalar, string or nested container.
    /// </summary>
    /// <returns>Whether there was a value there at all; an empty string, an empty array
    /// and null come back false.</returns>
    public bool SkipValue()
    {
        SkipSpace();
        switch (Peek())
        {
            case (byte)'"':
                _at++;
                long length = 0;
                // This counts unescaped UTF-8 bytes. Only whether the count is zero matters.
                String(piece => length += piece.Length);
                return length > 0;
            case (byte)'{':
                _at++;
                // An object counts as a value even when it has no members.
                while (NextKey(out _))
                    SkipValue();
                return true;
            case (byte)'[':
                _at++;
                var counted = false;
                while (NextElement())
                {
                    SkipValue();
                    counted = true;
                }
                return counted;
        }
        return Scalar() != "null";
    }

    public double? ReadNumber()
    {
        SkipSpace();
        // A string, array or object is read past whole so the reader stays in step. A quoted
        // number is not parsed.
        if (Peek() is (byte)'"' or (byte)'[' or (byte)'{')
        {
            SkipValue();
            return null;
        }
        // The invariant culture makes "1.5" parse the same whatever the user's locale. A word such
        // as true or null comes back null.
        return double.TryParse(Scalar(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    /// <summary>
    /// Reads a string that is expected to be short; a longer one comes back cut to
    /// <paramref name="most"/> characters, and a value that is not a string is skipped.
    /// </summary>
    public string? ReadSmallString(int most = 1024)
    {
        SkipSpace();
        if (Peek() != '"')
        {
            SkipValue();
            return null;
        }
        _at++;
        return Text(most);
    }

    /// <summary>
    /// Reads a base64 payload a piece at a time, so the largest board does not have to
    /// be lifted out of the file beside its decoded form. <paramref name="target"/> gets
    /// the decoded bytes only while the payload is a well-formed data URI within the limit.
    /// </summary>
    public bool ReadDataUri(Stream target, long most, out string kind)
    {
        kind = "";
        SkipSpace();
        if (Peek() != '"')
        {
            SkipValue();
            return false;
        }
        _at++;
        var header = new StringBuilder();
        var pending = ArrayPool<byte>.Shared.Rent(1 << 16);
        var decoded = ArrayPool<byte>.Shared.Rent(1 << 16);
        try
        {
            int held;
            long written;
            bool inData, sound;

            void Flush(bool final)
            {
                // A non-final call holds back the last four characters, since padding is only
                // accepted on the final call and the text may end with them.
                var status = Base64.DecodeFromUtf8(pending.AsSpan(0, final ? held : held - 4), decoded, out var consumed, out var count, final);
                // NeedMoreData is expected while more text is coming, because a partial
                // four-character group waits for the next piece. Any other status, or any failure
                // on the final call, spoils the payload.
                if (status is not OperationStatus.Done && (final || status is not OperationStatus.NeedMoreData))
                    sound = false;   // not one of the plain pieces a data URI is made of
                // The count keeps growing past the limit even after writing stops, so an oversized
                // payload is still reported as failed.
                written += count;
                if (sound && written <= most) target.Write(decoded, 0, count);
                // The undecoded tail, fewer than eight characters, moves to the front of
                // the buffer to join the next piece.
                pending.AsSpan(consumed, held - consumed).CopyTo(pending);
                held -= consumed;
            }

            held = 0;
            written = 0;
            inData = false;
            sound = true;
            String(piece =>
            {
                if (!inData)
                {
                    var comma = piece.IndexOf((byte)',');
                    var chunk = comma < 0 ? piece : piece[..comma];
                    // Only the text before the first comma is kept as the header, and only while
                    // it is under 200 characters.
                    if (header.Length < 200)
                        header.Append(Encoding.ASCII.GetString(chunk[..Math.Min(chunk.Length, 200)]));
                    if (comma < 0) return;   // the piece was nothing but header text
                    inData = true;
                    // The header must start with "data:". Otherwise decoding stops, though the
                    // rest of the string is still read past.
                    sound = header.ToString().StartsWith("data:", StringComparison.Ordinal);
                    piece = piece[(comma + 1)..];
                }
                while (!piece.IsEmpty && sound)
                {
                    // Sixty thousand characters decode to forty-five thousand bytes, which
                    // fits the decoded buffer.
                    var take = Math.Min(piece.Length, 60_000 - held);
                    piece[..take].CopyTo(pending.AsSpan(held));
                    held += take;
                    piece = piece[take..];
                    // Flushing within four characters of the 60,000 cap drains pending down to a
                    // few held-back characters, so the next pass has room to take more.
                    if (held >= 59_996)
                        Flush(false);
                }
            });
            // The final flush demands complete groups, padding included.
            if (sound && held > 0)
                Flush(true);
            kind = header.ToString();
            // An empty payload counts as a failure. Bytes already written to the target stay
            // there, and only this result says whether they can be used.
            return inData && sound && written > 0 && written <= most;
        }
        finally
        {
            // Both buffers go back to the pool even when the string ends early and String throws.
            ArrayPool<byte>.Shared.Return(pending);
            ArrayPool<byte>.Shared.Return(decoded);
        }
    }

    /// <summary>
    /// The whole string when it is short, the start of it when it is not.
    /// </summary>
    private string Text(int most)
    {
        var bytes = new ArrayBufferWriter<byte>();
        String(piece =>
        {
            // Any one character takes at most four bytes, so stopping at four times the
            // wanted count always keeps enough for that count of characters.
            var room = most * 4 - bytes.WrittenCount;
            if (room > 0) bytes.Write(piece[..Math.Min(piece.Length, room)]);
        });
        var text = Encoding.UTF8.GetString(bytes.WrittenSpan);
        // Any character cut in half at the byte cap falls after the first most characters, so this
        // trim removes it.
        return text.Length <= most ? text : text[..most];
    }

    private string Scalar()
    {
        var builder = new StringBuilder();
        while (Peek() is >= 0 and not ((byte)' ' or (byte)'\n' or (byte)'\r' or (byte)'\t'
            or (byte)',' or (byte)']' or (byte)'}'))
        {
            // Bytes are widened one by one, which only reads ASCII scalars as intended.
            builder.Append((char)Take());
        }
        return builder.ToString();
    }

    /// <summary>
    /// Hands over the contents of the next string, one span at a time. The string object
    /// itself is never built, so however long the string is it passes through one small
    /// buffer, which is what keeps a large base64 payload off the large object heap.
    /// </summary>
    internal delegate void Piece(ReadOnlySpan<byte> bytes);

    /// <summary>
    /// The opening quote has already been taken by the caller. Each span points into the read
    /// buffer and is overwritten by the next Fill, so a callback must not keep it.
    /// </summary>
    private void String(Piece piece)
    {
        // Four bytes is the longest UTF-8 encoding of a single character.
        Span<byte> escaped = stackalloc byte[4];
        while (true)
        {
            if (_at >= _end && !Fill())
                throw new EndOfStreamException("The board file ends in the middle of a string.");
            var rest = _buffer.AsSpan(_at, _end - _at);
            var next = rest.IndexOfAny((byte)'"', (byte)'\\');
            if (next < 0)
            {
                piece(rest);
                _at = _end;
                continue;
            }
            if (next > 0) piece(rest[..next]);
            _at += next + 1;
            if (rest[next] == '"') return;

            var mark = Take();
            if (mark != 'u')
            {
                // Any other escaped character stands for itself, which covers \", \\ and \/.
                escaped[0] = mark switch { (byte)'n' => (byte)'\n', (byte)'r' => (byte)'\r', (byte)'t' => (byte)'\t', (byte)'b' => (byte)'\b', (byte)'f' => (byte)'\f', _ => mark };
                piece(escaped[..1]);
                continue;
            }

            var unit = Hex4();
            // A lone surrogate, high or low, comes out as U+FFFD.
            Rune rune = new('�');
            if (char.IsHighSurrogate((char)unit))
            {
                if (Peek() == '\\') { _at++; if (Take() == 'u') { var low = Hex4(); if (char.IsLowSurrogate((char)low)) rune = new Rune((char)unit, (char)low); } }
            }
            else if (!char.IsLowSurrogate((char)unit))
                rune = new Rune((char)unit);
            piece(escaped[..rune.EncodeToUtf8(escaped)]);
        }
    }

    private int Hex4()
    {
        var value = 0;
        for (var index = 0; index < 4; index++)
        {
            var digit = Take();
            var shifted = value * 16;
            // Four digits give at most 0xFFFF; for example, "00e9" gives 233.
            value = shifted + digit switch
            {
                >= (byte)'0' and <= (byte)'9' => digit - '0',
                >= (byte)'a' and <= (byte)'f' => digit - 'a' + 10,
                >= (byte)'A' and <= (byte)'F' => digit - 'A' + 10,
                _ => throw new InvalidDataException("A \\u escape in the board file is not four hex digits.")
            };
        }
        return value;
    }
}
