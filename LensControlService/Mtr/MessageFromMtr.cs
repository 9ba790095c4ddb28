using System.Text.Json.Serialization;

namespace LensControlService.Mtr
{
    /// <summary>
    /// A request's parameters (Register sends Name and Version); in an update from the room app,
    /// the property that changed (Name) and its NewValue.
    /// </summary>
    public record Parameters
    {
        public string Name { get; init; } = string.Empty;
        public int Version { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public object? NewValue { get; init; }
    }
}

namespace Mtr
{
    /// <summary>
    /// The room app's reply to a request; the reply to Subscribe carries its current state.
    /// </summary>
    public record MessageFromMtr
    {
        public MtrResponse? Response { get; init; }
    }

    public record MtrResponse
    {
        public MtrResponseData? Data { get; init; }
    }

    public record MtrResponseData
    {
        public MtrCurrentState? CurrentState { get; init; }
    }

    public record MtrCurrentState
    {
        public MtrStatus? Status { get; init; }
    }

    public record MtrStatus
    {
        public object? AppState { get; init; }
    }

    /// <summary>
    /// An update the room app sends after Subscribe: one property and its new value.
    /// </summary>
    public record MtrUpdateMessage
    {
        public LensControlService.Mtr.Parameters? Parameters { get; init; }
    }
}
