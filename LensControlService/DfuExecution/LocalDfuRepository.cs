/*
 * Resolves two DFU folder locations: bundled executor files under the configured NuGet root, and a
 * machine-wide application-data folder for the local DFU repository.
 */
using System;
using System.IO;

using LensControlService.DfuExecution.Executor;
using LensControlService.Interfaces.Configuration;

using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution;

public class LocalDfuRepository : ILocalDfuRepository
{
    public LocalDfuRepository(IOptions<ConstantsOptions> constantsOptions)
    {
        this.constantsOptions = constantsOptions;
    }

    /// <summary>
    /// Returns the full path of the executor file under NugetRootPath\eDfu when that file exists,
    /// otherwise null.
    /// </summary>
    public string? CheckGetBundledExecutor(ExecutorData executorId)
    {
        string targetPath = Path.Combine(BundledExecutorsPath, executorId.FileName);
        if (!File.Exists(targetPath))
            return null;

        return targetPath;
    }

    private string BundledExecutorsPath
    {
        get
        {
            string? executablePath = constantsOptions.Value.NugetRootPath;
            // A missing NugetRootPath setting throws on every access rather than falling back to
            // another folder.
            if (executablePath == null)
                throw new Exception("Failed to locate local DFU repository");

            return Path.Combine(executablePath, "eDfu");
        }
    }

    public string LocalDfuRepoRootPath
    {
        get
        {
            // Fixed backslash-separated subfolder appended to the common application data folder.
            const string AppDataFolderName = @"Valnenex\DFU";
            const Environment.SpecialFolder parentFolder = Environment.SpecialFolder.CommonApplicationData;
            return Path.Combine(Environment.GetFolderPath(parentFolder), AppDataFolderName);
        }
    }

    private IOptions<ConstantsOptions> constantsOptions;
}
