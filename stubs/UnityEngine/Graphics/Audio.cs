// Stand-in for part of the Unity engine (not the engine): audio clips and sources with a play clock and no sound.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Length and frequency only: the samples are never played, so they are not kept.</summary>
    public sealed class AudioClip : Object
    {
        AudioClip() { }

        public int samples { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency };

        public bool SetData(float[] data, int offsetSamples) => true;
        public bool UnloadAudioData() => true;
    }

    /// <summary>Plays nothing; a playing source's position advances with the player loop's clock
    /// (PlayerLoop's EarlyUpdate) and it stops at the clip's end unless it loops.</summary>
    public sealed class AudioSource : Behaviour
    {
        static readonly List<AudioSource> sources = new List<AudioSource>();
        AudioClip current;
        double position;
        bool playing, paused;

        static AudioSource()
        {
            PlayerLoop.EarlyUpdate += Advance;
            PlayerLoop.Resetting += () => { sources.Clear(); AudioListener.pause = false; };
        }

        public AudioClip clip
        {
            get => current;
            set { current = value; Stop(); }
        }

        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;

        public bool isPlaying => playing;

        public int timeSamples
        {
            get => (int)position;
            set => position = value;
        }

        /// <summary>Plays from the current position (Stop puts it back to the start).</summary>
        public void Play()
        {
            if (current == null) return;
            playing = true; paused = false;
            if (!sources.Contains(this)) sources.Add(this);
        }

        public void Stop() { playing = paused = false; position = 0; }
        public void Pause() { if (playing) { playing = false; paused = true; } }
        public void UnPause() { if (paused) Play(); }
        public void PlayOneShot(AudioClip clip) { }

        static void Advance()
        {
            if (AudioListener.pause) return;
            sources.RemoveAll(s => s == null || !s.playing);
            foreach (var s in sources)
            {
                if (s.current == null) { s.Stop(); continue; }
                s.position += Time.unscaledDeltaTime * (double)s.current.frequency;
                if (s.position < s.current.samples) continue;
                if (s.loop && s.current.samples > 0) s.position %= s.current.samples;
                else s.Stop();
            }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }
}
