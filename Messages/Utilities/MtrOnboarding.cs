namespace LensControlService.Utilities;

/// <summary>
/// How far a room system is in joining the cloud; kept under "OnboardingStatus".
/// </summary>
public enum MtrOnboarding
{
    Unknown,
    Known,
    Pending,
    Onboarded,
    Completed
}

public static class MtrOnboardingUtilities
{
    /// <summary>
    /// A room that is known to the cloud but not yet onboarded joins by PIN code.
    /// </summary>
    public static bool IsPinCodeOnboardingPath(MtrOnboarding status) =>
        status is MtrOnboarding.Known or MtrOnboarding.Pending;
}
