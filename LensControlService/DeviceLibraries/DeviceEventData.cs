/*
 * Holds one device notification as a record, so two instances are equal when all their property
 * values match, and a with-expression copies one while changing only the named properties.
 */
using System.Collections.Concurrent;

using LensControlService.Utilities;

namespace LensControlService.DeviceLibraries;

public record DeviceNotificationData
{
    public string BusDeviceId { get; init; }
    public string ParentBusDeviceId { get; init; }
    /// <summary>
    /// Unlike most properties here, ParentPid, ParentVid, ParentSerialNumber and ParentConnection
    /// use set, so they can be filled in after the object is built.
    /// </summary>
    public int ParentPid { get; set; }
    public int ParentVid { get; set; }
    public string ParentSerialNumber { get; set; }
    public DeviceConnection Connection { get; init; }
    public DeviceConnection ParentConnection { get; set; }
    public string Name { get; init; }
    public int Vid { get; init; }
    public int Pid { get; init; }
    public int HeadsetPid { get; init; }
    public DeviceState State { get; init; }
    /// <summary>
    /// Nullable, so null can mark a missing state; the other enum properties take their zero value
    /// when not initialised.
    /// </summary>
    public MultiComponentState? MultiComponentState { get; init; }
    public DeviceConnection Enumerator { get; init; }
    public string Library { get; init; }
    public string Interface { get; init; }
    public string HandledBy { get; init; }
    public string SerialNumber { get; init; }
    public DeviceDfuProtocol DfuProtocol { get; init; }
    public string Address { get; init; }
    public DeviceType DeviceType { get; init; }
    public bool IsAbleToBePrimaryForCallControl { get; init; }
    public bool IsLanguageChangeForbidden { get; init; }
    public bool HasChargeCase { get; init; }
    public DeviceEncryption DeviceEncryption { get; init; }

    /// <summary>
    /// Sets every string property to empty so none starts as null, and sets DeviceType to Unknown.
    /// </summary>
    public DeviceNotificationData()
    {
        BusDeviceId = string.Empty;
        ParentBusDeviceId = string.Empty;
        ParentSerialNumber = string.Empty;
        Name = string.Empty;
        Library = string.Empty;
        Interface = string.Empty;
        HandledBy = string.Empty;
        SerialNumber = string.Empty;
        Address = string.Empty;
        DeviceType = DeviceType.Unknown;
    }
}
