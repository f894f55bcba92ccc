using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Host;
using UnityEngine;

// The stand-ins hold static state.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OGWoodenDoll.Tests
{
    // The plug-in is loaded once, as BepInEx loads it; each test plays a fresh round with the
    // settings at their defaults.
    internal static class Game
    {
        public static readonly string ConfigPath = Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg");
        // Each run has a folder of its own, removed when the run ends.
        private static readonly string TempDirectory = Path.Combine(Path.GetTempPath(), "OGWoodenDoll.Tests." + Guid.NewGuid());
        private static bool loaded;

        static Game()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                if (Directory.Exists(TempDirectory))
                {
                    Directory.Delete(TempDirectory, true);
                }
            };
        }

        public static Round NewRound(Action<ModConfig> configure = null, bool asHost = true)
        {
            if (!loaded)
            {
                if (File.Exists(ConfigPath))
                {
                    File.Delete(ConfigPath);
                }
                Round.LoadPlugins();
                loaded = true;
            }
            Plugin.Settings = new ModConfig(new ConfigFile(TempFile(), false));
            configure?.Invoke(Plugin.Settings);
            return new Round(TextWriter.Null, asHost);
        }

        public static string TempFile()
        {
            string path = Path.Combine(TempDirectory, Guid.NewGuid() + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        public static void Weights(ModConfig cfg, float stare, float twerk, float flail, float grab)
        {
            cfg.StareWeight.Value = stare;
            cfg.TwerkWeight.Value = twerk;
            cfg.FlailWeight.Value = flail;
            cfg.GrabWeight.Value = grab;
        }

        // Steps frames until the condition holds; false if the time runs out first.
        public static bool WaitUntil(Func<bool> condition, float seconds)
        {
            for (float t = 0f; t < seconds && !condition(); t += Round.FrameTime)
            {
                Engine.Step(Round.FrameTime);
            }
            return condition();
        }

        public static int Played(Component doll, string clip) =>
            doll.GetComponentsInChildren<AudioSource>(true).SelectMany(s => s.StartedClips)
                .Count(c => c.name == "OGWoodenDoll_" + clip);

        public static Transform Bone(Component doll, string name) =>
            doll.transform.Find("Model").GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        // The head's turn against the body; a positive pitch looks down.
        public static (float Yaw, float Pitch) Head(Component doll)
        {
            Vector3 look = (Quaternion.Inverse(doll.transform.rotation) * Bone(doll, "HeadPivot").rotation).eulerAngles;
            return (Mathf.DeltaAngle(0f, look.y), Mathf.DeltaAngle(0f, look.x));
        }

        // Whether the bone, hanging down at rest, points up.
        public static bool Raised(Component doll, string bone) => (Bone(doll, bone).rotation * -Vector3.up).y > 0.9f;
    }
}
