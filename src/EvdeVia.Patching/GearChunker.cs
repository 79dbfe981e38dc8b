namespace EvdeVia.Patching;

/// <summary>Content-defined blocks: a gear rolling hash cuts where its top 20 bits are zero, so an
/// edit moves only the cuts near it. Every block but the last is at least <see cref="MinSize"/>.</summary>
public static class GearChunker
{
    public const int MinSize = 256 * 1024;
    public const int MaxSize = 4 * 1024 * 1024;
    /// <summary>
    /// The top 20 of 64 bits must be zero, which gives on average about one cut per MiB of hashed
    /// bytes.
    /// </summary>
    private const ulong Mask = 0xFFFFF00000000000UL;
    private static readonly ulong[] Gear = CreateTable();

    public static async Task ChunkAsync(Stream stream, Func<ReadOnlyMemory<byte>, Task> onChunk, CancellationToken token = default)
    {
        var buffer = new byte[MaxSize];
        int filled = 0;
        while (true)
        {
            int read;
            // Fills the buffer until it is full or the stream ends, so a block never exceeds
            // MaxSize.
            while (filled < MaxSize && (read = await stream.ReadAsync(buffer.AsMemory(filled), token)) > 0)
                filled += read;
            if (filled == 0) return;
            int cut = FindCut(buffer.AsSpan(0, filled));
            // The memory is only valid during the callback, because the next step shifts the
            // remaining bytes over it.
            await onChunk(buffer.AsMemory(0, cut));
            Buffer.BlockCopy(buffer, cut, buffer, 0, filled - cut);
            filled -= cut;
        }
    }

    private static int FindCut(ReadOnlySpan<byte> data)
    {
        ulong hash = 0;
        // Hashing starts at MinSize with a fresh hash, so a cut depends only on bytes after the
        // previous cut.
        for (int i = MinSize; i < data.Length; i++)
        {
            hash = (hash << 1) + Gear[data[i]];
            if ((hash & Mask) == 0) return i + 1;
        }
        // No cut found: the block is the whole span, either MaxSize bytes or the stream's tail.
        return data.Length;
    }

    private static ulong[] CreateTable()
    {
        var table = new ulong[256];
        ulong state = 0x45766465566961UL; // fixed seed: the cut points are part of the store format
        for (int i = 0; i < table.Length; i++)
        {
            // These are SplitMix64 steps, so the table is the same on every run.
            ulong z = state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            table[i] = z ^ (z >> 31);
        }
        return table;
    }
}
