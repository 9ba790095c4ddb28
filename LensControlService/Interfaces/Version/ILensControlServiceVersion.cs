/*
 * Gives the service's version string and, separately, its build number.
 */
namespace LensControlService.Interfaces.Version;

public interface ILensControlServiceVersion
{
    string Version { get; }
    string Build { get; }
}
