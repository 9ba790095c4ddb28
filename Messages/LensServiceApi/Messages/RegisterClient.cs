using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A client's first message: its name, and the message types the service is to send it.
/// </summary>
public record RegisterClient : LensClientApiMessage
{
    public string Name { get; init; } = string.Empty;

    public List<string> Subscriptions { get; init; } = new();

    public void SubscribeTo<T>() where T : JsonMessage
    {
        Subscriptions.Add(typeof(T).Name);
    }
}
