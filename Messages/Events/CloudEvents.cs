/*
 * Declares the bus messages about cloud registration, user credentials, room onboarding, collected
 * machine and network data, call and acoustic reports, room settings and call usage. Each is a
 * data-only record: producers fill it through init or set accessors, and handlers tell messages
 * apart by record type. Some derive from LensClientApiMessage and some only implement IEvent.
 * String members default to empty text, so an unset value reads as "" rather than null unless the
 * member is declared nullable.
 */
using System.Collections.Immutable;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Events;

// Client requests about the cloud registration and the user's credentials, and their answers.

public record RegisterEndUserApplicationRequested : LensClientApiMessage, IEvent
{
    /// <summary>
    /// The two registration requests differ in what identifies the user: this one carries a JWT and
    /// a user subject, and the next carries a tenant token plus mail, user name and full name.
    /// </summary>
    public string JWT { get; init; } = string.Empty;
    public string ApplicationId { get; init; } = string.Empty;
    public string ProxyAgentVersion { get; init; } = string.Empty;
    public string UserSubject { get; init; } = string.Empty;
}

public record RegisterEndUserApplicationWithTenantTokenRequested : LensClientApiMessage, IEvent
{
    public string TenantToken { get; init; } = string.Empty;
    public string ApplicationId { get; init; } = string.Empty;
    public string ProxyAgentVersion { get; init; } = string.Empty;
    public string Mail { get; init; } = string.Empty;
    public string UserName { get; init; } = string.Empty;
    public string FullName { get; init; } = string.Empty;
}

/// <summary>
/// Carries no fields of its own; the record type is the whole signal, and the same holds for
/// LensCloudRegistrationTerminated below.
/// </summary>
public record LensCloudRegistrationComplete : LensClientApiMessage, IEvent;

public record LensCloudRegistrationTerminated : LensClientApiMessage, IEvent;

public record UserLoggedIn : LensClientApiMessage, IEvent
{
    public string JwtToken { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public string TenantToken { get; init; } = string.Empty;
}

public record GetJWTForTenantTokenRequested : LensClientApiMessage, IEvent
{
    public string TenantToken { get; init; } = string.Empty;
}

public record GetJWTForTenantTokenResponse : LensClientApiMessage, IEvent
{
    /// <summary>
    /// Repeats the requested TenantToken next to the JWT. ErrorMessage defaults to empty text, so a
    /// reader tests it for an empty string, not for null.
    /// </summary>
    public string TenantToken { get; init; } = string.Empty;
    public string JWT { get; init; } = string.Empty;
    public string ErrorMessage { get; init; } = string.Empty;
}

public record ClientLogFilesNeeded : LensClientApiMessage, IEvent
{
    /// <summary>
    /// ClientLogFileReady carries a RequestId of the same type, which lets an answer be paired with
    /// this request.
    /// </summary>
    public Guid RequestId { get; init; }
    public string DirectoryPath { get; init; } = string.Empty;
}

public record ClientLogFileReady : LensClientApiMessage, IEvent
{
    public Guid RequestId { get; init; }
    public string FilePath { get; init; } = string.Empty;
    public string Error { get; init; } = string.Empty;
}

public record CurrentUserCredentialsReceivedFromClient : LensClientApiMessage, IEvent
{
    /// <summary>
    /// Of the credential records, only this one and UserLoggedIn carry TenantToken;
    /// CurrentUserCredentialsUpdated holds just the JWT and tenant id.
    /// </summary>
    public string JwtToken { get; init; } = string.Empty;
    public string TenantToken { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
}

public record CurrentUserCredentialsUpdated : LensClientApiMessage, IEvent
{
    public string JwtToken { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
}

public record UserLoggedOutInClient : LensClientApiMessage, IEvent
{
    /// <summary>
    /// UserLoggedOutInClient and UserLoggedOut have the same single field but are unrelated types,
    /// so a handler matching one never receives the other.
    /// </summary>
    public string TenantId { get; init; } = string.Empty;
}

public record UserLoggedOut : LensClientApiMessage, IEvent
{
    public string TenantId { get; init; } = string.Empty;
}

// A room's onboarding to the cloud.

public enum IotConnectionState
{
    /// <summary>
    /// Disconnected is the first member and so the enum's default value: a
    /// MtrOnboardingStatusChanged built without IotConnectionState reports Disconnected.
    /// </summary>
    Disconnected,
    Connecting,
    Connected
}

public record MtrOnboardingStatusChanged : LensClientApiMessage, IEvent
{
    public MtrOnboarding Status { get; init; }
    public IotConnectionState IotConnectionState { get; init; }
    public string MtrDeviceId { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    /// <summary>
    /// UserSubject is the one nullable string here, so an absent subject is null, while the pin and
    /// URLs default to empty text.
    /// </summary>
    public string? UserSubject { get; init; }
    public string Pin { get; init; } = string.Empty;
    /// <summary>
    /// The pin's expiry is carried twice, as a long and as a DateTime, and nothing in the record
    /// keeps the two consistent. An unset PinExpiresAt is DateTime.MinValue.
    /// </summary>
    public long PinExpiration { get; init; }
    public DateTime PinExpiresAt { get; init; }
    public string OnboardingQrUrl { get; init; } = string.Empty;
    public string OnboardingUrl { get; init; } = string.Empty;
}

public record MtrOnboardingMethodSelected : LensClientApiMessage, IEvent
{
    public MtrOnboarding SelectedOnboardingMethod { get; init; }
}

public record MtrOnboardingResetRequested : LensClientApiMessage, IEvent
{
    public bool SkipUnregisterDevice { get; init; }
}

public record MtrOnboardingVerificationRequested : LensClientApiMessage, IEvent;

// What the machine and its network are (024 collects them).

public record SystemInformationData
{
    /// <summary>
    /// Unlike most records here, this one uses set accessors, so a holder can change fields after
    /// construction. Every value is text, including the RAM sizes and the install date.
    /// </summary>
    public string ApplicationId { get; set; } = string.Empty;
    public string SystemName { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string BiosSerialNumber { get; set; } = string.Empty;
    public string BaseBoardManufacturer { get; set; } = string.Empty;
    public string BaseBoardProduct { get; set; } = string.Empty;
    public string SystemManufacturer { get; set; } = string.Empty;
    public string SystemModel { get; set; } = string.Empty;
    public string SystemType { get; set; } = string.Empty;
    public string HardwareRevision { get; set; } = string.Empty;
    public string HostHardware { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string Edition { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string OsBuild { get; set; } = string.Empty;
    public string SoftwareVersion { get; set; } = string.Empty;
    public string SoftwareBuild { get; set; } = string.Empty;
    public string TimeZoneUtcOffset { get; set; } = string.Empty;
    public string InstalledOn { get; set; } = string.Empty;
    public string InstalledRam { get; set; } = string.Empty;
    public string UsableRam { get; set; } = string.Empty;
    public string Processor { get; set; } = string.Empty;
    public string ProcessorType { get; set; } = string.Empty;
    public string PenAndTouch { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
}

public record SystemInformationCollected : IEvent
{
    /// <summary>
    /// Defaults to a new, empty SystemInformationData rather than null.
    /// </summary>
    public SystemInformationData SystemInformation { get; init; } = new();
}

public record NetworkInterfaceData
{
    public string ConnectionMode { get; init; } = string.Empty;
    public string ConnectionSpeed { get; init; } = string.Empty;
    public string ConnectionType { get; init; } = string.Empty;
    public string DnsPrimaryAddress { get; init; } = string.Empty;
    public string DnsAlternativeAddress { get; init; } = string.Empty;
    public string DnsDomain { get; init; } = string.Empty;
    public string Ipv4AddressSource { get; init; } = string.Empty;
    public string Ipv4Address { get; init; } = string.Empty;
    public string Ipv4Gateway { get; init; } = string.Empty;
    public string Ipv4Subnet { get; init; } = string.Empty;
    public string Ipv4Vlan { get; init; } = string.Empty;
    public string Ipv6AddressSource { get; init; } = string.Empty;
    public string Ipv6GlobalAddress { get; init; } = string.Empty;
    public string Ipv6LinkLocalAddress { get; init; } = string.Empty;
    public string Ipv6ULA { get; init; } = string.Empty;
    public bool Status802 { get; init; }
    public string EapMethod { get; init; } = string.Empty;
    public string NtpServer { get; init; } = string.Empty;
}

public record NetworkInformationCollected : IEvent
{
    /// <summary>
    /// Defaults to an empty collection, so an event with no interfaces can be enumerated without a
    /// null check.
    /// </summary>
    public IEnumerable<NetworkInterfaceData> Interfaces { get; init; } = [];
}

public record PublicIpAddressCollected : IEvent
{
    /// <summary>
    /// PublicIp has a set accessor, unlike the init-only members of the neighbouring records.
    /// </summary>
    public string PublicIp { get; set; } = string.Empty;
}

public record SpeedTestInfo : IEvent
{
    /// <summary>
    /// When unset, EndTime is DateTime.MinValue and each figure is 0.
    /// </summary>
    public DateTime EndTime { get; init; }
    public double DownloadMbps { get; init; }
    public double UploadMbps { get; init; }
    public int PingLatencyMs { get; init; }
    public int PingJitterMs { get; init; }
    public int PingLossPercent { get; init; }
}

// Bus records that the cloud messaging takes from the call, room and power parts.

public record MachineIsAboutToGoToSleep : IEvent;

/// <summary>
/// The two sleep notices carry no fields; the type alone says which transition happened.
/// </summary>
public record MachineHasResumedFromSleep : IEvent;

public record DeviceFaceTrackingUpdated : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

public record MtrSettingsRead : IEvent
{
    /// <summary>
    /// Defaults to the immutable empty list, never null, and a handler cannot add to or remove from
    /// the list it receives.
    /// </summary>
    public IImmutableList<Setting> Settings { get; init; } = ImmutableList<Setting>.Empty;
}

public record MtrSettingValueRead : IEvent
{
    public Setting Setting { get; init; } = new();
}

public record CallConnectionProcessed : IEvent
{
    public string LensDeviceId { get; init; } = string.Empty;
    public string CallId { get; init; } = string.Empty;
    public CallDirection CallDirection { get; init; }
    /// <summary>
    /// Times in the call records are strings, so their format is whatever the producer writes.
    /// </summary>
    public string EventTime { get; init; } = string.Empty;
    public CallLineType LineType { get; init; }
    public string Source { get; init; } = string.Empty;
    public string CallStatus { get; init; } = string.Empty;
}

public record CallCdrInfoProcessed : IEvent
{
    public string LensDeviceId { get; init; } = string.Empty;
    public string CallId { get; init; } = string.Empty;
    public CallDirection CallDirection { get; init; }
    public string EndTime { get; init; } = string.Empty;
    public CallLineType LineType { get; init; }
    public string Source { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string PluginId { get; init; } = string.Empty;
    public string SoftphoneVersion { get; init; } = string.Empty;
    /// <summary>
    /// An int of milliseconds holds at most 2,147,483,647 ms, about 24.8 days of call.
    /// </summary>
    public int CallDurationMs { get; init; }
    public CallUserAction UserAction { get; init; }
    public string RelatedDeviceEvent { get; init; } = string.Empty;
}

/// <summary>
/// One device's readings of one kind, collected over a batch interval (004 fills it).
/// </summary>
public interface IBatchedAcousticEvent<T>
{
    /// <summary>
    /// Implemented by the three batch records below, each pairing one LensDeviceId with a sequence
    /// of its own processed record type, so batches can be handled alike through this interface.
    /// </summary>
    string LensDeviceId { get; init; }
    IEnumerable<T> BatchedData { get; init; }
}

public record ConversationAnalyticsEventProcessed
{
    /// <summary>
    /// The three processed acoustic records do not implement IEvent; the batch records carry them.
    /// Levels are floats, volumes and talk counts are ints, and IncidentTime is text.
    /// </summary>
    public string IncidentTime { get; init; } = string.Empty;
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
    public string CallId { get; init; } = string.Empty;
    public CallLineType LineType { get; init; }
    public string Type { get; init; } = string.Empty;
}

public record LinkQualityEventProcessed
{
    public int Periodicity { get; init; }
    public int RSSI { get; init; }
    public int LFOM { get; init; }
    public int RawLinkQuality { get; init; }
    public string IncidentTime { get; init; } = string.Empty;
    public int LinkQualityVersion { get; init; }
    public string CallId { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
}

public record TwaEventProcessed
{
    public int Periodicity { get; init; }
    public float AudioLevelBeforeLimiting { get; init; }
    public float AudioLevelAfterLimiting { get; init; }
    public int Duration { get; init; }
    public int DurationThreshold { get; init; }
    public string IncidentTime { get; init; } = string.Empty;
    public string CallId { get; init; } = string.Empty;
    public CallLineType LineType { get; init; }
}

public record ConversationAnalyticsEventBatch : IEvent, IBatchedAcousticEvent<ConversationAnalyticsEventProcessed>
{
    public string LensDeviceId { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty sequence, never null. Record equality compares this sequence by
    /// reference, so two batches holding the same readings in different collections are not equal.
    /// </summary>
    public IEnumerable<ConversationAnalyticsEventProcessed> BatchedData { get; init; } = [];
}

public record LinkQualityEventBatch : IEvent, IBatchedAcousticEvent<LinkQualityEventProcessed>
{
    public string LensDeviceId { get; init; } = string.Empty;
    public IEnumerable<LinkQualityEventProcessed> BatchedData { get; init; } = [];
}

public record TwaEventBatch : IEvent, IBatchedAcousticEvent<TwaEventProcessed>
{
    public string LensDeviceId { get; init; } = string.Empty;
    public IEnumerable<TwaEventProcessed> BatchedData { get; init; } = [];
}

// A room's own settings (023 keeps them).

public record MtrSettingsRequested : IEvent;

public record MtrSettingValueRequested : IEvent
{
    public string Name { get; init; } = string.Empty;
}

public record MtrSettingUpdateRequested : IEvent
{
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Value is always text, whatever type the setting holds.
    /// </summary>
    public string Value { get; init; } = string.Empty;
}

/// <summary>
/// The outcome of an MtrSettingUpdateRequested; ErrorDesc holds the failure's message.
/// </summary>
public record MtrSettingUpdated : IEvent
{
    public string Name { get; init; } = string.Empty;
    public bool Status { get; init; }
    public string ErrorDesc { get; init; } = string.Empty;
}

// The tenant's call usage of the last seven days (037 answers each request once).

public record GetCallUsageRequested : LensClientApiMessage, IEvent
{
    public string JwtToken { get; init; } = string.Empty;
    /// <summary>
    /// TenantToken is nullable here, while the JWT and tenant id default to empty text.
    /// </summary>
    public string? TenantToken { get; init; }
    public string TenantId { get; init; } = string.Empty;
}

public record CallUsageRetrieved : LensClientApiMessage, IEvent
{
    /// <summary>
    /// A failed lookup can be sent with IsSuccess false and the default empty list. A success with
    /// no calls also has an empty list, so IsSuccess is what tells the two apart.
    /// </summary>
    public IImmutableList<Data.CallDurationForApp> CallDurationByApp { get; init; } = ImmutableList<Data.CallDurationForApp>.Empty;
    public bool IsSuccess { get; init; }
}
