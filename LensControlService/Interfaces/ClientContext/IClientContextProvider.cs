namespace LensControlService.Interfaces.ClientContext;

public interface IClientContextProvider
{
    Context Context { get; }
    bool IsRoom { get; }
    string Pid { get; }
    string AppName { get; }
    string ProxyAgent { get; }
    string Family { get; }

    /// <summary>
    /// Whether dismissed and removed devices are still listed.
    /// </summary>
    bool IncludeAllDevices { get; }
}
