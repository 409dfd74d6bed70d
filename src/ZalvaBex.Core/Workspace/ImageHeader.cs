/*
 * Reads image pixel dimensions from a file's leading bytes without decoding the image, and scales
 * a size to fit a box. TryReadSize reads at most MaxProbeBytes and passes the buffer to TryParse.
 * TryParse checks formats in a fixed order (PNG, GIF, BMP, WebP, JPEG) and returns null for
 * unknown data or non-positive sizes. Fit turns a parsed size into display dimensions.
 */
using System.Buffers.Binary;
using System.Text;

namespace ZalvaBex.Workspace;

/// <summary>附件卡图片预览所需的只读头部解析。旧版曾在构造预览卡时用
/// `System.Drawing.Image.FromFile` 读真实宽高：Drawing 在 .NET 10 已标过时、
/// Linux 不可用，且每次续讲重建附件卡都会做一次整图解码。
/// 这里只读文件头几十字节（PNG / JPEG / WebP / GIF / BMP），失败统一返回
/// null——调用方继续走原有的 1:1 正方形兜底（行为即旧 try/catch 失败分支）。</summary>
public static class ImageHeader
{
    /// <summary>
    /// Caps memory for large files; a JPEG whose frame marker lies beyond 512 KiB is not found and
    /// yields null.
    /// </summary>
    private const int MaxProbeBytes = 512 * 1024;

    /// <summary>按扩展名无关的文件头探测；任何 IO / 解析失败返回 null。</summary>
    public static (int W, int H)? TryReadSize(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // An empty file gives a zero-length buffer, which TryParse rejects with null.
            var buf = new byte[(int)Math.Min(fs.Length, MaxProbeBytes)];
            fs.ReadExactly(buf, 0, buf.Length);
            return TryParse(buf);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Each branch checks a minimum length before reading at fixed offsets, so short buffers fall
    /// through to null.
    /// </summary>
    public static (int W, int H)? TryParse(ReadOnlySpan<byte> b)
    {
        // PNG：IHDR 固定在 8+8(长度+类型)+8(宽高) 处，大端
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
            return Valid(BinaryPrimitives.ReadInt32BigEndian(b[16..]), BinaryPrimitives.ReadInt32BigEndian(b[20..]));

        // GIF：逻辑屏幕描述符 6..10，小端
        if (b.Length >= 10 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46)
            return Valid(BinaryPrimitives.ReadUInt16LittleEndian(b[6..]), BinaryPrimitives.ReadUInt16LittleEndian(b[8..]));

        // BMP：bfType 'BM'、BITMAPINFOHEADER，biHeight 可为负（自顶向下）
        if (b.Length >= 26 && b[0] == 0x42 && b[1] == 0x4D)
            return Valid(BinaryPrimitives.ReadInt32LittleEndian(b[18..]),
                         Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(b[22..])));

        // WebP：RIFF....WEBP 后按块类型解析
        if (b.Length >= 30 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
            && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50)
        {
            // The four bytes after the form type name the first chunk and choose which layout to
            // decode.
            string chunk = Encoding.ASCII.GetString(b.Slice(12, 4));
            // Trace for VP8L: with b[21]=0xFF and b[22]=0x00, the width is 1 + 255 = 256. Unknown
            // chunk names return null.
            return chunk switch
            {
                // VP8 (lossy)：帧头 sync 0x9D012A 后 14-bit 宽高（低 14 位字段）
                "VP8 " => Valid(BinaryPrimitives.ReadUInt16LittleEndian(b[26..]) & 0x3FFF,
                                BinaryPrimitives.ReadUInt16LittleEndian(b[28..]) & 0x3FFF),
                // VP8L (lossless)：签名 0x2F，之后打包的 (width-1)、(height-1) 各 14 位
                "VP8L" => Valid(1 + (b[21] | ((b[22] & 0x3F) << 8)),
                                1 + ((b[22] >> 6) | (b[23] << 2) | ((b[24] & 0x0F) << 10))),
                // VP8X (extended)：24-bit LE (宽-1, 高-1)
                "VP8X" => Valid(1 + (b[24] | (b[25] << 8) | (b[26] << 16)),
                                1 + (b[27] | (b[28] << 8) | (b[29] << 16))),
                _ => null,
            };
        }

        // JPEG：扫描 SOF 帧（C0-CF，排除 DHT/JPG/DAC）；SOF 宽高在块内偏移 5(高)/7(宽)，大端
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
        {
            int i = 2;
            // The i + 9 bound keeps the length field and the SOF fields at i+5 through i+8 inside
            // the buffer.
            while (i + 9 < b.Length)
            {
                if (b[i] != 0xFF) { i++; continue; }       // 对齐到下一个标记起点
                byte marker = b[i + 1];
                if (marker == 0x01 || marker == 0xD8 || (marker >= 0xD0 && marker <= 0xD7)) // TEM/SOI/RST 无长度
                { i += 2; continue; }
                if (marker == 0xFF) { i++; continue; }      // 填充字节
                ushort segLen = BinaryPrimitives.ReadUInt16BigEndian(b[(i + 2)..]);
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                // Height sits before width in the segment, hence the offsets 7 and 5 in W,H order.
                if (sof)
                    return Valid(BinaryPrimitives.ReadUInt16BigEndian(b[(i + 7)..]),
                                 BinaryPrimitives.ReadUInt16BigEndian(b[(i + 5)..]));
                // For example, a marker at 2 with segLen 16 moves i to 20. A truncated buffer ends
                // the loop and returns null.
                i += 2 + segLen;                            // 跳过整块（段长含自身两字节）
            }
        }

        return null;
    }

    /// <summary>
    /// A zero or negative side means the header was not usable.
    /// </summary>
    private static (int W, int H)? Valid(int w, int h) => (w > 0 && h > 0) ? (w, h) : null;

    /// <summary>等比缩放使之装进 maxWidth × maxHeight（默认只缩小不放大），返回实际尺寸。</summary>
    public static (double Width, double Height) Fit((int W, int H) size, double maxWidth, double maxHeight,
        bool upscale = false)
    {
        // The smaller ratio keeps the aspect. Trace: 1600×900 into 800×800 gives scale min(0.5,
        // 0.889) = 0.5, so 800×450. Without upscale, 200×100 stays 200×100.
        double scale = Math.Min(maxWidth / size.W, maxHeight / size.H);
        if (!upscale) scale = Math.Min(1d, scale);
        return (size.W * scale, size.H * scale);
    }
}
