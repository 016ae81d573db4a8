using System;
using System.Buffers;
using System.Linq;
using System.Text;

namespace TorroZo.PayloadKeyBoundary;

/// <summary>
/// RFC 8949 §4.2.1 deterministic CBOR encoder for the exact data model the
/// PKB proof binding requires (Section 9.10): unsigned and negative integers,
/// byte strings, text strings, arrays, null, and false/true.
/// </summary>
/// <remarks>
/// Deterministic encoding rules enforced (RFC 8949 §4.2.1):
/// <list type="bullet">
/// <item>All extended integers use the smallest possible representation
/// (preferred / shortest-form encoding).</item>
/// <item>Map key ordering and indefinite-length forms do not exist in this data
/// model.</item>
/// <item>Floating point is not part of this data model and is never emitted.</item>
/// </list>
/// </remarks>
internal static class PkbCanonicalCbor
{
    // Major types (RFC 8949 §3).
    private const byte MajorUnsigned = 0x00;
    /// <summary>
    /// The low five bits of each initial byte are left clear for the additional info, so major type
    /// n is n shifted left by five.
    /// </summary>
    private const byte MajorNegative = 0x20;
    private const byte MajorBytes = 0x40;
    private const byte MajorText = 0x60;
    private const byte MajorArray = 0x80;
    private const byte MajorSimple = 0xE0;

    /// <summary>
    /// Maximum nesting depth the canonical parser accepts. The bound denies
    /// pathological or malicious nesting.
    /// </summary>
    internal const int MaxDepth = 8;

    /// <summary>Encodes a signed 64-bit integer in its shortest form.</summary>
    internal static byte[] EncodeInteger(long value)
    {
        // Nine bytes is the largest head: one initial byte plus an eight-byte argument.
        var writer = new ArrayBufferWriter<byte>(9);
        if (value >= 0)
        {
            // Zero and positive values use major type 0, so 23 encodes as the single byte 0x17 and
            // 24 as 0x18 0x18.
            WriteTypeAndLength(writer, MajorUnsigned, unchecked((ulong)value));
        }
        else
        {
            // A negative integer n is encoded as CBOR major type 1 carrying
            // |n| - 1 (RFC 8949 §3.1); -1 - value never overflows for long.
            WriteTypeAndLength(writer, MajorNegative, unchecked((ulong)(-1L - value)));
        }

        // Returns a fresh array, so callers can keep or concatenate it without sharing the
        // writer's buffer.
        return writer.WrittenSpan.ToArray();
    }

    /// <summary>Encodes a definite-length byte string in its shortest form.</summary>
    internal static byte[] EncodeBytes(ReadOnlySpan<byte> value)
    {
        // Capacity covers the payload plus the largest possible head, so the writer never needs to
        // grow.
        var writer = new ArrayBufferWriter<byte>(value.Length + 9);
        WriteTypeAndLength(writer, MajorBytes, unchecked((ulong)value.Length));
        writer.Write(value);
        return writer.WrittenSpan.ToArray();
    }

    /// <summary>Encodes a definite-length text string (UTF-8) in its shortest form.</summary>
    internal static byte[] EncodeText(string value)
    {
        // Null text is denied rather than encoded as an empty string, which would be a different
        // and valid value.
        if (value is null)
        {
            throw new PayloadKeyDeniedException();
        }

        // The head carries the UTF-8 byte count, not the char count: "é" is one char but encodes
        // with length 2.
        byte[] utf8 = Encoding.UTF8.GetBytes(value);
        var writer = new ArrayBufferWriter<byte>(utf8.Length + 9);
        WriteTypeAndLength(writer, MajorText, unchecked((ulong)utf8.Length));
        writer.Write(utf8);
        return writer.WrittenSpan.ToArray();
    }

    /// <summary>The CBOR null simple value, major 7 additional 22.</summary>
    internal static byte[] EncodeNull()
    {
        // 0xE0 | 0x16 gives the single byte 0xF6.
        return [MajorSimple | 0x16];
    }

    /// <summary>The CBOR false/true simple values, major 7 additional 20/21.</summary>
    internal static byte[] EncodeBoolean(bool value)
    {
        // false encodes as 0xF4 and true as 0xF5.
        return [(byte)(MajorSimple | (value ? 0x15 : 0x14))];
    }

    /// <summary>Encodes a definite-length array whose items are already canonical.</summary>
    internal static byte[] EncodeArray(params byte[][] encodedItems)
    {
        if (encodedItems is null)
        {
            throw new PayloadKeyDeniedException();
        }

        // The initial capacity is only a hint; the writer grows as items are appended.
        var writer = new ArrayBufferWriter<byte>(encodedItems.Length + 1);
        WriteTypeAndLength(writer, MajorArray, unchecked((ulong)encodedItems.Length));
        // Items are appended exactly as given, so the result is canonical only when each item
        // already is.
        foreach (byte[] item in encodedItems)
        {
            if (item is null)
            {
                throw new PayloadKeyDeniedException();
            }

            writer.Write(item);
        }

        return writer.WrittenSpan.ToArray();
    }

    /// <summary>Encodes a decoded value back into its canonical form.</summary>
    internal static byte[] Encode(Value value)
    {
        // Round-trips a parsed value, so re-encoding any output of Parse gives the same bytes it
        // came from.
        return value.Kind switch
        {
            ValueKind.Integer => EncodeInteger(value.Integer),
            ValueKind.ByteString => EncodeBytes(value.Bytes),
            ValueKind.TextString => EncodeText(value.Text),
            ValueKind.Array => EncodeArray(value.Items.Select(Encode).ToArray()),
            ValueKind.Null => EncodeNull(),
            ValueKind.Boolean => EncodeBoolean(value.Boolean),
            _ => throw new PayloadKeyDeniedException()
        };
    }

    /// <summary>
    /// Concatenates canonically encoded field items in fixed declaration order,
    /// producing the proof binding (Section 9.10.R, Rule B-3).
    /// </summary>
    internal static byte[] Concat(params ReadOnlyMemory<byte>[] parts)
    {
        // Parts are joined with no separators or length prefixes; each part must therefore be a
        // self-delimiting CBOR item to keep the binding unambiguous.
        var writer = new ArrayBufferWriter<byte>(16);
        foreach (ReadOnlyMemory<byte> part in parts)
        {
            writer.Write(part.Span);
        }

        return writer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Writes the major-type byte plus the shortest possible length/value
    /// encoding (RFC 8949 §4.2.1 / §3).
    /// </summary>
    private static void WriteTypeAndLength(IBufferWriter<byte> buffer, byte major, ulong value)
    {
        // Values 0 to 23 fit in the initial byte itself; each later branch picks the smallest
        // argument width that holds the value.
        if (value < 24)
        {
            buffer.Write([(byte)(major | (byte)value)]);
            return;
        }

        if (value < 0x100)
        {
            buffer.Write([(byte)(major | 24), (byte)value]);
            return;
        }

        if (value < 0x10000)
        {
            // Arguments are written big-endian, as CBOR requires: 0x1234 becomes 0x19 0x12 0x34
            // for an unsigned value.
            var span = new byte[3];
            span[0] = (byte)(major | 25);
            span[1] = (byte)(value >> 8);
            span[2] = (byte)value;
            buffer.Write(span);
            return;
        }

        if (value < 0x100000000UL)
        {
            var span = new byte[5];
            span[0] = (byte)(major | 26);
            span[1] = (byte)(value >> 24);
            span[2] = (byte)(value >> 16);
            span[3] = (byte)(value >> 8);
            span[4] = (byte)value;
            buffer.Write(span);
            return;
        }

        {
            // Anything at or above 2^32 takes the eight-byte form with additional info 27.
            var span = new byte[9];
            span[0] = (byte)(major | 27);
            span[1] = (byte)(value >> 56);
            span[2] = (byte)(value >> 48);
            span[3] = (byte)(value >> 40);
            span[4] = (byte)(value >> 32);
            span[5] = (byte)(value >> 24);
            span[6] = (byte)(value >> 16);
            span[7] = (byte)(value >> 8);
            span[8] = (byte)value;
            buffer.Write(span);
        }
    }

    /// <summary>Decoded scalar/container kinds accepted by the canonical parser.</summary>
    internal enum ValueKind
    {
        Integer,
        ByteString,
        TextString,
        Array,
        Null,
        Boolean,
    }

    /// <summary>
    /// A decoded CBOR value constrained to the PKB data model. Only the kinds
    /// the value objects emit are representable, so decoding a malformed item
    /// can never yield a value the struct wire model could not itself produce.
    /// </summary>
    internal readonly struct Value
    {
        private readonly byte[] _bytes;
        private readonly string _text;
        private readonly Value[] _items;

        /// <summary>
        /// Only the field that matches Kind is set; the other reference fields stay null so that
        /// their accessors deny.
        /// </summary>
        private Value(ValueKind kind, long integer, byte[] bytes, string text, Value[] items, bool boolean)
        {
            Kind = kind;
            Integer = integer;
            _bytes = bytes;
            _text = text;
            _items = items;
            Boolean = boolean;
        }

        internal ValueKind Kind { get; }

        internal long Integer { get; }

        internal bool Boolean { get; }

        /// <summary>
        /// Reading a field that does not match Kind throws instead of returning null.
        /// </summary>
        internal byte[] Bytes => _bytes ?? throw new PayloadKeyDeniedException();

        internal string Text => _text ?? throw new PayloadKeyDeniedException();

        internal Value[] Items => _items ?? throw new PayloadKeyDeniedException();

        internal static Value OfInteger(long value) =>
            new(ValueKind.Integer, value, null, null, null, false);

        internal static Value OfBytes(byte[] value) =>
            new(ValueKind.ByteString, 0, value ?? throw new PayloadKeyDeniedException(), null, null, false);

        internal static Value OfText(string value) =>
            new(ValueKind.TextString, 0, null, value ?? throw new PayloadKeyDeniedException(), null, false);

        internal static Value OfArray(Value[] items) =>
            new(ValueKind.Array, 0, null, null, items ?? throw new PayloadKeyDeniedException(), false);

        internal static Value OfBoolean(bool value) =>
            new(ValueKind.Boolean, 0, null, null, null, value);

        internal static Value Null => new(ValueKind.Null, 0, null, null, null, false);
    }

    /// <summary>
    /// Strict UTF-8 for decoded text strings: ill-formed sequences throw so
    /// invalid UTF-8 is denied like any other non-canonical input rather than
    /// silently U+FFFD-replaced into a wrong-but-valid value.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Decodes exactly one canonical CBOR item and pins the RFC 8949 §4.2.1
    /// deterministic-form rules forward:
    /// <list type="bullet">
    /// <item>shortest-form (preferred) integer and length encodings only —
    /// overlong forms are denied;</item>
    /// <item>floats, tags, and indefinite lengths are not part of the data model
    /// and are denied;</item>
    /// <item>positive integers above <see cref="long.MaxValue"/> are denied
    /// rather than wrapped negative;</item>
    /// <item>text strings must be strict UTF-8, so any value decoded here is one
    /// the encoder could itself have produced.</item>
    /// </list>
    /// </summary>
    internal static Value Parse(ReadOnlyMemory<byte> canonicalBody)
    {
        if (canonicalBody.Length == 0)
        {
            throw new PayloadKeyDeniedException();
        }

        ReadOnlySpan<byte> span = canonicalBody.Span;
        int offset = 0;
        Value value = ParseItem(span, ref offset, depth: 0);
        // Trailing bytes after the single item are denied, so two different bodies can never
        // decode to the same value.
        if (offset != span.Length)
        {
            throw new PayloadKeyDeniedException();
        }

        return value;
    }

    private static Value ParseItem(ReadOnlySpan<byte> body, ref int offset, int depth)
    {
        // Pathological nesting is denied before it can drive unbounded
        // recursion on an untrusted proof body.
        if (depth > MaxDepth)
        {
            throw new PayloadKeyDeniedException();
        }

        if (offset >= body.Length)
        {
            throw new PayloadKeyDeniedException();
        }

        byte initial = body[offset++];
        // The top three bits hold the major type, kept in shifted form so they compare against the
        // Major constants directly.
        byte major = (byte)(initial & 0xE0);
        byte additional = (byte)(initial & 0x1F);

        if (major == MajorUnsigned || major == MajorNegative)
        {
            ulong raw = ReadLength(body, ref offset, additional);
            if (major == MajorUnsigned)
            {
                // Values above long.MaxValue are denied because the cast would wrap them to a
                // negative number.
                if (raw > long.MaxValue)
                {
                    throw new PayloadKeyDeniedException();
                }

                return Value.OfInteger(unchecked((long)raw));
            }

            // A negative integer n is encoded as major type 1 carrying |n| - 1
            // (RFC 8949 §3.1), so decoding reverses that bijection.
            if (raw > long.MaxValue)
            {
                throw new PayloadKeyDeniedException();
            }

            return Value.OfInteger(-1L - unchecked((long)raw));
        }

        if (major == MajorBytes || major == MajorText)
        {
            ulong length = ReadLength(body, ref offset, additional);
            // The comparison is done in ulong, so a huge declared length cannot wrap to a small
            // int before it is checked.
            if (length > (ulong)(body.Length - offset))
            {
                throw new PayloadKeyDeniedException();
            }

            int count = unchecked((int)length);
            ReadOnlySpan<byte> payload = body.Slice(offset, count);
            offset += count;

            if (major == MajorBytes)
            {
                return Value.OfBytes(payload.ToArray());
            }

            string text;
            try
            {
                text = StrictUtf8.GetString(payload);
            }
            catch (DecoderFallbackException)
            {
                throw new PayloadKeyDeniedException();
            }

            // Further text checks happen in PkbValueReader; a rejected string fails the whole
            // parse.
            PkbValueReader.ValidateText(text);
            return Value.OfText(text);
        }

        if (major == MajorArray)
        {
            ulong count = ReadLength(body, ref offset, additional);

            // Denying oversized arrays stops a forged proof body with a bare
            // length prefix from forcing a huge up-front allocation.
            if (count > 512)
            {
                throw new PayloadKeyDeniedException();
            }

            Value[] items = new Value[(int)count];
            for (int i = 0; i < items.Length; i++)
            {
                // The depth grows only through arrays, so at most MaxDepth + 1 array levels can
                // nest.
                items[i] = ParseItem(body, ref offset, depth + 1);
            }

            return Value.OfArray(items);
        }

        if (major == MajorSimple)
        {
            return additional switch
            {
                20 => Value.OfBoolean(false),
                21 => Value.OfBoolean(true),
                22 => Value.Null,

                // Floats, undefined, and other simple values are outside the
                // PKB data model: denied.
                _ => throw new PayloadKeyDeniedException()
            };
        }

        // Major type 6, tags, falls through to this denial.
        throw new PayloadKeyDeniedException();
    }

    /// <summary>
    /// Reads a length/value per §4.2.1 and denies additional-info values the
    /// deterministic form never uses (28, 29, 30, and every indefinite form).
    /// </summary>
    private static ulong ReadLength(ReadOnlySpan<byte> body, ref int offset, byte additional)
    {
        if (additional < 24)
        {
            return additional;
        }

        switch (additional)
        {
            case 24:
            {
                Require(body, offset, 1);
                byte value = body[offset];
                offset += 1;

                // Overlong: a 1-byte extension must carry a value that did not
                // fit the inline additional info.
                if (value < 24)
                {
                    throw new PayloadKeyDeniedException();
                }

                return value;
            }

            case 25:
            {
                Require(body, offset, 2);
                ulong value = ((ulong)body[offset] << 8) | body[offset + 1];
                offset += 2;
                if (value < 0x100)
                {
                    throw new PayloadKeyDeniedException();
                }

                return value;
            }

            case 26:
            {
                Require(body, offset, 4);
                ulong value = ((ulong)body[offset] << 24) | ((ulong)body[offset + 1] << 16)
                    | ((ulong)body[offset + 2] << 8) | body[offset + 3];
                offset += 4;
                if (value < 0x10000)
                {
                    throw new PayloadKeyDeniedException();
                }

                return value;
            }

            case 27:
            {
                Require(body, offset, 8);
                ulong value = ((ulong)body[offset] << 56) | ((ulong)body[offset + 1] << 48)
                    | ((ulong)body[offset + 2] << 40) | ((ulong)body[offset + 3] << 32)
                    | ((ulong)body[offset + 4] << 24) | ((ulong)body[offset + 5] << 16)
                    | ((ulong)body[offset + 6] << 8) | body[offset + 7];
                offset += 8;
                if (value < 0x100000000UL)
                {
                    throw new PayloadKeyDeniedException();
                }

                return value;
            }

            default:
                // 28, 29, 30 are reserved; 31 is the indefinite form Section
                // 9.10 excludes from the proof-bound byte sequence.
                throw new PayloadKeyDeniedException();
        }
    }

    private static void Require(ReadOnlySpan<byte> body, int offset, int count)
    {
        // Written as a subtraction so that offset + count cannot overflow int.
        if (count > body.Length - offset)
        {
            throw new PayloadKeyDeniedException();
        }
    }
}
