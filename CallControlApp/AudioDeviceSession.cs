/*
 * Adapts one Core Audio session to IDeviceAudioSession, exposing its owning process ID and its
 * state mapped onto the plugin's enum.
 */
namespace CallControlApp;

using CallControl.Plugins;

using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

using System.Collections.Generic;

public class AudioDeviceSession : IDeviceAudioSession
{
    private readonly AudioSessionControl audioSession;

    private readonly Dictionary<AudioSessionState, DeviceAudioSessionState> statesMap = new()
    {
        { AudioSessionState.AudioSessionStateConnected, DeviceAudioSessionState.ACTIVE },
        { AudioSessionState.AudioSessionStateInactive, DeviceAudioSessionState.INACTIVE },
        { AudioSessionState.AudioSessionStateExpired, DeviceAudioSessionState.EXPIRED },
    };

    public AudioDeviceSession(AudioSessionControl audioSession) => this.audioSession = audioSession;

    /// <summary>
    /// Only the three listed states are mapped; any other session state makes the dictionary lookup
    /// throw KeyNotFoundException.
    /// </summary>
    public DeviceAudioSessionState State => this.statesMap[this.audioSession.State];

    public uint GetProcessID => this.audioSession.GetProcessID;
}
