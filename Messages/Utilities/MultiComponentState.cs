/*
 * Holds the left and right earbud states together in one init-only record compared by value.
 */
#nullable enable
using LensControlService.Utilities;

namespace LensControlService.Utilities
{
    public record MultiComponentState
    {
        public DeviceState LeftEarbud { get; init; }
        public DeviceState RightEarbud { get; init; }
    }
}
