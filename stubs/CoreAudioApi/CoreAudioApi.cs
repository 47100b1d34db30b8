// STAND-IN, not the real thing: a plain in-memory replacement for the CoreAudioApi wrapper of the
// Windows Core Audio API, which no package registry serves and which needs Windows' audio devices.
// The machine's devices are the list MMDeviceEnumerator.Devices, which a test fills. On Windows the
// real CoreAudioApi.dll takes this assembly's place.
using System.Collections.Generic;

namespace CoreAudioApi
{
    public enum EDataFlow
    {
        eRender,
        eCapture
    }

    public enum EDeviceState
    {
        DEVICE_STATE_ACTIVE = 1
    }

    public enum AudioSessionState
    {
        AudioSessionStateActive,
        AudioSessionStateExpired
    }

    public class MMDeviceEnumerator
    {
        /// <summary>
        /// The machine's audio devices.
        /// </summary>
        public static readonly List<MMDevice> Devices = new List<MMDevice>();

        /// <summary>
        /// The devices of the given data flow whose state is one of those in the mask.
        /// </summary>
        public List<MMDevice> EnumerateAudioEndPoints(EDataFlow dataFlow, EDeviceState stateMask)
        {
            return Devices.FindAll(device => device.DataFlow == dataFlow && (device.State & stateMask) != 0);
        }
    }

    public class MMDevice
    {
        public MMDevice(EDataFlow dataFlow, EDeviceState state, params AudioSessionControl[] sessions)
        {
            DataFlow = dataFlow;
            State = state;
            AudioSessionManager.Sessions.AddRange(sessions);
        }

        public EDataFlow DataFlow { get; }

        public EDeviceState State { get; }

        public AudioSessionManager AudioSessionManager { get; } = new AudioSessionManager();
    }

    public class AudioSessionManager
    {
        public List<AudioSessionControl> Sessions { get; } = new List<AudioSessionControl>();
    }

    public class AudioSessionControl
    {
        public AudioSessionControl(string sessionIdentifier, AudioSessionState state, bool mute)
        {
            SessionIdentifier = sessionIdentifier;
            State = state;
            SimpleAudioVolume.Mute = mute;
        }

        public string SessionIdentifier { get; }

        public AudioSessionState State { get; }

        public SimpleAudioVolume SimpleAudioVolume { get; } = new SimpleAudioVolume();
    }

    public class SimpleAudioVolume
    {
        public bool Mute { get; set; }
    }
}
