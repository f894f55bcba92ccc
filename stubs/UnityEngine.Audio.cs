// Stand-in for the Unity engine's audio: clips hold their samples, and a source is playing while
// its clip runs, timed by the frame step. Nothing is heard.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels]
            };

        public bool SetData(float[] data, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples * channels + data.Length > this.data.Length)
            {
                return false;
            }
            Array.Copy(data, 0, this.data, offsetSamples * channels, data.Length);
            return true;
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioMixerGroup outputAudioMixerGroup;

        /// <summary>Not a Unity API: every clip this source started, in order, so the host can print them.</summary>
        public List<AudioClip> StartedClips = new List<AudioClip>();

        private bool playing;
        private float endTime;

        public bool isPlaying => playing && clip != null && (loop || Time.time < endTime);

        public void Play()
        {
            if (clip == null)
            {
                return;
            }
            playing = true;
            endTime = Time.time + clip.length / Mathf.Max(Mathf.Abs(pitch), 0.01f);
            StartedClips.Add(clip);
        }

        /// <summary>
        /// The clip is only recorded: volumeScale is ignored and nothing plays, whereas Unity plays
        /// the clip alongside the source's own.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null)
            {
                StartedClips.Add(clip);
            }
        }

        public void Stop()
        {
            playing = false;
        }

        internal override Component Clone()
        {
            var copy = (AudioSource)base.Clone();
            copy.StartedClips = new List<AudioClip>();
            copy.playing = false;
            return copy;
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
    }
}
