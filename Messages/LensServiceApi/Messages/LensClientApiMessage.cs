using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Base of the messages of the service's client API.
/// </summary>
public record LensClientApiMessage : JsonMessage;
