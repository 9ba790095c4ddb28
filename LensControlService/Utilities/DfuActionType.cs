/*
 * Names the two device actions, detach and attach, used when requesting forced DFU checks.
 */
namespace LensControlService.Utilities;

public enum DfuActionType
{
    Detach,
    Attach
}
