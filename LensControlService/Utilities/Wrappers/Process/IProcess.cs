using System.Diagnostics;

namespace LensControlService.Utilities.Wrappers.Process;

/// <summary>
/// The members of System.Diagnostics.Process that the service uses, behind an interface that
/// tests can replace.
/// </summary>
public interface IProcess
{
    ProcessStartInfo StartInfo { get; set; }
    bool EnableRaisingEvents { get; set; }
    int ExitCode { get; }
    int SessionId { get; }
    event DataReceivedEventHandler OutputDataReceived;
    event DataReceivedEventHandler ErrorDataReceived;
    bool Start();
    void BeginOutputReadLine();
    void BeginErrorReadLine();
    void WaitForExit();
    Task WaitForExitAsync(CancellationToken cancellationToken = default);
    void Kill();
    void Close();
}
