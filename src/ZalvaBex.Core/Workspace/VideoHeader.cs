using System.Buffers.Binary;
using System.Text;

namespace ZalvaBex.Workspace;

/// <summary>
/// Reads mp4/MOV dimensions by walking the ISO BMFF box chain for a track
/// header — moov/trak/tkhd. Width/Height are the 16.16 fixed-point fields
/// after the tkhd matrix; a 90° rotation in the matrix swaps them.
///
/// Nothing here gates on the ftyp brand. Every read is bounded, every walk
/// must make forward progress, and any malformed box yields null rather than
/// throwing into the caller.
/// </summary>
public static class VideoHeader
{
    /// <summary>Iteration cap per level — bounds the walk on malformed files.</summary>
    const int MaxBoxesPerLevel = 4096;

    /// <summary>Size of the first track with usable dimensions, or null when the
    /// file is unreadable or holds none.</summary>
    public static (int Width, int Height)? TryReadSize(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return TryRead(fs);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static (int Width, int Height)? TryRead(Stream s)
    {
        // The search runs from position 0 to the stream length, so the stream must be seekable.
        var moov = Find(s, 0, s.Length, "moov");
        if (moov is null) return null;
        (long Start, long End) moovBox = moov.Value;
        long p = moovBox.Start;
        // Only direct children of moov are scanned; a trak without a usable tkhd is skipped and
        // the next trak is tried.
        for (int i = 0; i < MaxBoxesPerLevel; i++)
        {
            var b = Next(s, p, moovBox.End);
            if (b is null) break;
            if (b.Value.Type == "trak"
                && Find(s, b.Value.Start, b.Value.End, "tkhd") is { } tkhd
                && Tkhd(s, tkhd) is { } size)
                return size;
            p = b.Value.End;
        }
        return null;
    }

    static (int, int)? Tkhd(Stream s, (long Start, long End) tkhd)
    {
        // At most 128 bytes are read, which covers the version-1 layout: 52 + 44 = 96 bytes.
        var len = (int)Math.Min(tkhd.End - tkhd.Start, 128);
        if (len < 84) return null; // smallest version-0 tkhd payload
        var buf = new byte[len];
        s.Position = tkhd.Start;
        s.ReadExactly(buf);

        // Offsets count from the payload start, so the version byte is buf[0].
        int off = buf[0] == 1 ? 52 : 40; // matrix start; version 1 has 64-bit times and duration
        if (len < off + 44) return null; // matrix plus width and height
        int matrixA = BinaryPrimitives.ReadInt32BigEndian(buf.AsSpan(off));
        int matrixB = BinaryPrimitives.ReadInt32BigEndian(buf.AsSpan(off + 4));
        uint dW = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(off + 36)) >> 16; // 16.16 fixed-point,
        uint dH = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(off + 40)) >> 16; //   integer part kept

        // Zero or oversized dimensions mean a track without a picture or a malformed box.
        if (dW == 0 || dH == 0 || dW > 32768 || dH > 32768) return null;

        // Matrix a == 0 with b != 0 is a 90° rotation: report the displayed orientation.
        return matrixA == 0 && matrixB != 0 ? ((int)dH, (int)dW) : ((int)dW, (int)dH);
    }

    /// <summary>First child of the given type in (from, to) — bounded walk of its own.</summary>
    static (long Start, long End)? Find(Stream s, long from, long to, string type)
    {
        long p = from;
        for (int i = 0; i < MaxBoxesPerLevel; i++)
        {
            var b = Next(s, p, to);
            if (b is null) break;
            if (b.Value.Type == type) return (b.Value.Start, b.Value.End);
            p = b.Value.End;
        }
        return null;
    }

    /// <summary>Box header at pos: its type, payload start and end (one past its extent); null ends the walk.</summary>
    static (string Type, long Start, long End)? Next(Stream s, long pos, long limit)
    {
        // Eight bytes are needed for the 32-bit size and the type.
        if (pos + 8 > limit) return null;
        Span<byte> h = stackalloc byte[16];
        s.Position = pos;
        s.ReadExactly(h[..8]);
        long size = BinaryPrimitives.ReadUInt32BigEndian(h);
        string type = Encoding.ASCII.GetString(h.Slice(4, 4));
        long start = pos + 8;
        if (size == 1)
        {
            if (pos + 16 > limit) return null;
            s.ReadExactly(h[8..16]);
            // A 64-bit size above long.MaxValue becomes negative after the cast, and the size
            // check below rejects it.
            size = (long)BinaryPrimitives.ReadUInt64BigEndian(h[8..]);
            start = pos + 16;
        }
        else if (size == 0) size = limit - pos; // to EOF — legal only for the last top-level box
        long end = pos + size;
        // A size smaller than the header, such as 4, would put end before start. A size of exactly
        // the header gives an empty box but still advances by the header length.
        if (size < start - pos || end > limit) return null; // size < header would step the walk backward
        // End stays within limit, so child walks never leave the parent box.
        return (type, start, end);
    }
}
