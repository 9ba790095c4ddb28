namespace LensControlService.Utilities.Wrappers.Process;

/// <summary>
/// The static lookups of System.Diagnostics.Process.
/// </summary>
public interface IStaticProcess
{
    System.Diagnostics.Process[] GetProcessesByName(string processName);
    IProcess[] GetMockableProcessesByName(string processName);
    IProcess GetProcessById(int processId);
}
