/*
 * Mutable holder for an exit code and output strings, defaulting to zero and empty.
 */
namespace LensControlService.DfuExecution;

public class ProcessResults
{
    public int exitCode = 0;
    public string stdOutput = "", stdError = "", result = "";

    public ProcessResults() { }
}
