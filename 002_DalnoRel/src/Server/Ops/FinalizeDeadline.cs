/*
 * Tracks elapsed time against a fixed millisecond budget and runs finalize work item by item or
 * chunk by chunk until that budget is spent. The budget is checked only before each item or chunk
 * starts, so work already under way is never cut short and the total can run past the budget. Both
 * loops return a FinalizeProgress holding how many items were done, the total, and whether the
 * deadline stopped them.
 */
using System.Diagnostics;

namespace DalnoRel.Server.Ops;

internal sealed class FinalizeDeadline
{
    internal const long BudgetMs = 10_000;

    private readonly Func<long> _elapsedMs;
    private readonly long _budgetMs;

    /// <summary>
    /// The clock is taken as a delegate, so any elapsed-time source can drive the checks; StartNew
    /// binds it to a fresh stopwatch and the default budget.
    /// </summary>
    internal FinalizeDeadline(Func<long> elapsedMs, long budgetMs = BudgetMs)
    {
        _elapsedMs = elapsedMs;
        _budgetMs = budgetMs;
    }

    internal static FinalizeDeadline StartNew()
    {
        var stopwatch = Stopwatch.StartNew();
        return new FinalizeDeadline(() => stopwatch.ElapsedMilliseconds, BudgetMs);
    }

    internal long ElapsedMs => _elapsedMs();

    internal bool IsPassed => _elapsedMs() >= _budgetMs;

    internal FinalizeProgress SummarizeWithin<T>(
        IReadOnlyList<T> items,
        Func<T, Dictionary<string, object>?> summarize,
        List<Dictionary<string, object>> into)
    {
        for (var i = 0; i < items.Count; i++)
        {
            if (IsPassed)
            {
                return new FinalizeProgress(i, items.Count, true);
            }

            var summary = summarize(items[i]);
            if (summary is not null)
            {
                into.Add(summary);
            }
        }

        return new FinalizeProgress(items.Count, items.Count, false);
    }

    internal async Task<FinalizeProgress> RunChunksWithinAsync(
        IReadOnlyList<ChunkRange> ranges,
        int totalCount,
        Func<ChunkRange, Task<bool>> runChunk,
        Func<Task> yieldBetween)
    {
        var summarized = 0;
        for (var i = 0; i < ranges.Count; i++)
        {
            if (IsPassed)
            {
                return new FinalizeProgress(summarized, totalCount, true);
            }

            // A chunk that returns false ends the run with DeadlinePassed false, and that chunk's
            // items are not added to the count.
            if (!await runChunk(ranges[i]).ConfigureAwait(false))
            {
                return new FinalizeProgress(summarized, totalCount, false);
            }

            summarized += ranges[i].Count;
            if (i < ranges.Count - 1)
            {
                await yieldBetween().ConfigureAwait(false);
            }
        }

        return new FinalizeProgress(summarized, totalCount, false);
    }
}

internal readonly record struct FinalizeProgress(int SummarizedCount, int TotalCount, bool DeadlinePassed);
