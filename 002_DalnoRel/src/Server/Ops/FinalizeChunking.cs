/*
 * Splits a count of items into consecutive offset and length ranges, each at most chunkSize long.
 */
namespace DalnoRel.Server.Ops;

internal static class FinalizeChunking
{
    internal static IReadOnlyList<ChunkRange> Ranges(int total, int chunkSize)
    {
        if (chunkSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(chunkSize), chunkSize, "Chunk size must be positive");
        }

        var ranges = new List<ChunkRange>();
        for (var offset = 0; offset < total; offset += chunkSize)
        {
            // The last range takes only what remains: total 25 with size 10 gives (0,10), (10,10),
            // (20,5), and a total of zero or less gives no ranges.
            ranges.Add(new ChunkRange(offset, Math.Min(chunkSize, total - offset)));
        }

        return ranges;
    }
}
