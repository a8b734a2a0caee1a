// Plain stand-in for the Unity engine's audio and animation surface (AudioClip, AudioSource, Animator),
// written from the mod's calls; nothing is heard or animated, only the timing is kept against Time.time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioClip() { Register(this); }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public int frequency { get; private set; }
        public int samples { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples < 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: bad length, channels or frequency");
            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioSource : Behaviour
    {
        // Every Play of a source that can be heard, for the host's "show sounds".
        internal readonly record struct PlayEntry(string Clip, float Volume);
        internal static readonly List<PlayEntry> Played = new List<PlayEntry>();
        internal static void Reset() => Played.Clear();

        AudioClip clipRef;
        bool playing;
        float pos0, t0, pitchV = 1f; // clip position pos0 (seconds) at game time t0; it then runs at |pitch|
        public AudioClip clip
        {
            get => clipRef;
            set { if (!ReferenceEquals(value, clipRef)) playing = false; clipRef = value; }
        }
        public float volume { get; set; } = 1f;
        public float pitch
        {
            set { pos0 = Position(); t0 = Time.time; pitchV = value; }
        }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }

        float Position() => playing ? pos0 + (Time.time - t0) * Math.Abs(pitchV) : pos0;
        // A disabled or inactive source, or one without a clip, does not play (the engine only warns).
        public void Play()
        {
            if (clipRef == null || !isActiveAndEnabled) return;
            playing = true; pos0 = 0f; t0 = Time.time;
            Played.Add(new PlayEntry(clipRef.name, volume));
        }
        public void Stop() { playing = false; pos0 = 0f; }
        public bool isPlaying => playing && clipRef != null && isActiveAndEnabled && (loop || Position() < clipRef.length);
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; internal set; }
    }

    public class Animator : Behaviour
    {
        // Placeholder content sets the length of the (single) state; the state runs from the time the
        // animator was added.
        internal float stateLength = 1f;
        float norm0, t0;
        float Normalized() => norm0 + (Time.time - t0) / (stateLength > 0f ? stateLength : 1f);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo
        {
            normalizedTime = Normalized()
        };
        internal override void OnAdded() { norm0 = 0f; t0 = Time.time; }
        internal override void OnCloned() { norm0 = 0f; t0 = Time.time; }
    }
}
