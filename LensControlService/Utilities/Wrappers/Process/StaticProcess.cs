/*
 * Forwards the static process lookups. The mockable lookup and GetProcessById wrap each
 * System.Diagnostics.Process they find in a new Process wrapper, so callers receive IProcess.
 */
namespace LensControlService.Utilities.Wrappers.Process;

public class StaticProcess : IStaticProcess
{
    public System.Diagnostics.Process[] GetProcessesByName(string processName) => System.Diagnostics.Process.GetProcessesByName(processName);

    public IProcess[] GetMockableProcessesByName(string processName) => GetProcessesByName(processName).Select(p => (IProcess)new Process(p)).ToArray();

    public IProcess GetProcessById(int processId) => new Process(System.Diagnostics.Process.GetProcessById(processId));
}
