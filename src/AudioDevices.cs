/*
 * Enumerates and resolves Windows Core Audio endpoints through NAudio and forwards endpoint
 * notifications to static events. List and NameOf create a fresh enumerator on each call. Resolve
 * hands back a live MMDevice that the caller must dispose. Subscribing to DeviceArrived or
 * DefaultChanged lazily registers one shared notification client. WatchGate guards both handler
 * lists and the watcher fields. Handler exceptions are logged through CrashGuard.Log instead of
 * escaping into the COM callback.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVRARO;

/// <summary>오디오 장치 모델.</summary>
public sealed record AudioDevice(string Id, string Name)
{
    public override string ToString() => Name;
}

public static class AudioDevices
{
    public const string DefaultId = AudioDeviceIds.DefaultId;
    public const string DefaultName = "기본 장치";
    /// <summary>장치 ID 최대 길이. 형식 제한이 아니라 문자열 비교·저장 비용을 막는 상한이다.</summary>
    public const int MaxIdLength = AudioDeviceIds.MaxIdLength;

    /// <summary>입력 또는 출력 장치를 나열한다. 맨 앞은 항상 OS 기본 장치.</summary>
    public static IReadOnlyList<AudioDevice> List(DataFlow flow)
    {
        // The default entry goes in before enumeration, so the list is never empty. If COM throws
        // partway through, the devices already read are kept.
        var list = new List<AudioDevice> { new(DefaultId, DefaultName) };
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Only active endpoints are listed. Each MMDevice is disposed right after its ID and
            // name are copied.
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
                using (device)
                    list.Add(new AudioDevice(device.ID, device.FriendlyName));
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException) { }
        return list;
    }

    public static MMDevice? Resolve(string id, DataFlow flow)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!string.IsNullOrEmpty(id))
            {
                try
                {
                    // GetDevice can return a disabled or unplugged endpoint. A non-active device
                    // is disposed here, and resolution then falls through to the default.
                    var device = enumerator.GetDevice(id);
                    if (device.State == DeviceState.Active) return device;
                    device.Dispose();
                }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ArgumentException) { }
            }
            // The fallback uses the Console role, the same role OnDefaultDeviceChanged filters on.
            return enumerator.HasDefaultAudioEndpoint(flow, Role.Console)
                ? enumerator.GetDefaultAudioEndpoint(flow, Role.Console)
                : null;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            return null;
        }
    }

    // 장치 상태 변화를 콜백으로 알림받는다.
    private static readonly object WatchGate = new();
    /// <summary>
    /// These static fields keep the registered callback and its enumerator referenced. Removing
    /// handlers leaves the registration in place.
    /// </summary>
    private static MMDeviceEnumerator? _watchEnumerator;
    private static Watcher? _watcher;
    private sealed class Watcher : IMMNotificationClient
    {
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            if (role != Role.Console) return;
            Action<DataFlow>? handlers;
            // The delegate is copied under the lock and invoked outside it. Handlers can therefore
            // subscribe or unsubscribe without blocking on WatchGate.
            lock (WatchGate) handlers = _defaultChanged;
            try { handlers?.Invoke(flow); }
            catch (Exception ex) { CrashGuard.Log("audio-default-changed", ex); }
        }
        public void OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
            // A device re-enabled to Active is reported the same way as a newly added one.
            if (newState == DeviceState.Active) RaiseArrived(deviceId);
        }
        /// <summary>장치 추가. 캡처가 드라이버 갱신 중 잠시 사라졌다가 돌아오는 경우를 복구할 기회다.</summary>
        public void OnDeviceAdded(string pwstrDeviceId) => RaiseArrived(pwstrDeviceId);
        /// <summary>
        /// Removal is not reported; a later add or reactivation raises DeviceArrived.
        /// </summary>
        public void OnDeviceRemoved(string deviceId) { }
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
    }

    /// <summary>새 장치가 도착했다. 값은 추가된 장치 ID. 구독자가 처음 붙을 때 감시를 시작한다.</summary>
    public static event Action<string>? DeviceArrived
    {
        // EnsureWatcher runs inside WatchGate, so concurrent first subscriptions create only one
        // watcher.
        add { lock (WatchGate) { _deviceArrived += value; EnsureWatcher(); } }
        remove { lock (WatchGate) { _deviceArrived -= value; } }
    }
    private static Action<string>? _deviceArrived;
    private static void RaiseArrived(string deviceId)
    {
        Action<string>? handlers;
        lock (WatchGate) handlers = _deviceArrived;
        try { handlers?.Invoke(deviceId); }
        catch (Exception ex) { CrashGuard.Log("audio-device-arrived", ex); }
    }

    /// <summary>기본 장치가 바뀌면 알림받는다. 값은 바뀐 흐름(재생/캡처). 구독자가 처음 붙을 때 감시를 시작한다.</summary>
    public static event Action<DataFlow>? DefaultChanged
    {
        add { lock (WatchGate) { _defaultChanged += value; EnsureWatcher(); } }
        remove { lock (WatchGate) { _defaultChanged -= value; } }
    }
    private static Action<DataFlow>? _defaultChanged;
    private static void EnsureWatcher()
    {
        // A failed registration resets both fields to null, so the next subscription tries again.
        if (_watcher != null) return;
        try
        {
            _watchEnumerator = new MMDeviceEnumerator();
            _watcher = new Watcher();
            // 알림 등록은 실패해도 녹화에는 필요 없는 부가 기능이다.
            if (_watchEnumerator.RegisterEndpointNotificationCallback(_watcher) != 0)
            {
                // A nonzero HRESULT means registration failed, so the enumerator is released.
                _watchEnumerator.Dispose(); _watchEnumerator = null; _watcher = null;
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            _watchEnumerator = null; _watcher = null;
        }
    }

    /// <summary>장치 ID의 표시 이름. 비어 있으면 기본 장치, 없으면 연결되지 않은 장치.</summary>
    public static string NameOf(string id, DataFlow flow)
    {
        if (string.IsNullOrEmpty(id)) return DefaultName;
        // Each call enumerates all active devices. For example, an ID saved for a microphone that
        // is now unplugged matches nothing and gets the not-connected label.
        return List(flow).FirstOrDefault(d => d.Id == id)?.Name ?? "연결되지 않은 장치";
    }
}
