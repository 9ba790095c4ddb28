namespace LensControlService.Events;

/// <summary>
/// Marks a record that travels on the bus; subscribers are matched on its runtime type.
/// </summary>
public interface IEvent
{
}
