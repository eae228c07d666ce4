using System;
using System.Linq;
using UnityEngine;
using Random = System.Random;

namespace PuppetAtelier
{
    // One source for the whole game. The tracks play one after another in a
    // shuffled order, without duplicates; no single track loops.
    [DisallowMultipleComponent]
    public sealed class BackgroundMusic : MonoBehaviour
    {
        public const string ResourcePath = "Music";
        const float FadeSeconds = 0.6f;

        AudioClip[] tracks = Array.Empty<AudioClip>();
        AudioSource source;
        ShufflePlaylist order;
        bool observedPlaying, applicationPaused, suspended, unloadFinished;
        int resumeSample;

        public float Volume { get; set; }
        public AudioClip CurrentClip => source != null ? source.clip : null;
        public int TrackCount => tracks.Length;

        // The fade is part of the music, not each caller's business: every
        // track fades in at its start and out at its end. Deriving it from the
        // elapsed clip time keeps it independent of frame-rate stalls.
        public static float PlaybackVolume(float volume, int sample, int frequency, int samples)
        {
            // A zero frequency or sample count would divide by zero, and a non-finite volume would
            // spread into every frame, so these give silence.
            if (frequency <= 0 || samples <= 0 || float.IsNaN(volume) || float.IsInfinity(volume))
                return 0;
            float elapsed = (float)sample / frequency;
            float duration = (float)samples / frequency;
            // The fade never exceeds a quarter of the clip, so the fade-in and fade-out cannot
            // overlap. For a 2 s clip the fade is 0.5 s; for a 10 s clip at 44100 Hz, sample 22050
            // gives 0.5 s elapsed, so 0.5 / 0.6 ≈ 0.83 of Volume.
            float fade = Mathf.Min(FadeSeconds, duration * 0.25f);
            return Mathf.Clamp01(volume) * Mathf.Clamp01(
                Mathf.Min(elapsed, duration - elapsed) / fade);
        }

        // unloadFinishedAudio releases a clip's decoded audio data once the
        // clip has been played.
        public void Initialize(
            AudioClip[] playlist, float volume, bool unloadFinishedAudio = false,
            int? seed = null)
        {
            if (source == null)
            {
                source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;      // never started before the fade
                source.loop = false;
                source.spatialBlend = 0;
                source.dopplerLevel = 0;
                source.priority = 128;
            }

            // Runs before unloadFinished is reassigned, so the outgoing clip is unloaded under the
            // previous call's setting.
            ReleaseCurrent();
            // Null, empty and repeated clips are dropped so that every index the shuffle returns
            // refers to a distinct, playable track.
            tracks = (playlist ?? Array.Empty<AudioClip>())
                .Where(c => c != null && c.samples > 0)
                .Distinct()
                .ToArray();
            // A seed makes the order repeatable.
            order = new ShufflePlaylist(tracks.Length, seed.HasValue ? new Random(seed.Value) : null);
            Volume = volume;
            unloadFinished = unloadFinishedAudio;
            // A clip assigned while the app is paused or this component is
            // disabled stays unplayed until playback resumes.
            suspended = applicationPaused || !isActiveAndEnabled;
            PlayNext();
        }

        void ReleaseCurrent()
        {
            if (source == null) return;
            AudioClip finished = source.clip;
            source.Stop();
            source.clip = null;
            if (unloadFinished && finished != null)
                finished.UnloadAudioData();
        }

        void PlayNext()
        {
            ReleaseCurrent();
            observedPlaying = false;
            resumeSample = 0;
            int next = order.Next();
            if (next < 0) return;            // empty playlist: music off
            source.clip = tracks[next];
            // Starts silent; Update raises the volume from the playback position.
            source.volume = 0;
            if (!suspended) source.Play();
        }

        void Update()
        {
            if (source == null || source.clip == null) return;
            // Nothing advances while suspended or while the listener is paused.
            if (suspended || AudioListener.pause) return;
            if (source.isPlaying)
            {
                // isPlaying is false both before a clip starts and after it ends; this flag tells
                // the two apart.
                observedPlaying = true;
                // Remember the position so a resume can restart from it.
                resumeSample = source.timeSamples;
                source.volume = PlaybackVolume(Volume, resumeSample, source.clip.frequency, source.clip.samples);
            }
            else if (observedPlaying)        // it really finished -> next track
                PlayNext();
            // else: the clip has not started playing yet
        }

        void RefreshSuspension()
        {
            bool shouldSuspend = applicationPaused || !isActiveAndEnabled;
            // Pause, enable and disable callbacks can repeat the same state, so only a real change
            // touches the source.
            if (shouldSuspend == suspended) return;
            suspended = shouldSuspend;
            if (source == null || source.clip == null) return;
            if (suspended)
            {
                // A zero position keeps the earlier remembered one instead of rewinding the track.
                if (source.timeSamples > 0) resumeSample = source.timeSamples;
                source.Pause();
            }
            else
            {
                source.UnPause();
                // If the source is not playing after unpausing, restart it from
                // the remembered position rather than skipping the track.
                if (!source.isPlaying)
                {
                    // timeSamples must lie inside the clip, so the last valid sample is samples -
                    // 1.
                    source.timeSamples = Mathf.Clamp(resumeSample, 0, source.clip.samples - 1);
                    source.Play();
                }
            }
        }

        void OnApplicationPause(bool paused)
        {
            applicationPaused = paused;
            RefreshSuspension();
        }

        void OnDisable() => RefreshSuspension();
        void OnEnable() => RefreshSuspension();

        void OnDestroy()
        {
            ReleaseCurrent();
            // The source was added by this component, so it is removed along with it.
            if (source != null) Destroy(source);
        }
    }
}
