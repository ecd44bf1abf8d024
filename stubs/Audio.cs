// Stand-in for Unity's audio (UnityEngine, UnityEngine.Audio): clips hold samples; a source plays a
// clip for its length (or loops), plays one-shots, and GetOutputData reads the clip's samples at the
// playing point times the volume. Each sound started is logged, for the host to print.
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private float[] data = new float[0];
        public int frequency { get; private set; }
        public int samples => data.Length;
        public float length => frequency > 0 ? (float)data.Length / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, frequency = frequency, data = new float[lengthSamples] };

        public bool SetData(float[] samples, int offsetSamples)
        {
            Array.Copy(samples, 0, data, offsetSamples, Math.Min(samples.Length, data.Length - offsetSamples));
            return true;
        }

        internal float Sample(int index) => index >= 0 && index < data.Length ? data[index] : 0f;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        private bool playing;
        private float startedAt;

        private float Elapsed => (Time.time - startedAt) * Math.Abs(pitch);
        public bool isPlaying => playing && clip != null && (loop || Elapsed < clip.length);

        private void Announce(AudioClip c, float v) =>
            Debug.Log($"sound: {c.name} at {name}, volume {v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}");

        public void Play()
        {
            if (clip == null) return;
            playing = true;
            startedAt = Time.time;
            Announce(clip, volume);
        }

        public void Stop() => playing = false;

        public void PlayOneShot(AudioClip c, float volumeScale = 1f)
        {
            if (c != null) Announce(c, volume * volumeScale);
        }

        public void GetOutputData(float[] samples, int channel)
        {
            int at = isPlaying ? (int)(Elapsed * clip.frequency) : -1;
            for (int i = 0; i < samples.Length; i++)
            {
                int k = at - samples.Length + i;
                if (loop && clip.samples > 0) k = (k % clip.samples + clip.samples) % clip.samples;
                samples[i] = at < 0 ? 0f : clip.Sample(k) * volume;
            }
        }
    }
}
