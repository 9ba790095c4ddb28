namespace LensControlService.Devices.Helpers;

/// <summary>
/// Represents the result status of a PossibleLanguages background task.
/// </summary>
internal enum PossibleLanguagesTaskStatus
{
    /// <summary>
    /// Task completed successfully.
    /// </summary>
    Success,

    /// <summary>
    /// Firmware information was not found in GraphQL.
    /// </summary>
    FirmwareNotFoundInGraphQL,

    /// <summary>
    /// Firmware information does not contain possible language ids.
    /// </summary>
    FirmwareInfoDoesNotContainPossibleLanguageIds,

    /// <summary>
    /// Exception was thrown during GraphQL request.
    /// </summary>
    ExceptionThrownDuringGraphQlRequest,

    /// <summary>
    /// Exception was thrown when reading the result within DoWorkAsync.
    /// </summary>
    ExceptionThrownDuringReadOfTaskResult,

    /// <summary>
    /// Task was cancelled.
    /// </summary>
    TaskCancelled,

    /// <summary>
    /// Task was not started yet.
    /// </summary>
    TaskNotStartedYet,
}
