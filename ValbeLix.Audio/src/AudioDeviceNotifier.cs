using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace ValbeLix.Audio;

/// <summary>
/// Subscribes to Windows "default device changed" notifications and tells the recorders when the
/// default capture or render endpoint switches. The active capture/loopback streams don't
/// auto-follow the default - without this the recorder kept recording the old device (often a
/// muted headset) after you changed Windows' default. Callbacks arrive on NAudio's thread; the
/// owner decides how to marshal.
/// </summary>
public sealed class AudioDeviceNotifier : IMMNotificationClient, IDisposable
{
    /// <summary>New default capture (mic) device id.</summary>
    public event Action<string>? DefaultCaptureChanged;

    /// <summary>New default render (system audio) device id.</summary>
    public event Action<string>? DefaultRenderChanged;

    /// <summary>
    /// The callback registration belongs to this enumerator, so it stays alive for the notifier's
    /// whole lifetime and is disposed only after unregistering.
    /// </summary>
    private readonly MMDeviceEnumerator _enumerator = new();

    public AudioDeviceNotifier()
    {
        // Notifications can start as soon as this returns, before anyone subscribes; the
        // null-conditional invokes drop those early ones.
        _enumerator.RegisterEndpointNotificationCallback(this);
    }

    void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string? defaultDeviceId)
    {
        // Core Audio reports a null id when no default endpoint remains for that flow and role;
        // nothing is raised then.
        if (defaultDeviceId is null) return;
        // Capture follows the Communications role (the mic the user talks into); render follows
        // the Console and Multimedia roles (system audio).
        if (flow == DataFlow.Capture && role == Role.Communications)
            DefaultCaptureChanged?.Invoke(defaultDeviceId);
        else if (flow == DataFlow.Render && role is Role.Console or Role.Multimedia)
            DefaultRenderChanged?.Invoke(defaultDeviceId);
    }

    // Unused interface members.
    void IMMNotificationClient.OnDeviceStateChanged(string deviceId, DeviceState newState) { }
    void IMMNotificationClient.OnDeviceAdded(string pwstrDeviceId) { }
    void IMMNotificationClient.OnDeviceRemoved(string deviceId) { }
    void IMMNotificationClient.OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }

    /// <summary>
    /// Render changes usually arrive once per role, so DefaultRenderChanged can fire twice with the
    /// same id; handlers must tolerate repeats.
    /// </summary>
    public void Dispose()
    {
        // An unregister failure is swallowed so the enumerator is still disposed.
        try { _enumerator.UnregisterEndpointNotificationCallback(this); } catch { }
        _enumerator.Dispose();
    }
}
