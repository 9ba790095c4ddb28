/*
 * Result of an executor lookup, holding the file name to run.
 */
namespace LensControlService.DfuExecution;

public class ExecutorData
{
    public string FileName { get; set; } = string.Empty;
}
