using NAudio.CoreAudioApi;

namespace EVRARO.Tests;

// AudioDevices and the stand-in in stubs/ keep static state, so these tests stay in one class, which
// xunit runs one test at a time; each test plugs in devices of its own.
public class AudioDevicesTests
{
    static string NewId() => Guid.NewGuid().ToString("N");

    [Fact]
    public void ListsTheDefaultFirstThenActiveDevicesOfTheFlow()
    {
        string speaker = NewId(), headphones = NewId(), microphone = NewId();
        MMDeviceEnumerator.PlugIn(speaker, "스피커", DataFlow.Render);
        MMDeviceEnumerator.PlugIn(headphones, "헤드폰", DataFlow.Render);
        MMDeviceEnumerator.SetState(headphones, DeviceState.Disabled);
        MMDeviceEnumerator.PlugIn(microphone, "마이크", DataFlow.Capture);

        var list = AudioDevices.List(DataFlow.Render);
        Assert.Equal(new AudioDevice("", "기본 장치"), list[0]);
        Assert.Contains(new AudioDevice(speaker, "스피커"), list);
        Assert.DoesNotContain(list, d => d.Id == headphones || d.Id == microphone);
        Assert.Equal("기본 장치", AudioDevices.NameOf("", DataFlow.Render));
        Assert.Equal("스피커", AudioDevices.NameOf(speaker, DataFlow.Render));
        Assert.Equal("연결되지 않은 장치", AudioDevices.NameOf(headphones, DataFlow.Render));
    }

    [Fact]
    public void ResolvesAnActiveDeviceElseTheDefaultElseNull()
    {
        string main = NewId(), usb = NewId();
        MMDeviceEnumerator.PlugIn(main, "내장 마이크", DataFlow.Capture);
        MMDeviceEnumerator.PlugIn(usb, "USB 마이크", DataFlow.Capture);
        MMDeviceEnumerator.SetDefault(main);

        Assert.Equal(usb, AudioDevices.Resolve(usb, DataFlow.Capture)?.ID);
        Assert.Equal(main, AudioDevices.Resolve("", DataFlow.Capture)?.ID);
        Assert.Equal(main, AudioDevices.Resolve(NewId(), DataFlow.Capture)?.ID);
        MMDeviceEnumerator.SetState(usb, DeviceState.Unplugged);
        Assert.Equal(main, AudioDevices.Resolve(usb, DataFlow.Capture)?.ID);
        MMDeviceEnumerator.SetState(main, DeviceState.Unplugged);
        Assert.Null(AudioDevices.Resolve(usb, DataFlow.Capture));
    }

    [Fact]
    public void TellsSubscribersOfArrivalsAndDefaultChanges()
    {
        var arrived = new List<string>();
        var changed = new List<DataFlow>();
        Action<string> onArrived = arrived.Add;
        Action<DataFlow> onChanged = changed.Add;
        AudioDevices.DeviceArrived += onArrived;
        AudioDevices.DefaultChanged += onChanged;
        try
        {
            string id = NewId();
            MMDeviceEnumerator.PlugIn(id, "USB 헤드셋", DataFlow.Render);
            MMDeviceEnumerator.SetState(id, DeviceState.Unplugged);
            MMDeviceEnumerator.SetState(id, DeviceState.Active);
            MMDeviceEnumerator.SetDefault(id);
            Assert.Equal([id, id], arrived);
            Assert.Equal([DataFlow.Render], changed);
        }
        finally
        {
            AudioDevices.DeviceArrived -= onArrived;
            AudioDevices.DefaultChanged -= onChanged;
        }
    }

    [Fact]
    public void LogsAFailingSubscriberInsteadOfRethrowing()
    {
        string reason = NewId();
        Action<string> onArrived = _ => throw new InvalidOperationException(reason);
        Action<DataFlow> onChanged = _ => throw new InvalidOperationException(reason);
        AudioDevices.DeviceArrived += onArrived;
        AudioDevices.DefaultChanged += onChanged;
        try
        {
            string id = NewId();
            MMDeviceEnumerator.PlugIn(id, "모니터 스피커", DataFlow.Render);
            MMDeviceEnumerator.SetDefault(id);
            var log = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "crash.log"));
            Assert.Contains(log, l => l.Contains("[audio-device-arrived]") && l.Contains(reason));
            Assert.Contains(log, l => l.Contains("[audio-default-changed]") && l.Contains(reason));
        }
        finally
        {
            AudioDevices.DeviceArrived -= onArrived;
            AudioDevices.DefaultChanged -= onChanged;
        }
    }
}
