namespace LensControlService.Interfaces.Configuration;

/// <summary>
/// The "Constants" section: the paths that GlobalConstants computes, given to the parts as options.
/// </summary>
public class ConstantsOptions
{
    public string ProgramDataPath { get; set; } = string.Empty;
    public string ServiceProgramDataPath { get; set; } = string.Empty;
    public string DfuProgramDataPath { get; set; } = string.Empty;
    public string ServiceLogsProgramDataPath { get; set; } = string.Empty;
    public string ValnenexLensRoomLogsProgramDataPath { get; set; } = string.Empty;
    public string HpPairDriverLogsProgramDataPath { get; set; } = string.Empty;
    public string ClockworkLogsProgramDataPath { get; set; } = string.Empty;
    public string DevicesDataLogsPath { get; set; } = string.Empty;
    public string OobeClientLogsPath { get; set; } = string.Empty;
    public string ProgramFilesValnenexNotificationsPath { get; set; } = string.Empty;
    public string ProgramFilesValnenexHpPairPath { get; set; } = string.Empty;
    public string NugetRootPath { get; set; } = string.Empty;
}
