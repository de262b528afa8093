// Stand-in for the Unity engine: AudioClip keeps its samples, AudioSource keeps its settings and play clock (no sound).
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        // Offsets count in samples per channel; data is interleaved.
        public bool SetData(float[] values, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length; i++) data[(start + i) % data.Length] = values[i];
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length; i++) values[i] = data[(start + i) % data.Length];
            return true;
        }
    }

    // Playback runs on a clock: a clip that doesn't loop stops playing at its end.
    public class AudioSource : Behaviour
    {
        AudioClip _clip;
        bool playing, paused;
        float startAt, pausedTime;
        public AudioClip clip { get => _clip; set { _clip = value; playing = false; } }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        float Elapsed => (paused ? pausedTime : Time.unscaledTime - startAt) * Mathf.Abs(pitch);
        bool Running => playing && _clip != null && (loop || Elapsed < _clip.length);
        public bool isPlaying => Running && !paused;
        public float time
        {
            get => !Running || _clip.length <= 0f ? 0f : Elapsed % _clip.length;
            set { float t = value / Mathf.Max(Mathf.Abs(pitch), 1e-6f); if (paused) pausedTime = t; else startAt = Time.unscaledTime - t; }
        }
        public void Play() { playing = _clip != null; paused = false; startAt = Time.unscaledTime; }
        public void Stop() { playing = paused = false; }
        public void Pause() { if (isPlaying) { pausedTime = Time.unscaledTime - startAt; paused = true; } }
        public void UnPause() { if (paused) { startAt = Time.unscaledTime - pausedTime; paused = false; } }
        /// <summary>
        /// This body is empty: no clip plays and isPlaying is untouched; Unity plays the clip once
        /// at volumeScale on top of the current sound.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

        void OnEnable() { if (playOnAwake && _clip != null && !playing) Play(); }
        void OnDisable() => Stop();
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
}
