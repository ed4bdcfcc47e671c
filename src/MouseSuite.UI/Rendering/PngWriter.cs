/*
 * Converts a buffer of premultiplied BGRA pixels into a PNG file. Write first builds the raw
 * scanlines in memory, each with a leading filter byte followed by unpremultiplied RGBA pixels,
 * then zlib-compresses them into a second stream, and only then creates the output file.
 * WriteChunk frames each piece with a big-endian length from WriteUInt32 and a CRC-32 from Crc32,
 * which reads the shared lookup table.
 */
using System.IO.Compression;

namespace MouseSuite.UI.Rendering;

/// <summary>
/// Writes 8-bit RGBA pixels as a PNG file: the signature, IHDR, one zlib-compressed IDAT and IEND,
/// each chunk with its CRC-32, as the PNG format requires.
/// </summary>
internal static class PngWriter
{
    /// <summary>
    /// Table-driven CRC-32 using PNG's reflected polynomial, with one entry for each byte value.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256)
        .Select(n =>
        {
            var c = (uint)n;
            for (var k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }

            return c;
        })
        .ToArray();

    /// <summary>Writes <paramref name="bgra"/>, premultiplied BGRA rows as WinUI renders them, as a PNG.</summary>
    public static void Write(string path, byte[] bgra, int width, int height)
    {
        using var raw = new MemoryStream();
        for (var y = 0; y < height; y++)
        {
            // Each row starts with filter type 0 (none).
            raw.WriteByte(0);
            for (var x = 0; x < width; x++)
            {
                // For example, with width 10 the pixel at x 3, y 2 starts at byte 92, so B, G, R
                // and A sit at bytes 92 to 95.
                var i = ((y * width) + x) * 4;
                var alpha = bgra[i + 3];
                raw.WriteByte(Unpremultiply(bgra[i + 2], alpha));
                raw.WriteByte(Unpremultiply(bgra[i + 1], alpha));
                raw.WriteByte(Unpremultiply(bgra[i], alpha));
                raw.WriteByte(alpha);
            }
        }

        using var compressed = new MemoryStream();
        // The zlib stream must be disposed before compressed is read so that it flushes. leaveOpen
        // keeps compressed usable afterwards.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            // Writing left the position at the end, so it is reset before copying.
            raw.Position = 0;
            raw.CopyTo(zlib);
        }

        using var file = File.Create(path);
        file.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        WriteUInt32(header, 0, (uint)width);
        WriteUInt32(header, 4, (uint)height);
        header[8] = 8; // bit depth
        header[9] = 6; // colour type: RGBA
        WriteChunk(file, "IHDR", header);
        WriteChunk(file, "IDAT", compressed.ToArray());
        WriteChunk(file, "IEND", []);
    }

    /// <summary>
    /// For example, value 64 with alpha 128 gives 127. The Min clamps values above alpha, and zero
    /// alpha yields 0.
    /// </summary>
    private static byte Unpremultiply(byte value, byte alpha) => alpha == 0 ? (byte)0 : (byte)Math.Min(255, value * 255 / alpha);

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        // The CRC covers the type and the data, not the length.
        var chunk = new byte[4 + data.Length];
        for (var i = 0; i < 4; i++)
        {
            chunk[i] = (byte)type[i];
        }

        data.CopyTo(chunk, 4);
        var length = new byte[4];
        WriteUInt32(length, 0, (uint)data.Length);
        var crc = new byte[4];
        WriteUInt32(crc, 0, Crc32(chunk));
        stream.Write(length);
        stream.Write(chunk);
        stream.Write(crc);
    }

    private static uint Crc32(byte[] bytes)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        }

        return c ^ 0xFFFFFFFFu;
    }

    private static void WriteUInt32(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }
}
