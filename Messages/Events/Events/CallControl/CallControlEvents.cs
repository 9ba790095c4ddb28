using LensControlService.Utilities;

namespace LensControlService.Events.Events.CallControl;

/// <summary>
/// A call's state as the device library reports it. DeviceId is the device's bus path, which is
/// looked up among the attached devices' connection paths.
/// </summary>
public record CallStateUpdated : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string CallId { get; init; } = string.Empty;
    public CallStateName Name { get; init; }
    public CallDirection Direction { get; init; }
    public string EventTime { get; init; } = string.Empty;
    public CallLineType LineType { get; init; }
    public string Source { get; init; } = string.Empty;
    public string PluginId { get; init; } = string.Empty;
    public string SoftphoneVersion { get; init; } = string.Empty;
    /// <summary>
    /// Call length in milliseconds.
    /// </summary>
    public int Duration { get; init; }
    public CallUserAction UserAction { get; init; }
    public string RelatedDeviceEvent { get; init; } = string.Empty;
}

/// <summary>
/// A time-weighted average (TWA) exposure reading. DevicePath is the device's bus path.
/// </summary>
public record TwaEventOccurred : IEvent
{
    public string DevicePath { get; init; } = string.Empty;
    public string CallId { get; init; } = string.Empty;
    public string EventTime { get; init; } = string.Empty;
    public CallLineType LineType { get; init; }
    public int Periodicity { get; init; }
    public float PreLimiterSplEstimate { get; init; }
    public float PostLimiterSplEstimate { get; init; }
    public int TwaDuration { get; init; }
    public int TwaThreshold { get; init; }
}

/// <summary>
/// A radio link quality reading. DevicePath is the device's bus path.
/// </summary>
public record LinkQualityEventOccurred : IEvent
{
    public string DevicePath { get; init; } = string.Empty;
    public string CallId { get; init; } = string.Empty;
    public string EventTime { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public int Periodicity { get; init; }
    public int RSSI { get; init; }
    public int LFOM { get; init; }
    public int RawLinkQuality { get; init; }
    public int LinkQualityVersion { get; init; }
}

/// <summary>
/// A conversation analytics reading: talk times, audio levels and volumes of both directions.
/// DevicePath is the device's bus path.
/// </summary>
public record ConversationAnalyticsEventOccurred : IEvent
{
    public string DevicePath { get; init; } = string.Empty;
    public string CallId { get; init; } = string.Empty;
    public string EventTime { get; init; } = string.Empty;
    public CallLineType LineType { get; init; }
    public string Type { get; init; } = string.Empty;
    public int Periodicity { get; init; }
    public int FarTalk { get; init; }
    public int NearTalk { get; init; }
    public int OverTalk { get; init; }
    public float TxLevelIn { get; init; }
    public float TxLevelOut { get; init; }
    public float RxLevelIn { get; init; }
    public float RxLevelOut { get; init; }
    public float TxNoiseIn { get; init; }
    public float TxNoiseOut { get; init; }
    public float RxNoiseIn { get; init; }
    public float RxNoiseOut { get; init; }
    public float TxPeakIn { get; init; }
    public float TxPeakOut { get; init; }
    public float RxPeakIn { get; init; }
    public float RxPeakOut { get; init; }
    public int TxVolume { get; init; }
    public int RxVolume { get; init; }
    public int SideToneVolume { get; init; }
}
