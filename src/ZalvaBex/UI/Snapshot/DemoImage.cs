/*
 * Writes an 8-bit RGB PNG of a smooth gradient with a soft bright spot. WritePng builds raw
 * scanlines, zlib-compresses them, and emits the signature and the IHDR, IDAT and IEND chunks
 * through Chunk, which frames each one and appends a Crc32 checksum.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace ZalvaBex.UI.Snapshot;

/// <summary>Tiny PNG writer for the media preview scenario.</summary>
public static partial class DemoImage
{
    public static void WritePng(string path, int width, int height, bool warm)
    {
        // Each row is one filter byte plus three bytes per pixel, so a 640×360 image gives
        // 1921-byte rows.
        byte[] raw = new byte[(width * 3 + 1) * height];
        for (int y = 0; y < height; y++)
        {
            int rowStart = y * (width * 3 + 1);
            raw[rowStart] = 0;
            for (int x = 0; x < width; x++)
            {
                double u = (double)x / width, v = (double)y / height;
                // The value is 1 at unit coordinates (0.5, 0.42) and falls to about 0.02 at the
                // top-left corner.
                double glow = Math.Exp(-(((u - 0.5) * (u - 0.5)) + ((v - 0.42) * (v - 0.42))) * 9);
                int i = rowStart + 1 + x * 3;
                raw[i] = (byte)Math.Clamp((warm ? 40.0 + 200 * glow : 20 + 60 * v) + 30 * u, 0, 255);
                raw[i + 1] = (byte)Math.Clamp((warm ? 30.0 + 120 * glow : 40 + 110 * glow) + 20 * v, 0, 255);
                raw[i + 2] = (byte)Math.Clamp((warm ? 60.0 + 60 * v : 90 + 150 * glow) + 10 * u, 0, 255);
            }
        }

        using var file = File.Create(path);
        file.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        byte[] header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bit depth
        header[9] = 2; // colour type: truecolour
        // Bytes 10 to 12 stay zero, which means the default compression and filter methods and no
        // interlacing.
        Chunk(file, "IHDR", header);

        using var compressed = new MemoryStream();
        // The zlib stream is disposed before ToArray so its final block is flushed, and leaveOpen
        // keeps the MemoryStream readable afterwards.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
            zlib.Write(raw);
        Chunk(file, "IDAT", compressed.ToArray());
        Chunk(file, "IEND", []);
    }

    private static void Chunk(Stream file, string type, byte[] data)
    {
        // A PNG chunk: big-endian data length, then type and data, then the CRC of type and data.
        byte[] length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        file.Write(length);
        byte[] typed = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
        file.Write(typed);
        byte[] crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(typed));
        file.Write(crc);
    }

    private static uint Crc32(byte[] bytes)
    {
        // This is bitwise CRC-32 as PNG uses it: the register starts as all ones, shifts
        // reflected, and is inverted at the end.
        uint c = 0xFFFFFFFFu;
        foreach (byte b in bytes)
        {
            c ^= b;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}
