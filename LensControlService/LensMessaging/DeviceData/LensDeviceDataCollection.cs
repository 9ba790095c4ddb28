/*
 * Keeps an in-memory model of the proxy agent, the application, an optional host PC, the signed-in
 * user and the attached devices, and turns it into full state snapshots and single change
 * messages. Device changes from the Add and Update methods end in ScheduleDeviceUpdate, which
 * stores the record in devices and the update type in both updates (the pending queue) and
 * mostRecentUpdate (the last type seen). NextDeviceInfoUpdate drains updates one device per read,
 * while DeviceInfoStateData rebuilds a list of connected devices and purges those last marked
 * REMOVED. Both outputs throw InvalidOperationException until the proxy agent id and version, the
 * application, the enumerated device list and, for room systems, the host PC are all present. In
 * room-system mode device connections are routed through the host PC instead of straight to the
 * application.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.DeviceStructures;

namespace LensControlService.LensMessaging.DeviceData;

internal class LensDeviceDataCollection : ILensDeviceDataCollection
{
    /// <summary>
    /// Set by CheckReadiness once every required piece is present; nothing in this class resets it,
    /// so it stays set after Reset even though the outputs then throw again.
    /// </summary>
    public ManualResetEventSlim Ready { get; } = new ManualResetEventSlim();
    /// <summary>
    /// Device ids are compared case-insensitively here and in parentToChildren. The other maps use
    /// ordinal keys, which is why ids are lowercased at entry points.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceInfoStateEntityData> devices =
        new (StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last update type per device id, kept after the pending entry is consumed; Reset uses it to
    /// requeue connected devices and the snapshot uses it to purge devices last marked REMOVED.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> mostRecentUpdate = new ();
    /// <summary>
    /// Pending update types per device id; a second update for the same id before it is read
    /// overwrites the first, so only the latest type is sent.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> updates = new ();
    /// <summary>
    /// Filled by AddParent; UpdateDevice uses it to add adapter connections to a parent, and
    /// UpdatePeripheralConnectedDevices uses it to disconnect children.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentBag<string>> parentToChildren =
        new (StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The three proxy agent fields are copied into every outgoing record; a blank id or version
    /// keeps the collection not ready.
    /// </summary>
    private string proxyAgentId = string.Empty;
    private string proxyAgentVersion = string.Empty;
    private string proxyAgent = string.Empty;

    /// <summary>
    /// Set by the first AddEnumeratedDevices call and not cleared by Reset, so later enumerations
    /// are ignored for the life of the object.
    /// </summary>
    private bool deviceListReceived = false;
    /// <summary>
    /// Only ever set to true; there is no way back to the plain application layout.
    /// </summary>
    private bool isRoomSystem = false;
    private DeviceInfoStateEntityData? application;
    private DeviceInfoStateEntityData? hostPc;
    private Connection? userConnection;

    /// <summary>
    /// Each read rebuilds the list, throws when not ready, and as a side effect drops devices last
    /// marked REMOVED from devices.
    /// </summary>
    public List<DeviceInfoStateEntityData> DeviceInfoStateData => CalculateDeviceInfoState();
    /// <summary>
    /// Each read removes one pending entry from updates, so reading it twice yields two different
    /// messages.
    /// </summary>
    public DeviceInfoUpdateData? NextDeviceInfoUpdate
    {
        get
        {
            ThrowIfNotReady();
            return CalculateNextDeviceInfoUpdate();
        }
    }

    public DeviceInfoStateEntityData? GetDevice(string deviceId)
    {
        // A null id throws NullReferenceException from ToLower rather than returning null.
        return devices.GetValueOrDefault(deviceId.ToLower());
    }

    /// <summary>
    /// Clears the agent, application and host PC so the collection is not ready again, but keeps
    /// the user connection, room-system flag, enumerated-list flag and parent map. Disconnected
    /// devices are forgotten in all three maps; connected ones get their last update type requeued
    /// so the next drain announces them again, e.g. a connected device whose last CHANGED was
    /// already sent gets CHANGED queued once more. ConcurrentDictionary allows removing entries
    /// while its values are being enumerated.
    /// </summary>
    public void Reset()
    {
        proxyAgent = string.Empty;
        proxyAgentId = string.Empty;
        proxyAgentVersion = string.Empty;
        application = null;
        hostPc = null;

        foreach (var d in devices.Values)
        {
            if (!d.Connected)
            {
                // Uses the stored record's id as the key for the ordinal maps, so their entries
                // are removed only if they were written with the same casing.
                devices.TryRemove(d.DeviceId, out _);
                updates.TryRemove(d.DeviceId, out _);
                mostRecentUpdate.TryRemove(d.DeviceId, out _);
            }
            else if (mostRecentUpdate.TryGetValue(d.DeviceId, out var latestUpdate))
            {
                updates[d.DeviceId] = latestUpdate;
            }
        }
    }

    public void SetAsRoomSystem()
    {
        isRoomSystem = true;
    }

    /// <summary>
    /// Only the id is lowercased; name and version are stored as given, and a blank version keeps
    /// readiness false.
    /// </summary>
    public void AddProxyAgent(string name, string id, string version)
    {
        proxyAgent = name;
        proxyAgentId = id.ToLower();
        proxyAgentVersion = version;
        CheckReadiness();
    }

    public void AddApplication(DeviceInfoStateEntityData applicationData)
    {
        // The copy gets a lowercased id and empty lists; its connections are built fresh by
        // CalculateApplicationConnections each time a snapshot is made.
        application = applicationData with
        {
            DeviceId = applicationData.DeviceId.ToLower(),
            Capabilities = new List<string>(),
            Connections = new List<Connection>(),
            DeviceSpecificInfo = new DeviceSpecificInfo()
        };
        CheckReadiness();
    }

    public void AddHostPc(DeviceInfoStateEntityData hostPcData)
    {
        // Unlike the application, the host PC keeps its DeviceSpecificInfo, which
        // CalculateHostPcData later copies.
        hostPc = hostPcData with
        {
            DeviceId = hostPcData.DeviceId.ToLower(),
            Capabilities = new List<string>(),
            Connections = new List<Connection>()
        };
        CheckReadiness();
    }

    /// <summary>
    /// A null or empty subject removes the user connection; user info does not take part in
    /// readiness.
    /// </summary>
    public void AddUserInfo(string subject, string mail, string userName, string fullName)
    {
        if (string.IsNullOrEmpty(subject))
        {
            userConnection = null;
            return;
        }

        userConnection = new Connection
        {
            Connected = true,
            To = subject,
            Mail = mail,
            FullName = fullName,
            UserName = userName,
            Protocol = "auth",
            TargetEntityType = "user",
            Via = new List<string>(),
            Stats = new Stats { Type = "auth" }
        };
    }

    /// <summary>
    /// Derives Connected from the update type: ADDED gives true, CHANGED gives true unless State is
    /// NOT_CONNECTED, and any other type such as REMOVED gives false. The id is used as given, and
    /// the stored record replaces any previous one for that id.
    /// </summary>
    public void UpdateDevice(DeviceInfoStateEntityData device, string updateType)
    {
        var isUpdateAvailable = device.IsUpdateAvailable;
        var updateVersion = device.UpdateVersion;
        // Carries firmware-update info forward when the incoming record has none, e.g. a stored
        // UpdateVersion of 2.0 survives a CHANGED record with an empty UpdateVersion, together
        // with its IsUpdateAvailable.
        if (string.IsNullOrEmpty(updateVersion) && devices.TryGetValue(device.DeviceId, out var existingDevice))
        {
            isUpdateAvailable = existingDevice.IsUpdateAvailable;
            updateVersion = existingDevice.UpdateVersion;
        }

        // Connections is assigned the incoming list itself, so the adapter connections added below
        // are appended to the caller's list as well.
        var updatedDevice = device with
        {
            Capabilities = new List<string>(),
            Connections = device.Connections,
            IsUpdateAvailable = isUpdateAvailable,
            UpdateVersion = updateVersion,
            Connected = updateType switch
            {
                "ADDED" => true,
                "CHANGED" => device.State != DeviceState.NOT_CONNECTED,
                _ => false
            }
        };

        // For a known parent each child gets an adapter connection carrying the parent's new
        // Connected flag.
        if (parentToChildren.TryGetValue(device.DeviceId, out var attachedDevices))
        {
            foreach (var t in attachedDevices)
            {
                var childParentConnection = new Connection
                {
                    Connected = updatedDevice.Connected,
                    From = device.DeviceId,
                    To = t,
                    TargetEntityType = "device",
                    Type = "adapter"
                };

                // Skips a child that already has a connection to it, so repeated updates do not
                // duplicate adapter links.
                if (!updatedDevice.Connections.Any(c => c.To == childParentConnection.To))
                {
                    updatedDevice.Connections.Add(childParentConnection);
                }
            }
        }

        ScheduleDeviceUpdate(updatedDevice, updateType);
    }

    /// <summary>
    /// Builds a record keyed by the peripheral's MAC address, schedules it, then schedules or
    /// disconnects the devices attached behind it with the same update type.
    /// </summary>
    public void UpdatePeripheral(DeviceAttachedPeripheral device, string parentDeviceId, bool isRemoved)
    {
        // Maps the reported link name to a protocol; any other value becomes Unknown.
        var connectionType = device.Connection switch
        {
            "IP LLN" => "IP",
            "A2B" => "A2B",
            _ => "Unknown"
        };

        // after AttachedDevicesReceived there message are checking if device is new,
        // but if device is already exists then is removed and created again.
        // To avoid this case, check if application know about it and decide to send CHANGED instead of REMOVED/ADDED
        var connected = device.Status == $"{ConnectionState.CONNECTED}".ToLower() && !isRemoved;
        // REMOVED wins when isRemoved is set; ADDED only for a connected MAC not yet in devices;
        // every other case, including a known or disconnected peripheral, is CHANGED.
        var updateType = "CHANGED";
        if (isRemoved)
        {
            updateType = "REMOVED";
        }
        else if (connected && !devices.ContainsKey(device.DeviceInfo.MacAddress))
        {
            updateType = "ADDED";
        }

        // Connected peripherals get State NOT_UPDATING, so UpdateDevice keeps them connected for
        // CHANGED; disconnected ones get NOT_CONNECTED, which makes CHANGED resolve to false.
        var updatedDevice = new DeviceInfoStateEntityData
        {
            DeviceType = device.DeviceType,
            DeviceId = device.DeviceInfo.MacAddress,
            ProductName = device.DeviceInfo.ProductName,
            DeviceName = device.DeviceInfo.SystemName,
            SoftwareVersion = device.DeviceInfo.SoftwareVersion,
            DeviceSpecificInfo = new DeviceSpecificInfo
            {
                MacAddress = device.DeviceInfo.MacAddress,
                ComponentVersions = new ComponentVersions()
            },
            ConnectionTypeToHostPc = connectionType,
            State = connected ? DeviceState.NOT_UPDATING : DeviceState.NOT_CONNECTED,
            Connected = connected,
            Connections = isRemoved
                ? new List<Connection>()
                : new List<Connection>(1)
                {
                    new ()
                    {
                        Connected = connected,
                        From = device.DeviceInfo.MacAddress,
                        To = parentDeviceId,
                        Protocol = connectionType,
                        TargetEntityType = "device",
                        Via = new List<string>(),
                        Stats = new Stats()
                    }
                },
            AdditionalViaDevices = connected ? new List<string>(1) { parentDeviceId } : new List<string>()
        };

        // The peripheral is scheduled before its attached devices.
        UpdateDevice(updatedDevice, updateType);

        // Builds the attached device records from the peripheral's own device info, not from what
        // is stored.
        var attachedDevices = GetPeripheralAttachedDevices(device, connected);
        UpdatePeripheralConnectedDevices(attachedDevices, updatedDevice, connected, updateType);
    }

    /// <summary>
    /// When connected, each attached device is registered under the parent and scheduled with the
    /// parent's update type. Otherwise every child known from the parent map is scheduled as a bare
    /// record holding only its id and Connected false, which replaces the fuller stored record
    /// apart from carried-forward update info.
    /// </summary>
    private void UpdatePeripheralConnectedDevices(List<DeviceInfoStateEntityData> attachedDevices,
        DeviceInfoStateEntityData parent,
        bool connected, string updateType)
    {
        if (connected)
        {
            attachedDevices.ForEach(i =>
            {
                AddParent(i.DeviceId, parent.DeviceId);
                UpdateDevice(i, updateType);
            });
        }
        else if (!connected && parentToChildren.TryGetValue(parent.DeviceId, out var children))
        {
            // Children come from the parent map, not from the peripheral's current list, so
            // devices attached earlier are also disconnected.
            foreach (var child in children)
            {
                var disconnectedChild = new DeviceInfoStateEntityData { DeviceId = child, Connected = false };
                UpdateDevice(disconnectedChild, updateType);
            }
        }
    }

    /// <summary>
    /// Creates one record per attached device, keyed by serial number, with a single connection
    /// pointing at the peripheral's MAC address and, when connected, that MAC as an extra via hop.
    /// </summary>
    private List<DeviceInfoStateEntityData> GetPeripheralAttachedDevices(DeviceAttachedPeripheral device,
        bool connected)
    {
        var dataModels = new List<DeviceInfoStateEntityData>();
        foreach (var attachedDevice in device.DeviceInfo.ConnectedDevices)
        {
            var deviceInfo = new DeviceInfoStateEntityData
            {
                DeviceType = attachedDevice.DeviceType,
                DeviceId = attachedDevice.SerialNumber,
                ProductName = attachedDevice.ProductName,
                DeviceName = attachedDevice.SystemName,
                SoftwareVersion = attachedDevice.SoftwareVersion,
                State = connected ? DeviceState.NOT_UPDATING : DeviceState.NOT_CONNECTED,
                Connected = connected,
                Connections = new List<Connection>(1)
                {
                    new ()
                    {
                        Connected = connected,
                        From = attachedDevice.SerialNumber,
                        To = device.DeviceInfo.MacAddress,
                        Protocol = attachedDevice.ConnectionType,
                        TargetEntityType = "device",
                        Via = new List<string>(),
                        Stats = new Stats()
                    }
                },
                AdditionalViaDevices = connected ? new List<string>(1) { device.DeviceInfo.MacAddress } : new List<string>()
            };

            dataModels.Add(deviceInfo);
        }

        return dataModels;
    }

    /// <summary>
    /// Returns false without change when the device is unknown or disconnected; otherwise stores
    /// the new update info and queues CHANGED.
    /// </summary>
    public bool TryUpdateConnectedDeviceDfuInformation(string deviceId, bool isUpdateAvailable, string updateVersion)
    {
        if (!devices.TryGetValue(deviceId, out var device) || !device.Connected)
        {
            return false;
        }

        var updatedDevice = device with { IsUpdateAvailable = isUpdateAvailable, UpdateVersion = updateVersion };

        ScheduleDeviceUpdate(updatedDevice, "CHANGED");

        return true;
    }

    /// <summary>
    /// Writes the record and the update type under the same key in all three maps; the type in
    /// updates is what the next drain sends.
    /// </summary>
    private void ScheduleDeviceUpdate(DeviceInfoStateEntityData device, string updateType)
    {
        devices[device.DeviceId] = device;
        updates[device.DeviceId] = updateType;
        mostRecentUpdate[device.DeviceId] = updateType;
    }

    /// <summary>
    /// Fills devices only on the first call and sets the flag even for an empty list. Records are
    /// stored directly, not through ScheduleDeviceUpdate, so enumerated devices appear in snapshots
    /// but produce no change messages.
    /// </summary>
    public void AddEnumeratedDevices(DevicesEnumerated devicesEnumerated)
    {
        if (deviceListReceived)
        {
            return;
        }

        foreach (var d in devicesEnumerated.DevicesProperties)
        {
            var device = new DeviceInfoStateEntityData
            {
                HardwareModel = string.Empty,
                DeviceType = string.Empty,
                DeviceId = d.LensDeviceId,
                ProductId = d.LensProductId,
                ProductName = d.ProductName,
                DeviceName = d.ProductName,
                Manufacturer = d.ManufacturerName,
                VendorId = d.Vid,
                SoftwareVersion = d.FirmwareVersion,
                DeviceSpecificInfo = new DeviceSpecificInfo
                {
                    BuildCode = d.BuildCode,
                    ComponentVersions = new ComponentVersions
                    {
                        Base = d.FirmwareComponents.Base,
                        Bluetooth = d.FirmwareComponents.Bluetooth,
                        Headset = d.FirmwareComponents.Headset,
                        Pic = d.FirmwareComponents.Pic,
                        Tuning = d.FirmwareComponents.Tuning,
                        Usb = d.FirmwareComponents.Usb
                    },
                    GenesSerialNumber = d.SerialNumber,
                    HeadsetType = "0",
                    ModelId = d.Pid,
                    TattooSerialNumber = d.TattooSerialNumber,
                    Type = string.Empty,
                    VersionHash = string.Empty,
                    MacAddress = d.MacAddress
                },
                Capabilities = new List<string>(),
                Connections = new List<Connection>(),
                Connected = d.Attached
            };

            // The id is stored as given; an existing record with the same id is replaced.
            devices[device.DeviceId] = device;
        }

        deviceListReceived = true;

        CheckReadiness();
    }

    private void ThrowIfNotReady()
    {
        if (!CheckReadiness())
        {
            throw new InvalidOperationException("Collection is not ready yet!");
        }
    }

    /// <summary>
    /// Ready becomes true only when the proxy agent id and version, the application and the
    /// enumerated list are present, plus the host PC in room-system mode. The event is set when
    /// this holds but never reset here; the method returns the current result either way.
    /// </summary>
    private bool CheckReadiness()
    {
        var readiness =
            !string.IsNullOrWhiteSpace(proxyAgentId) &&
            !string.IsNullOrWhiteSpace(proxyAgentVersion) &&
            application != null &&
            deviceListReceived;

        if (isRoomSystem)
        {
            readiness &= hostPc != null;
        }

        if (readiness)
        {
            Ready.Set();
        }

        return readiness;
    }

    /// <summary>
    /// Builds the snapshot in a fixed order: the application, then the host PC in room-system mode,
    /// then each connected device with one extra link to the host PC or the application.
    /// </summary>
    private List<DeviceInfoStateEntityData> CalculateDeviceInfoState()
    {
        ThrowIfNotReady();

        var result = new List<DeviceInfoStateEntityData>();

        var application = CalculateApplicationData();
        if (application != null)
        {
            result.Add(application);
        }

        var hostPc = isRoomSystem ? CalculateHostPcData() : null;
        if (hostPc != null)
        {
            result.Add(hostPc);
        }

        // Devices last marked REMOVED are dropped from devices here; their mostRecentUpdate entry
        // stays, so the purge repeats on every snapshot.
        foreach (var (key, value) in mostRecentUpdate)
        {
            var u = key;
            var type = value;
            if (type == "REMOVED")
            {
                devices.TryRemove(u, out _);
            }
        }

        foreach (var update in devices
                     .Where(d => d.Value.Connected)
                     .Select(d => d.Value)
                 )
        {
            // The connection list is copied so the extra link below does not change the stored
            // record.
            var updatedEntry = update with
            {
                ProxyAgent = proxyAgent,
                ProxyAgentId = proxyAgentId,
                ProxyAgentVersion = proxyAgentVersion,
                Connections = new List<Connection>(update.Connections)
            };
            // In room-system mode the link goes to the host PC with the device's host connection
            // type as protocol; otherwise it goes to the application.
            if (isRoomSystem)
            {
                updatedEntry.Connections.Add(new Connection
                {
                    Connected = update.Connected,
                    From = update.DeviceId,
                    To = hostPc?.DeviceId,
                    TargetEntityType = "device",
                    Protocol = update.ConnectionTypeToHostPc,
                    Stats = new Stats
                    {
                        Type = update.ConnectionTypeToHostPc,
                    },
                    Via = new List<string>(),
                });
            }
            else
            {
                updatedEntry.Connections.Add(new Connection
                {
                    Connected = update.Connected,
                    From = update.DeviceId,
                    To = application?.DeviceId,
                    TargetEntityType = "application",
                    Stats = new Stats(),
                    Via = new List<string>()

                });
            }


            result.Add(updatedEntry);
        }

        return result;
    }

    /// <summary>
    /// Takes an arbitrary pending key, since ConcurrentDictionary has no defined order, and removes
    /// it. A null result also comes back when another thread took the key first or the device was
    /// already purged, so null does not always mean the queue is empty.
    /// </summary>
    private DeviceInfoUpdateData? CalculateNextDeviceInfoUpdate()
    {
        var key = updates.Keys.FirstOrDefault();
        if (key == null)
        {
            return null;
        }

        if (!updates.TryRemove(key, out var updateType))
        {
            return null;
        }

        if (!devices.TryGetValue(key, out var device))
        {
            return null;
        }

        // Lists and DeviceSpecificInfo are copied so the message does not share them with the
        // stored record.
        var update = new DeviceInfoUpdateData
        {
            ProxyAgent = proxyAgent,
            ProxyAgentId = proxyAgentId,
            ProxyAgentVersion = proxyAgentVersion,
            DeviceId = device.DeviceId,
            VendorId = device.VendorId,
            DeviceType = device.DeviceType,
            Manufacturer = device.Manufacturer,
            ProductId = device.ProductId,
            ProductName = device.ProductName,
            DeviceName = device.DeviceName,
            SoftwareVersion = device.SoftwareVersion,
            IsUpdateAvailable = device.IsUpdateAvailable,
            UpdateVersion = device.UpdateVersion,
            Capabilities = new List<string>(),
            Connections = new List<Connection>(device.Connections),
            DeviceSpecificInfo = device.DeviceSpecificInfo != null ? new DeviceSpecificInfo(device.DeviceSpecificInfo) : null,
            UpdateType = updateType,
            Connected = device.Connected
        };

        // In room-system mode an ADDED message carries two links: to the application via the
        // device's extra hops plus the host PC, and to the host PC via the extra hops alone; e.g.
        // a device behind MAC m gets via [m, hostPcId] and [m]. Other types carry only the host PC
        // link.
        if (isRoomSystem)
        {
            if (updateType == "ADDED")
            {
                update.Connections.Add(new Connection
                {
                    Connected = device.Connected,
                    From = device.DeviceId,
                    To = application?.DeviceId,
                    TargetEntityType = "application",
                    Stats = new Stats(),
                    Via = device.AdditionalViaDevices.Append(hostPc?.DeviceId)?.ToList() ?? new List<string> { hostPc?.DeviceId }!
                });
                update.Connections.Add(new Connection
                {
                    Connected = device.Connected,
                    From = device.DeviceId,
                    To = hostPc?.DeviceId,
                    TargetEntityType = "device",
                    Protocol = device.ConnectionTypeToHostPc,
                    Stats = new Stats
                    {
                        Type = device.ConnectionTypeToHostPc,
                    },
                    Via = device.AdditionalViaDevices.Select(d => d)?.ToList() ?? new List<string>()
                });
            }
            else
            {
                update.Connections.Add(new Connection
                {
                    Connected = device.Connected,
                    From = device.DeviceId,
                    To = hostPc?.DeviceId,
                    TargetEntityType = "device",
                    Protocol = device.ConnectionTypeToHostPc,
                    Stats = new Stats
                    {
                        Type = device.ConnectionTypeToHostPc,
                    },
                    Via = device.AdditionalViaDevices.Select(d => d)?.ToList() ?? new List<string>()

                });
            }
        }
        else
        {
            // Outside room-system mode a single link to the application is added, via the device's
            // extra hops.
            update.Connections.Add(new Connection
            {
                Connected = device.Connected,
                From = device.DeviceId,
                To = application?.DeviceId,
                TargetEntityType = "application",
                Stats = new Stats(),
                Via = device.AdditionalViaDevices.Select(d => d)?.ToList() ?? new List<string>()
            });
        }

        return update;
    }

    /// <summary>
    /// The stored application has empty lists, so its connections are computed here and its
    /// DeviceSpecificInfo is left out.
    /// </summary>
    private DeviceInfoStateEntityData? CalculateApplicationData()
    {
        if (application == null)
        {
            return null;
        }

        var applicationData = application with
        {
            ProxyAgent = proxyAgent,
            ProxyAgentId = proxyAgentId,
            ProxyAgentVersion = proxyAgentVersion,
            Connections = CalculateApplicationConnections(),
            DeviceSpecificInfo = null,
            Capabilities = new List<string>()
        };

        return applicationData;
    }

    /// <summary>
    /// The stored host PC's connections are rebuilt each time and its DeviceSpecificInfo is copied
    /// through the copy constructor.
    /// </summary>
    private DeviceInfoStateEntityData? CalculateHostPcData()
    {
        if (hostPc == null)
        {
            return null;
        }

        var hostPcData = hostPc with
        {
            ProxyAgent = proxyAgent,
            ProxyAgentId = proxyAgentId,
            ProxyAgentVersion = proxyAgentVersion,
            Connections = CalculateHostPcConnections(),
            DeviceSpecificInfo = new DeviceSpecificInfo(hostPc.DeviceSpecificInfo),
            Capabilities = new List<string>()
        };

        return hostPcData;
    }

    /// <summary>
    /// The application links first to the host PC in room-system mode, then to the user if any,
    /// then to every stored device, including disconnected ones, each routed via the host PC in
    /// room-system mode.
    /// </summary>
    private List<Connection> CalculateApplicationConnections()
    {
        var connections = isRoomSystem
            ? new List<Connection>
            {
                new ()
                {
                    Connected = true,
                    From = application?.DeviceId,
                    To = hostPc?.DeviceId,
                    TargetEntityType = "device"
                }
            }
            : new List<Connection>();

        if (userConnection != null)
        {
            // The user connection is copied with the application as its source, so the stored user
            // connection keeps no source id.
            var conn = userConnection with
            {
                From = application?.DeviceId,
                Via = userConnection.Via,
                Stats = userConnection.Stats
            };

            connections.Add(conn);
        }

        foreach (var (_, d) in devices)
        {
            connections.Add(new Connection
            {
                Connected = d.Connected,
                From = application?.DeviceId,
                To = d.DeviceId,
                TargetEntityType = "device",
                Stats = new Stats(),
                Via = isRoomSystem ? new List<string>(1) { hostPc?.DeviceId! } : new List<string>()
            });
        }

        return connections;
    }

    /// <summary>
    /// The host PC links to the application and then to every stored device, connected or not,
    /// using each device's host connection type.
    /// </summary>
    private List<Connection> CalculateHostPcConnections()
    {
        var connections = new List<Connection>
        {
            new ()
            {
                Connected = true,
                From = hostPc?.DeviceId,
                To = application?.DeviceId,
                TargetEntityType = "application"
            }
        };

        foreach (var (_, d) in devices)
        {
            connections.Add(new Connection
            {
                Connected = d.Connected,
                From = hostPc?.DeviceId,
                To = d.DeviceId,
                Protocol = d.ConnectionTypeToHostPc,
                TargetEntityType = "device",
                Stats = new Stats
                {
                    Type = d.ConnectionTypeToHostPc,
                },
                Via = new List<string>()
            });
        }

        return connections;
    }

    /// <summary>
    /// Reads the software version and IPv4 address settings, falling back to stored values for
    /// blank ones, and returns without queuing anything when both match the stored record; e.g.
    /// stored 1.2 and a setting of 1.3 queues CHANGED with 1.3. UpdateDevice then recomputes
    /// Connected from the stored State.
    /// </summary>
    public void SendDeviceInfoUpdateMessageWithUpdatedSettings(DeviceSettingsRead settingList, string lensDeviceId)
    {
        if (!settingList.Settings.Any())
        {
            return;
        }

        var device = GetDevice(lensDeviceId);
        if (device is null)
        {
            return;
        }

        var version = GetSettingStringValue(settingList, "Device Info Version SW");
        var ip = GetSettingStringValue(settingList, DevicePropertyNames.Ipv4AddrPropName);
        version = string.IsNullOrWhiteSpace(version) ? device.SoftwareVersion : version;
        ip = string.IsNullOrWhiteSpace(ip) ? device.DeviceSpecificInfo?.Ipv4Address : ip;

        if (device.SoftwareVersion == version && device.DeviceSpecificInfo?.Ipv4Address == ip)
        {
            return;
        }

        var updatedDevice = device with
        {
            SoftwareVersion = string.IsNullOrWhiteSpace(version) ? device.SoftwareVersion : version,
            DeviceSpecificInfo = device.DeviceSpecificInfo != null
                ? device.DeviceSpecificInfo with
                {
                    Ipv4Address = string.IsNullOrWhiteSpace(ip) ? device.DeviceSpecificInfo.Ipv4Address : ip
                }
                : null
        };
        UpdateDevice(updatedDevice, "CHANGED");
    }

    /// <summary>
    /// Matches setting names case-insensitively and returns the first non-blank value; no match, an
    /// empty list or an exception during the search all give an empty string.
    /// </summary>
    private static string GetSettingStringValue(DeviceSettingsRead settingsList, string prop)
    {
        try
        {
            if (!settingsList.Settings.Any())
                return string.Empty;

            foreach (var setting in settingsList.Settings)
            {
                if (String.Equals(setting.Name, prop, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(setting?.ValueString))
                        return setting.ValueString;
                }
            }
        }
        catch (Exception)
        {
            return string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Going offline marks every device disconnected with CHANGED. Coming back online only marks
    /// devices that have at least one connected link, e.g. a device whose only link is disconnected
    /// is skipped. It calls ScheduleDeviceUpdate directly, so State is not consulted and no adapter
    /// links are added.
    /// </summary>
    public void ChangeConnectionState(bool connected)
    {
        foreach (var d in devices.Values)
        {
            if (connected && !d.Connections.Any(c => c.Connected))
            {
                continue;
            }

            ScheduleDeviceUpdate(d with { Connected = connected }, "CHANGED");
        }
    }

    /// <summary>
    /// Returns a new list, so later changes to the collection do not alter it.
    /// </summary>
    public List<DeviceInfoStateEntityData> GetConnectedDevices()
    {
        return devices.Values.Where(d => d.Connected).ToList();
    }

    public void AddParent(string childDeviceId, string parentDeviceId)
    {
        // Ids are lowercased; the parent map ignores case, so a lookup by parent id matches any casing.
        childDeviceId = childDeviceId.ToLower();
        parentDeviceId = parentDeviceId.ToLower();

        // The Contains check keeps a child from being listed twice under the same parent.
        var children = parentToChildren.GetOrAdd(parentDeviceId, new ConcurrentBag<string>());
        if (!children.Contains(childDeviceId))
        {
            children.Add(childDeviceId);
        }
    }

    /// <summary>
    /// Children are stored lowercased by AddParent and matched here with ordinal string equality,
    /// so the id must already be lowercase to be found. ConcurrentBag cannot remove a given item,
    /// so each matching bag is replaced by a filtered copy; a parent left with no children keeps
    /// its empty entry.
    /// </summary>
    public void RemoveParent(string childDeviceId)
    {
        foreach (var (key, value) in parentToChildren)
        {
            if (value.Contains(childDeviceId))
            {
                parentToChildren[key] = new ConcurrentBag<string>(value.Where(c => c != childDeviceId));
            }
        }
    }
}
