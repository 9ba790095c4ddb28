/*
 * Contract for running a firmware update from DfuData, returning an integer result, with progress
 * and replug events.
 */
namespace LensControlService.DfuExecution.Executor;

public interface IExecutor
{
    event ProgressChangedHandler? ProgressChanged;
    event ReplugDeviceStateHandler? ReplugDeviceState;

    Task<int> ProcessAsync(DfuData dfuData);
}
