namespace LensControlService.Utilities;

public interface IEnvironmentProvider
{
    /// <summary>
    /// The host environment name, compared with Environments.Production or Development.
    /// </summary>
    string Application { get; }
}
