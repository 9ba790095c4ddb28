using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Hosting;

namespace ValviFen.Shared;

/// <summary>
/// Ends the app by stopping its host with the given exit code. Environment.Exit would wait for the
/// socket client's read thread, from which a lost service calls here.
/// </summary>
public class ApplicationEnvironment : IEnvironment
{
    private readonly IHostApplicationLifetime lifetime;

    public ApplicationEnvironment(IHostApplicationLifetime lifetime)
    {
        this.lifetime = lifetime;
    }

    public void Exit(int exitCode)
    {
        Environment.ExitCode = exitCode;
        lifetime.StopApplication();
    }
}
