using System;

namespace DalnoRel.Server;

internal static class LoginFlow
{
    /// <summary>
    /// Failed exchange always fails; an org id always commits. Without one, sign-in redirects to
    /// the platform for browser setup, while browser setup fails.
    /// </summary>
    public static LoginStepOutcome Decide(LoginPhase phase, bool exchangeSucceeded, bool hasOrgId) =>
        !exchangeSucceeded
            ? LoginStepOutcome.Fail
            : hasOrgId
                ? LoginStepOutcome.CommitAndSucceed
                : phase == LoginPhase.SignIn
                    ? LoginStepOutcome.RedirectToPlatform
                    : LoginStepOutcome.Fail;

    /// <summary>
    /// Any phase other than these two throws instead of logging an unnamed value.
    /// </summary>
    public static string ToLogValue(LoginPhase phase) => phase switch
    {
        LoginPhase.SignIn => "sign_in",
        LoginPhase.BrowserSetup => "browser_setup",
        _ => throw new ArgumentOutOfRangeException(nameof(phase), phase, "Unknown login phase"),
    };

    /// <summary>True only when our own timeout fired and the login itself was not cancelled.</summary>
    public static bool IsOwnTimeout(bool timeoutTokenCancelled, bool loginTokenCancelled) =>
        timeoutTokenCancelled && !loginTokenCancelled;
}
