/*
 * Record for one earbud's connection state: its side, whether it is the primary device, and a
 * status text.
 */
using LensControlService.Utilities.Device;

namespace LensControlService.Utilities
{
    public record EarbudConnectionStatus
    {
        /// <summary>
        /// Only the side is required; IsPrimaryDevice stays false and Status stays null unless an
        /// object initializer sets them.
        /// </summary>
        public EarbudConnectionStatus(EarbudSide side)
        {
            EarbudSide = side;
        }

        public bool IsPrimaryDevice { get; init; }
        public string Status { get; init; }
        public EarbudSide EarbudSide { get; init; }
    }
}
