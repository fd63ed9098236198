// Stand-in for SQL Server on this machine (not SQL Server): byte buffers of the TDS front end
// (TdsBuffer builds an outgoing message, TdsReader walks an incoming one; little-endian unless named BE).
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn.Tds;

internal sealed class TdsBuffer
{
    byte[] buf = new byte[4096];
    readonly List<int> breaks = new();
    int packetStart;
    public int Length { get; private set; }
    public ReadOnlySpan<byte> Data => buf.AsSpan(0, Length);
    /// <summary>Message bytes per packet (negotiated packet size minus the 8-byte header).</summary>
    public int PacketData { get; set; } = 4096 - 8;

    /// <summary>Bytes left in the packet the next byte will go to.</summary>
    public int SpaceInPacket()
    {
        while (Length - packetStart >= PacketData) packetStart += PacketData;
        return PacketData - (Length - packetStart);
    }

    /// <summary>Ends the current packet early here (SQL Server keeps each PLP chunk within one packet,
    /// and SqlClient misreads chunks that straddle packets).</summary>
    public void BreakPacket()
    {
        if (Length == packetStart || SpaceInPacket() == PacketData) return;
        breaks.Add(Length);
        packetStart = Length;
    }

    /// <summary>The packets of the message: full packets, cut short where BreakPacket was called.</summary>
    public IEnumerable<(int Start, int Count)> Packets()
    {
        int start = 0, b = 0;
        do
        {
            int end = Math.Min(start + PacketData, Length);
            while (b < breaks.Count && breaks[b] <= start) b++;
            if (b < breaks.Count && breaks[b] < end) end = breaks[b];
            yield return (start, end - start);
            start = end;
        } while (start < Length);
    }

    Span<byte> Take(int n)
    {
        if (Length + n > buf.Length) Array.Resize(ref buf, Math.Max(buf.Length * 2, Length + n));
        var s = buf.AsSpan(Length, n);
        Length += n;
        return s;
    }

    public void Clear() { Length = 0; packetStart = 0; breaks.Clear(); }
    public void Truncate(int length)
    {
        Length = length;
        breaks.RemoveAll(b => b > length);
        packetStart = breaks.Count > 0 ? breaks[^1] : 0;
    }
    public void Remove(int at, int count) { buf.AsSpan(at + count, Length - at - count).CopyTo(buf.AsSpan(at)); Length -= count; }
    public void U8(int v) => Take(1)[0] = (byte)v;
    public void U16(int v) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), (ushort)v);
    public void U16BE(int v) => BinaryPrimitives.WriteUInt16BigEndian(Take(2), (ushort)v);
    public void I32(int v) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), v);
    public void U32(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), v);
    public void I64(long v) => BinaryPrimitives.WriteInt64LittleEndian(Take(8), v);
    public void F32(float v) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), v);
    public void F64(double v) => BinaryPrimitives.WriteDoubleLittleEndian(Take(8), v);
    public void Bytes(ReadOnlySpan<byte> b) => b.CopyTo(Take(b.Length));
    public void Utf16(string s) => Encoding.Unicode.GetBytes(s, Take(s.Length * 2));
    public void BVarChar(string? s) { s = Clip(s, 255); U8(s.Length); Utf16(s); }
    public void UsVarChar(string? s) { s = Clip(s, 65535); U16(s.Length); Utf16(s); }
    public void PatchU16(int at, int v) => BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(at, 2), (ushort)v);
    static string Clip(string? s, int max) => s is null ? "" : s.Length <= max ? s : s[..max];
}

internal sealed class TdsReader(byte[] data, int pos = 0)
{
    public int Pos = pos;
    public bool More => Pos < data.Length;
    public int Remaining => data.Length - Pos;

    ReadOnlySpan<byte> Take(int n)
    {
        if (n < 0 || Pos + n > data.Length) throw new InvalidDataException("TDS message is truncated.");
        var s = data.AsSpan(Pos, n);
        Pos += n;
        return s;
    }

    public byte Peek() => Pos < data.Length ? data[Pos] : throw new InvalidDataException("TDS message is truncated.");
    public byte U8() => Take(1)[0];
    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public long I64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    public ulong U64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public float F32() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
    public double F64() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
    public byte[] Bytes(int n) => Take(n).ToArray();
    public ReadOnlySpan<byte> Span(int n) => Take(n);
    public void Skip(int n) => Take(n);
    public string Utf16(int chars) => Encoding.Unicode.GetString(Take(chars * 2));
    public string BVarChar() => Utf16(U8());
    public string UsVarChar() => Utf16(U16());

    /// <summary>Skips ALL_HEADERS (transaction descriptor, notifications, trace activity) and returns
    /// the transaction descriptor if one was sent.</summary>
    public long AllHeaders()
    {
        long descriptor = 0;
        int start = Pos, total = (int)U32();
        if (total < 4 || start + total > data.Length) throw new InvalidDataException("Bad ALL_HEADERS.");
        while (Pos < start + total)
        {
            int at = Pos, len = (int)U32(), type = U16();
            if (type == 2) descriptor = I64();
            if (len < 6) break;
            Pos = at + len;
        }
        Pos = start + total;
        return descriptor;
    }
}
