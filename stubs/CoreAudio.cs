// Stand-in for Windows' audio endpoint devices, on the surface of NAudio.CoreAudioApi (NAudio.Wasapi
// 2.2.1) that src/AudioDevices.cs calls, and no more. NAudio's classes are COM objects of Windows'
// audio service, so src/Program.csproj compiles stubs/ in their place on other systems. Behind them is
// one in-memory table of endpoints, empty at start and shared by every enumerator. PlugIn, SetState
// and SetDefault change it the way plugging a device in or out and changing Windows' default would,
// and call back every registered client, as Windows does.
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi;

/// <summary>오디오 흐름 방향.</summary>
public enum DataFlow { Render, Capture, All }

/// <summary>endpoint 상태.</summary>
[Flags]
public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

/// <summary>기본 장치의 역할.</summary>
public enum Role { Console, Multimedia, Communications }

/// <summary>속성 키.</summary>
public struct PropertyKey { }

/// <summary>오디오 endpoint. 표의 항목 자체이므로 State는 항상 현재 값이다.</summary>
public sealed class MMDevice(string id, string friendlyName, DataFlow flow) : IDisposable
{
    public string ID { get; } = id;
    public string FriendlyName { get; } = friendlyName;
    internal DataFlow Flow { get; } = flow;
    public DeviceState State { get; internal set; } = DeviceState.Active;
    // No COM handle stands behind a device here, so there is nothing to release.
    public void Dispose() { }
}

/// <summary>endpoint 표를 조회하고 변화 알림을 등록한다.</summary>
public sealed class MMDeviceEnumerator : IDisposable
{
    // E_NOTFOUND, the HRESULT Windows gives for an unknown endpoint or a missing default.
    const int NotFound = unchecked((int)0x80070490);
    static readonly object Gate = new();
    static readonly Dictionary<string, MMDevice> Endpoints = [];
    static readonly Dictionary<DataFlow, string> Defaults = [];
    static readonly List<(MMDeviceEnumerator Owner, IMMNotificationClient Client)> Clients = [];

    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
    {
        lock (Gate)
            return Endpoints.Values
                .Where(d => (dataFlow == DataFlow.All || d.Flow == dataFlow) && (d.State & dwStateMask) != 0)
                .ToList();
    }

    public MMDevice GetDevice(string id)
    {
        lock (Gate)
            return Endpoints.TryGetValue(id, out var device)
                ? device
                : throw new COMException("오디오 장치를 찾을 수 없습니다.", NotFound);
    }

    public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) => DefaultOf(dataFlow) != null;

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        DefaultOf(dataFlow) ?? throw new COMException("기본 오디오 장치가 없습니다.", NotFound);

    // Windows keeps no inactive endpoint as a default, so a default that left Active counts as none.
    static MMDevice? DefaultOf(DataFlow flow)
    {
        lock (Gate)
            return Defaults.TryGetValue(flow, out var id) && Endpoints[id].State == DeviceState.Active
                ? Endpoints[id]
                : null;
    }

    public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
    {
        lock (Gate) Clients.Add((this, client));
        return 0;
    }

    // A callback stays registered only while the enumerator that registered it is alive.
    public void Dispose()
    {
        lock (Gate) Clients.RemoveAll(c => c.Owner == this);
    }

    /// <summary>장치를 연결한다. 활성 endpoint를 표에 넣고 OnDeviceAdded를 알린다.</summary>
    public static void PlugIn(string id, string friendlyName, DataFlow flow)
    {
        lock (Gate) Endpoints[id] = new MMDevice(id, friendlyName, flow);
        Notify(client => client.OnDeviceAdded(id));
    }

    /// <summary>endpoint 상태를 바꾸고 OnDeviceStateChanged를 알린다.</summary>
    public static void SetState(string id, DeviceState state)
    {
        lock (Gate) Endpoints[id].State = state;
        Notify(client => client.OnDeviceStateChanged(id, state));
    }

    /// <summary>endpoint를 그 흐름의 기본 장치로 만든다. Windows처럼 역할마다 OnDefaultDeviceChanged를 알린다.</summary>
    public static void SetDefault(string id)
    {
        DataFlow flow;
        lock (Gate) Defaults[flow = Endpoints[id].Flow] = id;
        foreach (var role in Enum.GetValues<Role>())
            Notify(client => client.OnDefaultDeviceChanged(flow, role, id));
    }

    // Clients are called outside the lock, so a client that reads the table cannot deadlock.
    static void Notify(Action<IMMNotificationClient> callback)
    {
        IMMNotificationClient[] clients;
        lock (Gate) clients = Clients.Select(c => c.Client).ToArray();
        foreach (var client in clients) callback(client);
    }
}
