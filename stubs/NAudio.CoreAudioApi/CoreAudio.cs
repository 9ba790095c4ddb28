// Stand-in for the part of NAudio.Wasapi's Core Audio API (NAudio.CoreAudioApi) that the tray calls
// (020's AudioDeviceWatcher, AudioDevice, AudioDeviceSession), for Linux, where Windows Core Audio
// is missing. Not NAudio itself: endpoints come from NAudio.endpoints.json beside the app; control
// file NAudio.control, action log NAudio.actions.log beside it. Windows builds use NAudio.Wasapi.
using System.Collections;
using System.Runtime.InteropServices;
using System.Text.Json;
using NAudio.CoreAudioApi.Interfaces;
using StandIn;

namespace NAudio.CoreAudioApi.Interfaces
{
    /// <summary>
    /// This stub calls only OnDefaultDeviceChanged and OnDeviceStateChanged, from lines of the
    /// control file; no device is ever added or removed and no property changes, while Windows can
    /// report all five.
    /// </summary>
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);

        void OnDeviceAdded(string pwstrDeviceId);

        void OnDeviceRemoved(string deviceId);

        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);

        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }

    /// <summary>The session states as Core Audio numbers them (Connected is Core Audio's active).</summary>
    public enum AudioSessionState
    {
        AudioSessionStateInactive = 0,
        AudioSessionStateConnected = 1,
        AudioSessionStateExpired = 2,
    }
}

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render,
        Capture,
        All,
    }

    public enum Role
    {
        Console,
        Multimedia,
        Communications,
    }

    /// <summary>
    /// NAudio also has All, the union of the four states; here such a mask must be built from the
    /// flags.
    /// </summary>
    [Flags]
    public enum DeviceState
    {
        Active = 1,
        Disabled = 2,
        NotPresent = 4,
        Unplugged = 8,
    }

    public struct PropertyKey
    {
        public Guid formatId;
        public int propertyId;

        public PropertyKey(Guid formatId, int propertyId)
        {
            this.formatId = formatId;
            this.propertyId = propertyId;
        }
    }

    public class PropertyStoreProperty
    {
        internal PropertyStoreProperty(object value) => Value = value;

        public object Value { get; }
    }

    public class PropertyStore
    {
        private readonly Dictionary<PropertyKey, string> values;

        internal PropertyStore(Dictionary<PropertyKey, string> values) => this.values = values;

        public bool Contains(PropertyKey key) => values.ContainsKey(key);

        /// <summary>
        /// Every value is the string read from the data file, whereas NAudio converts each stored
        /// variant to its own type.
        /// </summary>
        public PropertyStoreProperty this[PropertyKey key] => new(values[key]);
    }

    public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

    public class AudioVolumeNotificationData
    {
        internal AudioVolumeNotificationData(bool muted, float masterVolume, Guid guid)
        {
            Muted = muted;
            MasterVolume = masterVolume;
            Guid = guid;
        }

        public bool Muted { get; }

        public float MasterVolume { get; }

        /// <summary>The context of whoever made the change: empty when this app set it.</summary>
        public Guid Guid { get; }
    }

    /// <summary>The endpoint's volume and mute, shared by every MMDevice of the same endpoint.</summary>
    public class AudioEndpointVolume
    {
        /// <summary>
        /// Only Mute is offered; NAudio's class also reads and sets the master volume and the
        /// channel volumes, which here change only through volume lines of the control file.
        /// </summary>
        private readonly Endpoint endpoint;
        private AudioEndpointVolumeNotificationDelegate? handlers;

        internal AudioEndpointVolume(Endpoint endpoint) => this.endpoint = endpoint;

        public event AudioEndpointVolumeNotificationDelegate OnVolumeNotification
        {
            add
            {
                lock (endpoint)
                {
                    handlers += value;
                    endpoint.Volumes.Add(this);
                }
            }

            remove
            {
                lock (endpoint)
                {
                    handlers -= value;
                    if (handlers == null)
                    {
                        endpoint.Volumes.Remove(this);
                    }
                }
            }
        }

        /// <summary>A change, whoever makes it, is reported to every subscriber of the endpoint.</summary>
        public bool Mute
        {
            get => endpoint.Muted;
            set
            {
                Host.Files.Log($"Mute {endpoint.Id} {(value ? "true" : "false")}{(endpoint.Muted == value ? " (unchanged)" : string.Empty)}");
                endpoint.Change(value, endpoint.Volume, Guid.Empty);
            }
        }

        internal void Detach()
        {
            lock (endpoint)
            {
                handlers = null;
                endpoint.Volumes.Remove(this);
            }
        }

        internal void Notify(AudioVolumeNotificationData data) => handlers?.Invoke(data);
    }

    /// <summary>
    /// The volume is only kept in memory and changes nothing, while NAudio's sets the session
    /// volume through Core Audio.
    /// </summary>
    public class SimpleAudioVolume
    {
        /// <summary>This app's own session volume, full until set.</summary>
        public float Volume { get; set; } = 1.0f;
    }

    public class AudioSessionControl
    {
        internal AudioSessionControl(uint processId, AudioSessionState state)
        {
            GetProcessID = processId;
            State = state;
        }

        /// <summary>
        /// Fixed when the data file is read, since no control line changes a session; NAudio's
        /// reads the current state on each get.
        /// </summary>
        public AudioSessionState State { get; }

        public uint GetProcessID { get; }
    }

    public class SessionCollection
    {
        private readonly List<AudioSessionControl> sessions;

        internal SessionCollection(List<AudioSessionControl> sessions) => this.sessions = sessions;

        public int Count => sessions.Count;

        public AudioSessionControl this[int index] => sessions[index];
    }

    public class AudioSessionManager
    {
        private readonly Endpoint endpoint;

        internal AudioSessionManager(Endpoint endpoint)
        {
            this.endpoint = endpoint;
            RefreshSessions();
        }

        public SessionCollection Sessions { get; private set; }

        public SimpleAudioVolume SimpleAudioVolume { get; } = new();

        public void RefreshSessions() => Sessions = new SessionCollection(new List<AudioSessionControl>(endpoint.Sessions));
    }

    public class MMDevice : IDisposable
    {
        private readonly Endpoint endpoint;
        private AudioEndpointVolume? volume;
        private AudioSessionManager? sessionManager;

        internal MMDevice(Endpoint endpoint) => this.endpoint = endpoint;

        public string ID => endpoint.Id;

        public string FriendlyName => endpoint.FriendlyName;

        public string DeviceFriendlyName => endpoint.DeviceFriendlyName;

        public PropertyStore Properties => new(endpoint.Properties);

        public AudioEndpointVolume AudioEndpointVolume => volume ??= new AudioEndpointVolume(endpoint);

        public AudioSessionManager AudioSessionManager => sessionManager ??= new AudioSessionManager(endpoint);

        public void Dispose() => volume?.Detach();
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        private readonly List<MMDevice> devices;

        internal MMDeviceCollection(List<MMDevice> devices) => this.devices = devices;

        public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDeviceEnumerator
    {
        /// <summary>
        /// Each enumerator starts the shared host, which reads the endpoints file and opens the
        /// control file the first time only; NAudio's creates a Core Audio enumerator instead.
        /// </summary>
        public MMDeviceEnumerator() => Host.Start();

        /// <summary>
        /// Always returns 0, and a registered client is kept for the life of the process.
        /// </summary>
        public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (Host.Clients)
            {
                Host.Clients.Add(client);
            }

            Host.Files.Log("RegisterEndpointNotificationCallback");
            return 0;
        }

        /// <summary>Throws, as Core Audio does, when the flow has no active endpoint.</summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            var endpoint = Host.Default(dataFlow, role)
                ?? throw new COMException("No active endpoint for " + dataFlow, unchecked((int)0x80070490));
            return new MMDevice(endpoint);
        }

        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
            new(Host.Endpoints
                .Where(e => (dataFlow == DataFlow.All || e.Flow == dataFlow) && (e.State & dwStateMask) != 0)
                .Select(e => new MMDevice(e))
                .ToList());
    }

    /// <summary>One endpoint of the data file, with its state as it changes.</summary>
    internal sealed class Endpoint
    {
        public string Id = string.Empty;
        public string FriendlyName = string.Empty;
        public string DeviceFriendlyName = string.Empty;
        public DataFlow Flow;
        public DeviceState State = DeviceState.Active;
        public bool Muted;
        public float Volume = 1.0f;
        public Dictionary<PropertyKey, string> Properties = new();
        public List<AudioSessionControl> Sessions = new();
        public readonly HashSet<AudioEndpointVolume> Volumes = new();

        /// <summary>Core Audio reports a real change only, on its own thread.</summary>
        public void Change(bool muted, float volume, Guid context)
        {
            List<AudioEndpointVolume> subscribers;
            lock (this)
            {
                if (Muted == muted && Volume == volume)
                {
                    return;
                }

                Muted = muted;
                Volume = volume;
                subscribers = Volumes.ToList();
            }

            var data = new AudioVolumeNotificationData(muted, volume, context);
            Host.Files.Post(() => subscribers.ForEach(s => s.Notify(data)));
        }
    }

    /// <summary>The endpoints, the defaults and the registered clients, shared by all enumerators.</summary>
    internal static class Host
    {
        public static readonly List<IMMNotificationClient> Clients = new();
        public static readonly List<Endpoint> Endpoints = new();
        private static readonly Dictionary<(DataFlow, Role), Endpoint> defaults = new();
        private static StandInFiles? files;

        public static StandInFiles Files => files!;

        public static void Start()
        {
            lock (Endpoints)
            {
                if (files != null)
                {
                    return;
                }

                files = new StandInFiles("NAudio", OnControlLine);
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NAudio.endpoints.json");
                try
                {
                    Load(path);
                    files.Log($"init: {Endpoints.Count} endpoint(s) from {path}");
                }
                catch (Exception ex)
                {
                    Endpoints.Clear();
                    files.Log($"init error: {path}: {ex.Message}");
                }
            }
        }

        /// <summary>The endpoint set as default for the role, while active; else the flow's first active one.</summary>
        public static Endpoint? Default(DataFlow flow, Role role)
        {
            lock (Endpoints)
            {
                return defaults.TryGetValue((flow, role), out var e) && e.State == DeviceState.Active
                    ? e
                    : Endpoints.FirstOrDefault(x => x.Flow == flow && x.State == DeviceState.Active);
            }
        }

        private static void Load(string path)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var item in doc.RootElement.GetProperty("endpoints").EnumerateArray())
            {
                var e = new Endpoint
                {
                    Id = item.GetProperty("id").GetString()!,
                    FriendlyName = item.GetProperty("friendlyName").GetString()!,
                    DeviceFriendlyName = item.GetProperty("deviceFriendlyName").GetString()!,
                    Flow = (DataFlow)Enum.Parse(typeof(DataFlow), item.GetProperty("flow").GetString()!, true),
                };
                if (item.TryGetProperty("state", out var state))
                {
                    e.State = (DeviceState)Enum.Parse(typeof(DeviceState), state.GetString()!, true);
                }

                if (item.TryGetProperty("muted", out var muted))
                {
                    e.Muted = muted.GetBoolean();
                }

                if (item.TryGetProperty("volume", out var volume))
                {
                    e.Volume = volume.GetSingle();
                }

                if (item.TryGetProperty("properties", out var properties))
                {
                    foreach (var p in properties.EnumerateObject())
                    {
                        e.Properties[ParseKey(p.Name)] = p.Value.GetString()!;
                    }
                }

                if (item.TryGetProperty("sessions", out var sessions))
                {
                    foreach (var s in sessions.EnumerateArray())
                    {
                        e.Sessions.Add(new AudioSessionControl(s.GetProperty("processId").GetUInt32(),
                            (AudioSessionState)Enum.Parse(typeof(AudioSessionState), s.GetProperty("state").GetString()!, true)));
                    }
                }

                Endpoints.Add(e);
            }
        }

        /// <summary>"{format guid} property id", as Windows writes a property key.</summary>
        private static PropertyKey ParseKey(string text)
        {
            var parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            return new PropertyKey(Guid.Parse(parts[0]), int.Parse(parts[1]));
        }

        /// <summary>
        /// "mute &lt;id&gt; true|false", "volume &lt;id&gt; &lt;0..1&gt;", "default &lt;id&gt; [role]",
        /// "state &lt;id&gt; Active|Disabled|NotPresent|Unplugged".
        /// </summary>
        private static void OnControlLine(string line)
        {
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            Endpoint? e;
            lock (Endpoints)
            {
                e = words.Length < 2 ? null : Endpoints.FirstOrDefault(x => string.Equals(x.Id, words[1], StringComparison.OrdinalIgnoreCase));
            }

            if (e == null)
            {
                Files.Log("control error: unknown endpoint");
                return;
            }

            var arg = words.Length > 2 ? words[2] : string.Empty;
            if (words[0] == "mute" && bool.TryParse(arg, out var muted))
            {
                e.Change(muted, e.Volume, Guid.NewGuid());
            }
            else if (words[0] == "volume" && float.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var volume))
            {
                e.Change(e.Muted, volume, Guid.NewGuid());
            }
            else if (words[0] == "default" && (arg.Length == 0 || Enum.IsDefined(typeof(Role), arg)))
            {
                var roles = arg.Length == 0 ? new[] { Role.Console, Role.Multimedia, Role.Communications } : new[] { (Role)Enum.Parse(typeof(Role), arg) };
                lock (Endpoints)
                {
                    foreach (var role in roles)
                    {
                        defaults[(e.Flow, role)] = e;
                    }
                }

                foreach (var role in roles)
                {
                    ForEachClient(c => c.OnDefaultDeviceChanged(e.Flow, role, e.Id));
                }
            }
            else if (words[0] == "state" && Enum.IsDefined(typeof(DeviceState), arg))
            {
                lock (Endpoints)
                {
                    e.State = (DeviceState)Enum.Parse(typeof(DeviceState), arg);
                }

                ForEachClient(c => c.OnDeviceStateChanged(e.Id, e.State));
            }
            else
            {
                Files.Log("control error: expected mute|volume|default|state <id> <value>");
            }
        }

        private static void ForEachClient(Action<IMMNotificationClient> call)
        {
            List<IMMNotificationClient> clients;
            lock (Clients)
            {
                clients = Clients.ToList();
            }

            clients.ForEach(call);
        }
    }
}
