/*
 * Outgoing request to the pipe peer: caller id, operation name and parameters.
 */
namespace LensControlService.Mtr;

public record MessageToMtr
{
    public string Id { get; init; } = string.Empty;
    public string Request { get; init; } = string.Empty;
    public Parameters Parameters { get; init; } = new();
}
