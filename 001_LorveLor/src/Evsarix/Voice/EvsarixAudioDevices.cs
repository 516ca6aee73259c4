using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Evsarix.Voice;

/// <summary>
/// Audio device choice (microphone and speaker) and volumes persisted as JSON.
/// Best-effort everywhere: a bad file or a gone device falls back to the default.
/// </summary>
public static class EvsarixAudioDevices
{
    /// <summary>An audio endpoint as shown in the UI.</summary>
    public sealed class Device
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsDefault { get; set; }
    }

    /// <summary>Active endpoints for one direction, flagging the Windows communications default.</summary>
    public static List<Device> List(DataFlow flow)
    {
        var devices = new List<Device>();
        try
        {
            // The enumerator and endpoints are released here, as this runs on every device refresh.
            using var enumerator = new MMDeviceEnumerator();
            string? defaultId = null;
            // Only the communications default is flagged; if it cannot be read, no device is
            // flagged.
            try { using var def = enumerator.GetDefaultAudioEndpoint(flow, Role.Communications); defaultId = def.ID; }
            catch { }
            foreach (var d in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
                using (d) devices.Add(new Device { Id = d.ID, Name = d.FriendlyName, IsDefault = d.ID == defaultId });
        }
        catch { }
        return devices;
    }

    /// <summary>The saved endpoint when still active, else the Windows default
    /// for the direction, else whatever endpoint exists.</summary>
    public static MMDevice Resolve(DataFlow flow, string? id)
    {
        var enumerator = new MMDeviceEnumerator();
        if (!string.IsNullOrEmpty(id))
        {
            try
            {
                // A device that is gone, or present but disabled or unplugged, falls through to
                // the defaults.
                var device = enumerator.GetDevice(id);
                if (device.State == DeviceState.Active) return device;
            }
            catch { }
        }
        // Roles are tried in this order: communications, multimedia, then console, so a voice
        // endpoint is preferred.
        foreach (var role in new[] { Role.Communications, Role.Multimedia, Role.Console })
        {
            try { return enumerator.GetDefaultAudioEndpoint(flow, role); }
            catch { }
        }
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            return device;
        // Only thrown when the direction has no active endpoint at all; callers catch it.
        throw new System.InvalidOperationException(flow == DataFlow.Capture ? "No microphone found." : "No speaker found.");
    }

    /// <summary>What to show as selected: the saved choice, else the only
    /// device in the direction, else (several devices, none chosen) null.</summary>
    public static string? EffectiveSelection(List<Device> devices, string? saved)
    {
        if (!string.IsNullOrEmpty(saved)) return saved;
        // With one device there is nothing to choose, so that device is shown as selected even
        // though no choice is saved.
        return devices.Count == 1 ? devices[0].Id : null;
    }

    public static (string? mic, string? speaker) Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return (null, null);
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // A non-string value, such as a number, is read as no choice, not as an error.
            string? Str(string k) => root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
            return (Str("mic"), Str("speaker"));
        }
        catch { return (null, null); }
    }

    /// <summary>Saves the choices and leaves the sibling volume fields alone.</summary>
    public static void Save(string path, string? mic, string? speaker)
    {
        // The file holds both pairs of fields and Write replaces the whole file, so the other pair
        // must be read back first.
        var (mv, sv) = LoadVolumes(path);   // read first so Write keeps them
        Write(path, mic, speaker, mv, sv);
    }

    /// <summary>Volumes as a multiplier, 1.0 = unity, clamped to 0..2.0 (up to
    /// +6 dB).</summary>
    public static (float mic, float speaker) LoadVolumes(string path)
    {
        try
        {
            if (!File.Exists(path)) return (1f, 1f);
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            float Get(string k) => root.TryGetProperty(k, out var v) && v.TryGetDouble(out var d)
                ? (float)System.Math.Max(0, System.Math.Min(2.0, d)) : 1f;
            return (Get("micVolume"), Get("speakerVolume"));
        }
        catch { return (1f, 1f); }
    }

    /// <summary>Saves the volumes and leaves the device choices alone.</summary>
    public static void SaveVolumes(string path, float micVolume, float speakerVolume)
    {
        var (mic, speaker) = Load(path);   // keep the device choices
        Write(path, mic, speaker, micVolume, speakerVolume);
    }

    private static void Write(string path, string? mic, string? speaker, float micVolume, float speakerVolume)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                mic,
                speaker,
                micVolume = System.Math.Round(micVolume, 2),
                speakerVolume = System.Math.Round(speakerVolume, 2)
            }));
        }
        catch { }
    }

    /// <summary>Scales count 16-bit samples in place; unity gain is a no-op.</summary>
    public static void Scale(short[] pcm, int count, float gain)
    {
        // The 0.999..1.001 window treats float drift around 1.0 as unity and skips the loop.
        if (gain > 0.999f && gain < 1.001f) return;
        for (int i = 0; i < count; i++)
        {
            int v = (int)(pcm[i] * gain);
            // Clamped before narrowing: 30000 at gain 2 gives 60000, stored as 32767 instead of
            // wrapping to a negative value.
            pcm[i] = (short)(v > short.MaxValue ? short.MaxValue : v < short.MinValue ? short.MinValue : v);
        }
    }

    /// <summary>Fires (debounced 400 ms, on a pool thread) when an endpoint is
    /// added, removed or changes state, or the communications default changes.</summary>
    public static event System.Action? Changed;

    private static readonly object _watchGate = new();
    private static MMDeviceEnumerator? _watchEnum;
    private static Notifier? _notifier;
    private static int _changePending;

    public static void EnsureWatching()
    {
        lock (_watchGate)
        {
            // One process-wide watcher; later calls do nothing.
            if (_notifier != null) return;
            try
            {
                // The enumerator is kept in a static field so the registration lives as long as
                // the notifier.
                _watchEnum = new MMDeviceEnumerator();
                _notifier = new Notifier();
                _watchEnum.RegisterEndpointNotificationCallback(_notifier);
            }
            catch
            {
                _notifier = null;   // best-effort: no watcher
                _watchEnum = null;
            }
        }
    }

    private static void Signal()
    {
        // Only the first signal in a burst queues work; the rest are folded into it until the flag
        // is cleared.
        if (System.Threading.Interlocked.Exchange(ref _changePending, 1) == 1) return;
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            System.Threading.Thread.Sleep(400);
            // The flag is cleared before Changed is raised, so a change that arrives during the
            // handlers queues another pass.
            System.Threading.Interlocked.Exchange(ref _changePending, 0);
            try { Changed?.Invoke(); } catch { }
        });
    }

    private sealed class Notifier : IMMNotificationClient
    {
        public void OnDeviceStateChanged(string deviceId, DeviceState newState) => Signal();
        public void OnDeviceAdded(string pwstrDeviceId) => Signal();
        public void OnDeviceRemoved(string deviceId) => Signal();
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            // Other roles are ignored because Resolve and List track the communications default
            // first.
            if (role == Role.Communications) Signal();
        }
        /// <summary>
        /// Property changes, such as renames, are not reported, to avoid signalling too often.
        /// </summary>
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
    }
}
