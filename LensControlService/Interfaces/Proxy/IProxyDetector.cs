namespace LensControlService.Interfaces.Proxy;

public interface IProxyDetector
{
    /// <summary>
    /// Sets the process-wide proxy; called once at start.
    /// </summary>
    void Detect();
}
