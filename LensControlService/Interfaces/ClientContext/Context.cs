namespace LensControlService.Interfaces.ClientContext;

/// <summary>
/// The client application the service runs for.
/// </summary>
public enum Context
{
    Unknown,
    Desktop,
    Zoom,
    SessionAgent,
    Hub,
    FrameSafe,
    Forge2
}
