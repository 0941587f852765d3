// Stand-in for NAudio.Wasapi 2.2.1's endpoint notification interface, with the five callbacks that
// src/AudioDevices.cs implements; compiled with stubs/CoreAudio.cs off Windows.
namespace NAudio.CoreAudioApi.Interfaces;

/// <summary>endpoint 변화 알림을 받는 쪽.</summary>
public interface IMMNotificationClient
{
    void OnDeviceStateChanged(string deviceId, DeviceState newState);
    void OnDeviceAdded(string pwstrDeviceId);
    void OnDeviceRemoved(string deviceId);
    void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
    void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
}
