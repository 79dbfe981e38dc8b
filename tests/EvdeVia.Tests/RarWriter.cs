/*
 * Produces a minimal archive for extraction tests. It writes a fixed signature and a main header,
 * then a file header followed by the raw bytes of each file, then an end header. One helper builds
 * every header's seven-byte prefix and seals it with a checksum.
 */
using System.Buffers.Binary;
using System.Text;

namespace EvdeVia.Tests;

/// <summary>Writes a RAR 2.9 archive of stored (uncompressed) files; no rar tool exists here.</summary>
internal static class RarWriter
{
    public static void Write(string path, params (string Name, byte[] Data)[] files)
    {
        using var output = File.Create(path);
        output.Write([0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00]);
        Header(output, 0x73, 0x0000, new byte[6]);
        foreach (var (name, data) in files)
        {
            // Names are stored with backslash separators and encoded as ASCII.
            var nameBytes = Encoding.ASCII.GetBytes(name.Replace('/', '\\'));
            // The fixed file-header fields take 25 bytes, and the name follows them.
            var body = new byte[25 + nameBytes.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(0), (uint)data.Length);  // packed size
            BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(4), (uint)data.Length);  // unpacked size
            body[8] = 2;                                                                  // host: Windows
            BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(9), Crc32(data));
            BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(13), 0x5A210000);       // DOS time, 2025
            body[17] = 20;                                                                // version to extract
            body[18] = 0x30;                                                              // method: store
            BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(19), (ushort)nameBytes.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(21), 0x20);              // archive attribute
            nameBytes.CopyTo(body, 25);
            Header(output, 0x74, 0x8000, body);
            output.Write(data);
        }
        Header(output, 0x7B, 0x4000, []);
    }

    private static void Header(Stream output, byte type, ushort flags, byte[] body)
    {
        // The size written at offset 5 counts the seven prefix bytes plus the body, not the file
        // data that follows.
        var header = new byte[7 + body.Length];
        header[2] = type;
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(3), flags);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(5), (ushort)header.Length);
        body.CopyTo(header, 7);
        // This is written last because the CRC covers everything from the type byte on, including
        // the size field; only its low 16 bits are kept.
        BinaryPrimitives.WriteUInt16LittleEndian(header, (ushort)Crc32(header.AsSpan(2)));
        output.Write(header);
    }

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            // Standard reflected CRC-32: negating the low bit gives an all-ones or all-zero mask,
            // so the polynomial is XORed in only when a 1 bit is shifted out.
            for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
        }
        return ~crc;
    }
}
