/*
 * Adapts one System.Diagnostics.Process to IProcess. Every member reads, writes or calls the same
 * member of the wrapped instance and adds no state or checks of its own. Code written against
 * IProcess therefore behaves as the real process does, and tests can swap in a fake.
 */
using System.Diagnostics;

namespace LensControlService.Utilities.Wrappers.Process;

public class Process : IProcess
{
    private readonly System.Diagnostics.Process process;

    /// <summary>
    /// Starts from a new, unstarted process, so StartInfo has to be filled in before Start is
    /// called.
    /// </summary>
    public Process() : this(new System.Diagnostics.Process())
    {
    }

    public Process(System.Diagnostics.Process process)
    {
        this.process = process;
    }

    public ProcessStartInfo StartInfo { get => process.StartInfo; set => process.StartInfo = value; }
    public bool EnableRaisingEvents { get => process.EnableRaisingEvents; set => process.EnableRaisingEvents = value; }
    public int ExitCode => process.ExitCode;
    public int SessionId => process.SessionId;

    /// <summary>
    /// Handlers attach to the wrapped process itself. They fire only after output is redirected in
    /// StartInfo and BeginOutputReadLine has been called.
    /// </summary>
    public event DataReceivedEventHandler OutputDataReceived
    {
        add => process.OutputDataReceived += value;
        remove => process.OutputDataReceived -= value;
    }

    public event DataReceivedEventHandler ErrorDataReceived
    {
        add => process.ErrorDataReceived += value;
        remove => process.ErrorDataReceived -= value;
    }

    public bool Start() => process.Start();
    public void BeginOutputReadLine() => process.BeginOutputReadLine();
    public void BeginErrorReadLine() => process.BeginErrorReadLine();
    public void WaitForExit() => process.WaitForExit();
    public Task WaitForExitAsync(CancellationToken cancellationToken = default) => process.WaitForExitAsync(cancellationToken);
    public void Kill() => process.Kill();
    public void Close() => process.Close();
}
