/*
 * Event that groups processed acoustic incidents for one lens device, defaulting to an empty id
 * and an empty list rather than null.
 */
namespace LensControlService.Events;

public record AcousticIncidentEventBatch : IEvent, IBatchedAcousticEvent<AcousticIncidentProcessed>
{
    public string LensDeviceId { get; init; } = string.Empty;
    public IEnumerable<AcousticIncidentProcessed> BatchedData { get; init; } = new List<AcousticIncidentProcessed>();
}
