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
