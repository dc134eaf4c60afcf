// Stands in for the softphone SDK's audio controls (AudioEndpointControl, AudioDevice, Sound). The vendor's
// library and the sound hardware it drives can't be had: the stand-in has no audio device, keeps the levels,
// gain and echo settings in memory and only checks that a sound file to play exists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZDK_NET
{
    public class AudioDevice
    {
        internal AudioDevice(string name, AudioDeviceType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }
        public AudioDeviceType Type { get; private set; }
    }

    public class Sound
    {
        internal Sound(string file)
        {
            File = file;
        }

        internal string File { get; private set; }
    }

    public class AudioEndpointControl
    {
        private readonly List<AudioEventsHandler> m_Listeners = new List<AudioEventsHandler>();
        private readonly List<AudioDevice> m_Devices = new List<AudioDevice>();
        private AudioDevice m_Input;
        private AudioDevice m_Output;
        private AutomaticGainControlType m_GainMode;
        private float m_Gain;

        public AudioEndpointControl()
        {
            OutputLevel = 1.0;
            MicLevel = 1.0;
        }

        public List<AudioDevice> AudioDevices
        {
            get { lock (m_Devices) return m_Devices.ToList(); }
        }

        public double OutputLevel { get; set; }
        public double MicLevel { get; set; }
        public EchoCancellationType EchoCancellation { get; set; }

        public void AddStatusListener(AudioEventsHandler listener)
        {
            lock (m_Listeners)
                m_Listeners.Add(listener);
        }

        public AudioDevice GetDeviceByName(string name)
        {
            lock (m_Devices)
                return m_Devices.FirstOrDefault(d => d.Name == name);
        }

        public AudioDevice GetCurrentInputDevice()
        {
            return m_Input;
        }

        public AudioDevice GetCurrentOutputDevice()
        {
            return m_Output;
        }

        public Result SetCurrentInputDevice(AudioDevice device)
        {
            if (device == null || (device.Type != AudioDeviceType.Input && device.Type != AudioDeviceType.InputAndOutput))
                return new Result(ResultCode.Failed, "Not an input device");
            m_Input = device;
            return new Result(ResultCode.OK, "Input device set");
        }

        public Result SetCurrentOutputDevice(AudioDevice device)
        {
            if (device == null || device.Type == AudioDeviceType.Input || device.Type == AudioDeviceType.Unknown)
                return new Result(ResultCode.Failed, "Not an output device");
            m_Output = device;
            return new Result(ResultCode.OK, "Output device set");
        }

        public AutomaticGainControlType GetAutomaticGainControlMode()
        {
            return m_GainMode;
        }

        public float GetAutomaticGainControlGain()
        {
            return m_Gain;
        }

        public void SetAutomaticGainControlMode(AutomaticGainControlType mode, float gain)
        {
            m_GainMode = mode;
            m_Gain = gain;
        }

        public Sound AddSoundFromFile(string file, AudioFileFormat format, bool loop, int delay)
        {
            if (!System.IO.File.Exists(file))
                throw new FileNotFoundException("Sound file not found", file);
            return new Sound(file);
        }

        /// <summary>
        /// Plays a sound on an output; with no output device there is nothing to play it on.
        /// </summary>
        public Result StartSound(Sound sound, AudioOutputDeviceType output)
        {
            if (sound == null)
                return new Result(ResultCode.Failed, "No sound");
            if (m_Output == null || output == AudioOutputDeviceType.Disable)
                return new Result(ResultCode.Failed, "No output device");
            // Success here only means a sound and an output device were given; nothing is heard,
            // whereas the SDK starts playing the sound on that output.
            return new Result(ResultCode.OK, "Sound started");
        }
    }
}
