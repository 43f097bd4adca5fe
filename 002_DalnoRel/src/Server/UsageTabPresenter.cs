using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoRel.Server
{
    /// <summary>
    /// The mapping from fetch results to the Usage pane's rendered state: my-usage
    /// (usage + transactions), plus the org block when the caller's access allows. Stateless and
    /// UI-free, so the tile, the recent-activity statuses, and the hidden-vs-error rule are unit
    /// testable without Eto.
    /// </summary>
    internal sealed class UsageTabPresenter
    {
        private static readonly IReadOnlyList<ActivityRow> NoActivity = Array.Empty<ActivityRow>();
        private static readonly IReadOnlyList<GrantRow> NoGrants = Array.Empty<GrantRow>();

        private readonly CorePlatformApi _api;

        public UsageTabPresenter(CorePlatformApi api)
        {
            _api = api;
        }

        /// <summary>
        /// Fetches the whole tab. <paramref name="includeOrg"/> — "Org usage" on and an org
        /// token present — is the only extra request; member scopes would 403 on grants, so it
        /// is never issued for them. A failed account data call degrades its own block to an
        /// error state; it never discards the other, nor rethrows.
        /// </summary>
        public async Task<UsageTabView> LoadAsync(bool includeOrg, CancellationToken ct = default)
        {
            // All requests start before any await, so they run concurrently; the org request is
            // only started when the caller asked for it.
            var usageTask = _api.GetMyUsageAsync(ct);
            var transactionsTask = _api.GetMyTransactionsAsync(ct);
            var grantsTask = includeOrg ? _api.GetOrgGrantsAsync(ct) : null;

            // The array leaves out the null grants task; Task.WhenAll rejects an array that holds
            // a null task.
            await Task.WhenAll(
                grantsTask is null ? new Task[] { usageTask, transactionsTask } : new Task[] { usageTask, transactionsTask, grantsTask })
                .ConfigureAwait(false);

            // These awaits are already complete after WhenAll, so they only unwrap results and
            // never wait again.
            var usage = await usageTask.ConfigureAwait(false);
            var transactions = await transactionsTask.ConfigureAwait(false);
            var grants = grantsTask is null ? null : await grantsTask.ConfigureAwait(false);

            return new UsageTabView(BuildMyUsage(usage, transactions), BuildOrg(includeOrg, grants));
        }

        private static MyUsageView BuildMyUsage(PlatformFetch<UsageTotals> usage, PlatformFetch<IReadOnlyList<ActivityRecord>> transactions)
        {
            // A fetch that reports Ok but carries no value counts as an error, so the tiles only
            // render from a real total.
            var usageStatus = (usage.Status == PlatformFetchStatus.Ok && usage.Value is not null)
                ? new UsageTiles(FormatCredits(usage.Value.Credits), FormatCount(usage.Value.Messages))
                : null;
            var tiles = usageStatus;

            var (activity, rows) = BuildActivity(transactions);
            // The tiles' status depends only on usage; a failed transactions fetch marks just the
            // activity list, never the tiles.
            return new MyUsageView(tiles is null ? SectionStatus.Error : SectionStatus.Ready, tiles, activity, rows);
        }

        private static (SectionStatus Status, IReadOnlyList<ActivityRow> Rows) BuildActivity(PlatformFetch<IReadOnlyList<ActivityRecord>> transactions)
        {
            if (transactions.Status != PlatformFetchStatus.Ok || transactions.Value is null)
                return (SectionStatus.Error, NoActivity);

            // An empty list is Empty, not Error, so the pane can show "no activity" rather than a
            // failure.
            if (transactions.Value.Count == 0)
                return (SectionStatus.Empty, NoActivity);

            var rows = new List<ActivityRow>(transactions.Value.Count);
            foreach (var t in transactions.Value)
                rows.Add(new ActivityRow(FormatIsoToLocal(t.SettledAt), FormatCreditCost(t.CreditCost)));

            return (SectionStatus.Ready, rows);
        }

        private static OrgView BuildOrg(bool includeOrg, PlatformFetch<IReadOnlyList<GrantRecord>>? grants)
        {
            // Org not requested reads as hidden and Ready, the same shape a 403 gives, so the pane
            // never needs role logic.
            if (!includeOrg || grants is null)
                return new OrgView(false, SectionStatus.Ready, null, NoGrants);

            return grants.Status switch
            {
                PlatformFetchStatus.Ok when grants.Value is not null => BuildOrgReady(grants.Value),

                // A user scope normally lacks org grants — absent, never an error.
                PlatformFetchStatus.Forbidden => new OrgView(false, SectionStatus.Ready, null, NoGrants),

                _ => new OrgView(true, SectionStatus.Error, null, NoGrants),
            };
        }

        private static OrgView BuildOrgReady(IReadOnlyList<GrantRecord> grants)
        {
            if (grants.Count == 0)
                return new OrgView(true, SectionStatus.Empty, null, NoGrants);

            // The balance is the sum over every grant; for example, remaining of 1200 and 300.5
            // gives "1,501 credits" after N0 rounding.
            var remaining = 0.0;
            foreach (var g in grants)
                remaining += g.CreditRemaining;

            var rows = new List<GrantRow>(grants.Count);
            foreach (var g in grants)
                rows.Add(new GrantRow(GrantTypeInfo.Label(g.Type), FormatCredits(g.CreditRemaining), FormatCredits(g.CreditBudget), FormatIsoToLocal(g.ExpiresAt)));

            return new OrgView(true, SectionStatus.Ready, FormatCreditCost(remaining), rows);
        }

        /// <summary>
        /// Invariant N0 always uses comma grouping and no decimals: 12345.6 becomes "12,346",
        /// whatever the user's locale.
        /// </summary>
        private static string FormatCredits(double credits) =>
            credits.ToString("N0", CultureInfo.InvariantCulture);

        private static string FormatCreditCost(double credits) =>
            credits.ToString("N0", CultureInfo.InvariantCulture) + " credits";

        private static string FormatCount(long count) =>
            count.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>Local timestamp straight from the ISO strings — e.g. "May 23, 14:02". Unparseable input shows as-is.</summary>
        public static string FormatIsoToLocal(string isoUtc)
        {
            // An offset in the string is honoured; without one, DateTimeStyles.None treats the
            // time as local, not UTC.
            if (DateTimeOffset.TryParse(isoUtc, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date.LocalDateTime.ToString("MMM d, HH:mm", CultureInfo.InvariantCulture);
            return isoUtc;
        }
    }
}
