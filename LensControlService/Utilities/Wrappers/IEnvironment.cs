/*
 * Puts process exit, with its exit code, behind an interface.
 */
namespace LensControlService.Utilities.Wrappers;

public interface IEnvironment
{
    void Exit(int exitCode);
}
