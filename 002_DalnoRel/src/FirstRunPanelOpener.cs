using DalnoRel.Server;
using Rhino;
using System;

namespace DalnoRel;

/// <summary>
/// Opens the Panel once after the plugin first loads, the first time no Rhino
/// document is open. "No document" is a deliberate proxy for "Rhino is not busy
/// starting up": Rhino creates the implicit Untitled document late in its
/// startup, so it is the quietest safe window in which to auto-show the Panel.
///
/// Every outcome of the open sequence ends by unsubscribing from RhinoApp.Idle.
/// </summary>
internal sealed class FirstRunPanelOpener
{
    private readonly FirstRunPanelState _state;
    private readonly Action<PanelOpenTrigger> _setPendingTrigger;
    private readonly Guid _panelId;

    // Touched only on the RhinoApp.Idle (UI) thread.
    private bool _subscribed;
    private bool _verifying;

    public FirstRunPanelOpener(FirstRunPanelState state, Action<PanelOpenTrigger> setPendingTrigger, Guid panelId)
    {
        _state = state;
        _setPendingTrigger = setPendingTrigger;
        _panelId = panelId;
    }

    /// <summary>
    /// Subscribes to RhinoApp.Idle. Call once from the plugin constructor, which
    /// runs on Rhino's main thread.
    /// </summary>
    public void Start()
    {
        // Guards against a second subscription, which would run OnIdle twice per idle tick.
        if (_subscribed) return;
        _subscribed = true;
        RhinoApp.Idle += OnIdle;
    }

    /// <summary>
    /// Stops watching without acting. Used both when the open sequence ends and
    /// on plugin shutdown before the handler can fire.
    /// </summary>
    public void Stop()
    {
        if (!_subscribed) return;
        _subscribed = false;
        // Clearing this lets a later Start begin again from the policy check instead of resuming
        // verification.
        _verifying = false;
        RhinoApp.Idle -= OnIdle;
    }

    private void OnIdle(object sender, EventArgs e)
    {
        // While verifying, the policy is not consulted again, so the open request cannot be
        // repeated.
        if (_verifying)
        {
            VerifyShown();
            return;
        }

        var hasDoc = RhinoDoc.ActiveDoc is not null;
        var flagSet = _state.IsFlagSet;
        // Passing true asks whether the panel is visible in any container, not only the active
        // one.
        var panelVisible = Rhino.UI.Panels.IsPanelVisible(_panelId, true);

        switch (FirstRunPanelPolicy.Decide(hasDoc, flagSet, panelVisible))
        {
            case FirstRunDecision.Wait:
                return;
            case FirstRunDecision.Skip:
                Stop();
                return;
            case FirstRunDecision.MarkShown:
                MarkShown();
                return;
            case FirstRunDecision.Open:
                TryOpen();
                return;
        }
    }

    private void MarkShown()
    {
        // Logs only when the state reports a change, so a flag that was already set stays silent.
        if (_state.MarkShown())
            Log.Info(new PluginLogEvent("FIRST_RUN_PANEL_ALREADY_VISIBLE", null));
        Stop();
    }

    private void TryOpen()
    {
        // Set before OpenPanel so the trigger is in place if the panel reacts while the call is
        // running.
        _setPendingTrigger(PanelOpenTrigger.FirstRunAuto);

        _state.BeginOpen();
        try
        {
            Rhino.UI.Panels.OpenPanel(_panelId);
        }
        catch (Exception ex)
        {
            // Records the failure in the state before unsubscribing, so a failed open is not
            // treated as shown.
            _state.OpenFailed();
            Log.Error(new PluginLogEvent(
                "FIRST_RUN_PANEL_OPEN_FAILED",
                new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["error_type"] = ex.GetType().Name,
                }));
            Stop();
            return;
        }

        _state.BeginVerify();
        // Verification runs on later idle ticks, after the open request has had time to take
        // effect.
        _verifying = true;
    }

    private void VerifyShown()
    {
        var outcome = _state.Verify();
        // Pending keeps the subscription so the check repeats on the next idle tick.
        if (outcome == FirstRunVerifyOutcome.Pending)
            return;

        if (outcome == FirstRunVerifyOutcome.NotShown)
            Log.Warn(new PluginLogEvent(
                "FIRST_RUN_PANEL_OPEN_FAILED",
                new System.Collections.Generic.Dictionary<string, object?> { ["reason_code"] = "not_shown" }));

        // Shown and NotShown both end the sequence; only NotShown is logged.
        Stop();
    }
}
