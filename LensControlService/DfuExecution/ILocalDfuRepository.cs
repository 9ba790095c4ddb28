/*
 * Exposes the local DFU repository root path and a lookup of a bundled executor from ExecutorData.
 */
using LensControlService.DfuExecution.Executor;

namespace LensControlService.DfuExecution;

public interface ILocalDfuRepository
{
    public string CheckGetBundledExecutor(ExecutorData executorId);
    public string LocalDfuRepoRootPath { get; }
}
