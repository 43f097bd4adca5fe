namespace DalnoRel.Server
{
    /// <summary>
    /// Pure decision logic for the once-per-installation first-run panel open.
    /// With the flag unset and no active Rhino document the decision is to wait;
    /// a later active document opens the panel, or only marks it shown when it
    /// is already visible. The flag and the show itself remain behind
    /// plugin-side adapters.
    /// </summary>
    internal static class FirstRunPanelPolicy
    {
        /// <param name="hasActiveDoc">A Rhino document is currently active.</param>
        /// <param name="flagSet">The first-run marker is already set.</param>
        /// <param name="panelSelectedVisible">
        /// The panel control is visible with its panel page selected - already present.
        /// Read by the caller, under the Rhino thread.
        /// </param>
        public static FirstRunDecision Decide(bool hasActiveDoc, bool flagSet, bool panelSelectedVisible)
        {
            // The flag is checked first, so once set the panel is skipped even when no document is
            // open.
            if (flagSet)
            {
                return FirstRunDecision.Skip;
            }

            if (!hasActiveDoc)
            {
                return FirstRunDecision.Wait;
            }

            // A panel already showing is only marked, never reopened.
            return panelSelectedVisible ? FirstRunDecision.MarkShown : FirstRunDecision.Open;
        }
    }
}
