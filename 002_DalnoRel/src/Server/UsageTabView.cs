namespace DalnoRel.Server
{
    /// <summary>
    /// The Usage pane's whole content — arrives in one update. The org block is included even
    /// when the caller can't see it, so the collapsed state is known without a second round-trip
    /// or any client role logic.
    /// </summary>
    public sealed record UsageTabView(MyUsageView MyUsage, OrgView Org);
}
