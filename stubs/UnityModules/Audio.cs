// Stand-in for UnityEngine's audio: AudioClip holds samples, AudioSource "plays" a clip over frame
// time and prints one [Sound] line, and Microphone records what the host says the player speaks.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    /// <summary>Interleaved samples; reads and writes wrap around the end as in Unity.</summary>
    public class AudioClip : Object
    {
        internal float[] data;
        internal Action beforeRead; // the microphone fills its clip up to now first

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool GetData(float[] data, int offsetSamples)
        {
            beforeRead?.Invoke();
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }
    }

    /// <summary>Plays for the clip's length over pitch in Time.time; loop keeps it going.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float pitch = 1f, spatialBlend;
        public bool loop;
        public AudioMixerGroup outputAudioMixerGroup;
        [NonSerialized] bool playing;
        [NonSerialized] float startedAt;

        public bool isPlaying => playing && clip && (loop || Time.time - startedAt < clip.length / Mathf.Abs(pitch));

        public void Play()
        {
            if (!clip || !enabled || !gameObject.activeInHierarchy) return;
            playing = true;
            startedAt = Time.time;
            Console.WriteLine(FormattableString.Invariant($"[Sound] {clip.name} ({clip.length:0.##} s, pitch {pitch:0.##}) from {gameObject.name}"));
        }
    }

    public class AudioLowPassFilter : Behaviour { }
    public class AudioHighPassFilter : Behaviour { }
    public class AudioReverbFilter : Behaviour { }
    public class AudioEchoFilter : Behaviour { }
    public class AudioDistortionFilter : Behaviour { }
    public class AudioChorusFilter : Behaviour { }

    /// <summary>
    /// Devices come from HostDevices; HostSpeak says when the player speaks. A recording clip is
    /// filled lazily, up to the sample that Time.time has reached, with a voice while spoken and
    /// silence otherwise.
    /// </summary>
    public static class Microphone
    {
        class Recording
        {
            public AudioClip clip;
            public float start;
            public long filled; // samples written since start
            public bool loop, on = true;
        }

        public static string[] HostDevices = { "Stand-in Microphone" };
        static readonly List<(float from, float to)> speech = new List<(float, float)>();
        static readonly Dictionary<string, Recording> recordings = new Dictionary<string, Recording>();

        public static string[] devices => (string[])HostDevices.Clone();

        // Own: the player speaks into the microphone for this many seconds from now.
        public static void HostSpeak(float seconds) => speech.Add((Time.time, Time.time + seconds));

        static string Device(string name) =>
            string.IsNullOrEmpty(name) ? (HostDevices.Length > 0 ? HostDevices[0] : null) : Array.IndexOf(HostDevices, name) >= 0 ? name : null;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string d = Device(deviceName);
            if (d == null) return null;
            Recording r = new Recording { start = Time.time, loop = loop };
            r.clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            r.clip.beforeRead = () => Fill(r);
            recordings[d] = r;
            return r.clip;
        }

        static void Fill(Recording r)
        {
            if (!r.on) return;
            int n = r.clip.samples, f = r.clip.frequency;
            long upTo = (long)((Time.time - r.start) * f);
            if (!r.loop && upTo >= n) { upTo = n; r.on = false; }
            r.filled = Math.Max(r.filled, upTo - n); // older samples would be overwritten anyway
            for (; r.filled < upTo; r.filled++)
            {
                double t = r.start + (double)r.filled / f;
                r.clip.data[r.filled % n] = Spoken(t)
                    ? (float)(0.4 * Math.Sin(2 * Math.PI * 180 * t) * (0.7 + 0.3 * Math.Sin(2 * Math.PI * 4 * t)))
                    : 0f;
            }
        }

        static bool Spoken(double t) => speech.Exists(s => t >= s.from && t < s.to);

        static Recording Find(string deviceName)
        {
            string d = Device(deviceName);
            if (d == null || !recordings.TryGetValue(d, out Recording r)) return null;
            Fill(r);
            return r;
        }

        public static int GetPosition(string deviceName)
        {
            Recording r = Find(deviceName);
            return r == null ? 0 : (int)(r.filled % r.clip.samples);
        }

        public static void End(string deviceName)
        {
            Recording r = Find(deviceName);
            if (r == null) return;
            r.on = false;
            recordings.Remove(Device(deviceName));
        }
    }
}
