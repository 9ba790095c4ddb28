using LensControlService.Interfaces.Database;

namespace LensControlService.CloudConnectivity.GraphQl;

/// <summary>
/// The release channel that firmware queries ask for; null asks for no channel.
/// </summary>
public interface IChannelProvider
{
    string? Channel { get; }
}

/// <summary>
/// Reads the channel kept under Keys.ReleaseChannel; an empty entry means no channel.
/// </summary>
public class ChannelProvider : IChannelProvider
{
    private readonly IKeyValueDatabase database;

    public ChannelProvider(IKeyValueDatabase database)
    {
        this.database = database;
    }

    public string? Channel => database.Read(Keys.ReleaseChannel) is { Length: > 0 } channel ? channel : null;
}
