/*
 * Loads the doll's assets once into static fields for the rest of the code to read. The embedded
 * data file is parsed into Data and two embedded images are decoded into textures. Sound files are
 * read from the plugin directory, trimmed of silence and turned into AudioClips, and a short
 * silent clip is built. Missing embedded resources and undecodable images throw, while sound
 * problems are logged and leave that clip null. Every Unity object created here is marked
 * DontDestroyOnLoad.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace OGWoodenDoll
{
    internal static class DollAssets
    {
        /// <summary>
        /// Null until Load has run.
        /// </summary>
        public static DollData Data;
        public static Texture2D WoodTexture, HeadTexture;
        /// <summary>
        /// Any of the file-based clips may be null when its sound was missing or failed to load, so
        /// users must check before playing.
        /// </summary>
        public static AudioClip StepClip, AttackClip, DeathClip, GrabClip, WalkingClip, SilentClip;

        public static void Load(string pluginDirectory)
        {
            // DollData.Read throws on a wrong header or version, which aborts the rest of Load.
            using (var stream = OpenResource("doll.bin"))
                Data = DollData.Read(stream);

            WoodTexture = LoadTexture("wood.jpg", TextureWrapMode.Repeat, TextureWrapMode.Repeat);
            // The head texture repeats horizontally but clamps vertically.
            HeadTexture = LoadTexture("head.jpg", TextureWrapMode.Repeat, TextureWrapMode.Clamp);
            StepClip = LoadWav(pluginDirectory, "step.wav");
            AttackClip = LoadWav(pluginDirectory, "attack.wav");
            DeathClip = LoadWav(pluginDirectory, "death.wav");
            GrabClip = LoadWav(pluginDirectory, "grab.wav");
            WalkingClip = LoadWav(pluginDirectory, "walking.wav");

            // 441 mono samples at 44100 Hz make 0.01 s; a new float array is all zeros, so the
            // clip is silent.
            SilentClip = AudioClip.Create("OGWoodenDoll_silence", 441, 1, 44100, false);
            SilentClip.SetData(new float[441], 0);
            UnityEngine.Object.DontDestroyOnLoad(SilentClip);
        }

        private static Stream OpenResource(string file)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Manifest resource names carry a namespace prefix, so the first name ending with the
            // file name, ignoring case, is taken.
            foreach (var name in assembly.GetManifestResourceNames())
                if (name.EndsWith(file, StringComparison.OrdinalIgnoreCase))
                    return assembly.GetManifestResourceStream(name);
            throw new FileNotFoundException("Embedded resource missing: " + file);
        }

        private static Texture2D LoadTexture(string file, TextureWrapMode wrapU, TextureWrapMode wrapV)
        {
            byte[] bytes;
            using (var stream = OpenResource(file))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                bytes = memory.ToArray();
            }
            // The 2×2 size is a placeholder that LoadImage replaces; passing true to LoadImage
            // marks the texture non-readable afterwards.
            var texture = new Texture2D(2, 2, TextureFormat.RGB24, true);
            if (!UnityEngine.ImageConversion.LoadImage(texture, bytes, true))
                throw new InvalidDataException("Could not decode " + file);
            texture.name = "OGWoodenDoll_" + Path.GetFileNameWithoutExtension(file);
            texture.wrapModeU = wrapU;
            texture.wrapModeV = wrapV;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            UnityEngine.Object.DontDestroyOnLoad(texture);
            return texture;
        }

        private static AudioClip LoadWav(string pluginDirectory, string file)
        {
            try
            {
                // Search order: the Audio subfolder, then the plugin folder itself, then the first
                // match anywhere below it.
                string path = Path.Combine(pluginDirectory, "Audio", file);
                if (!File.Exists(path))
                    path = Path.Combine(pluginDirectory, file);
                if (!File.Exists(path))
                {
                    // ThunderStore preserves directories, but a hand-copied layout might not match.
                    var found = Directory.GetFiles(pluginDirectory, file, SearchOption.AllDirectories);
                    path = found.Length > 0 ? found[0] : null;
                }
                if (path == null)
                {
                    Plugin.Log.LogError($"Sound file {file} was not found under {pluginDirectory}; the doll will be silent for it.");
                    return null;
                }
                var wav = WavFile.Read(File.ReadAllBytes(path));
                float sourceDuration = wav.Duration;
                wav = wav.TrimSilence(0.004f, 0.04f, 0.012f);
                var clip = AudioClip.Create("OGWoodenDoll_" + Path.GetFileNameWithoutExtension(file),
                                            wav.FrameCount, wav.Channels, wav.SampleRate, false);
                clip.SetData(wav.Samples, 0);
                UnityEngine.Object.DontDestroyOnLoad(clip);
                // Both durations are logged so the effect of trimming can be compared.
                Plugin.Debug($"{file}: {sourceDuration:0.00} s on disk, {wav.Duration:0.00} s of sound");
                return clip;
            }
            catch (Exception e)
            {
                // Catching here means one unreadable sound only silences that sound and does not
                // stop the others from loading.
                Plugin.Log.LogError($"Could not load {file}: {e.Message}");
                return null;
            }
        }
    }
}
