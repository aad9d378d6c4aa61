using System.Buffers.Binary;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Briraria.Platform.Storage.ValueConversion;

/// <summary>
/// Stores an 8-byte value (PostgreSQL xid/oid columns) as a number, most significant byte first.
/// </summary>
public class BytesToLongConverter : ValueConverter<byte[], long>
{
    public BytesToLongConverter()
        : base(
            v => BinaryPrimitives.ReadInt64BigEndian(v),
            v => ToBytes(v))
    {
    }

    private static byte[] ToBytes(long value)
    {
        // For example, 1 becomes 00 00 00 00 00 00 00 01.
        var bytes = new byte[sizeof(long)];
        BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        return bytes;
    }
}
