/*
 * Checks the plug-in's data readers: DollData's header checks, ClipData's choice of frames for
 * looping and clamped clips, and DollAssets loading WAV sounds. Wav builds test files byte by
 * byte, and Tone makes a sound that is loud from start to end. The sound tests write into a fresh
 * folder under the temp directory. In a finally block they load the assets from the plug-in's own
 * folder again, so later tests get the usual clips.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace OGWoodenDoll.Tests
{
    public class DataRulesTests
    {
        // A RIFF/WAVE file with a chunk the reader has to pass over before its data.
        private static byte[] Wav(int format, int bits, int channels, int rate, byte[] data)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write("RIFF"u8);
            w.Write(0);
            w.Write("WAVE"u8);
            w.Write("fmt "u8);
            w.Write(16);
            w.Write((short)format);
            w.Write((short)channels);
            w.Write(rate);
            // Byte rate and block align follow from the format: 16-bit mono at 1000 Hz gives 2000
            // bytes per second and 2 bytes per sample.
            w.Write(rate * channels * bits / 8);
            w.Write((short)(channels * bits / 8));
            w.Write((short)bits);
            w.Write("LIST"u8);
            // The LIST chunk declares 3 bytes but 4 follow, because RIFF pads a chunk of odd size
            // to an even length; the reader must skip the pad byte to find the data chunk.
            w.Write(3);
            w.Write(new byte[4]);
            w.Write("data"u8);
            w.Write(data.Length);
            w.Write(data);
            return stream.ToArray();
        }

        // 16-bit mono at 1000 Hz, loud throughout.
        private static byte[] Tone(float seconds) =>
            Wav(1, 16, 1, 1000, Enumerable.Repeat(new byte[] { 0, 64 }, (int)(seconds * 1000)).SelectMany(b => b).ToArray());

        [Fact]
        public void DollDataRejectsAWrongMagicAndAnUnsupportedVersion()
        {
            // The header is a four-letter magic followed by a little-endian 32-bit version. The
            // first stream has a wrong magic with version 1, and the second has the right magic
            // with version 2.
            Assert.Throws<InvalidDataException>(() => DollData.Read(new MemoryStream(Encoding.ASCII.GetBytes("OGWX\u0001\0\0\0"))));
            Assert.Throws<InvalidDataException>(() => DollData.Read(new MemoryStream(Encoding.ASCII.GetBytes("OGWD\u0002\0\0\0"))));
        }

        [Fact]
        public void GetFramePairWrapsALoopingClipAndClampsAnother()
        {
            var clip = new ClipData { Fps = 30f, FrameCount = 20, Loop = true };
            // At 30 fps, -0.5 s is frame -15, which wraps within 20 frames to 5, with 6 next and
            // no blend.
            clip.GetFramePair(-0.5f, out int a, out int b, out float blend);
            Assert.Equal((5, 6, 0f), (a, b, blend));
            // 0.65 s is frame 19.5: the last frame, with the next one wrapping to frame 0, halfway
            // between them.
            clip.GetFramePair(0.65f, out a, out b, out blend);
            Assert.Equal((19, 0), (a, b));
            Assert.Equal(0.5f, blend, 3);
            clip.Loop = false;
            // Without looping, -1 s clamps to frame 0 with frame 1 next, and 2 s (frame 60) clamps
            // to the last frame, paired with itself.
            clip.GetFramePair(-1f, out a, out b, out blend);
            Assert.Equal((0, 1, 0f), (a, b, blend));
            clip.GetFramePair(2f, out a, out b, out blend);
            Assert.Equal((19, 19, 0f), (a, b, blend));
        }

        // A sound in each format WavFile reads, with 0.3 s of quiet either side of 0.2 s of sound.
        [Fact]
        public void SoundsInEachFormatLoadWithTheirQuietEndsTrimmed()
        {
            Game.NewRound();
            // A new folder named by a GUID keeps files from earlier runs and other tests out of
            // the search.
            string dir = Path.Combine(Path.GetDirectoryName(Game.TempFile()), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "Audio"));
            var formats = new (string File, int Format, int Bits, byte[] Loud)[]
            {
                ("step.wav", 1, 8, new byte[] { 192 }),
                ("attack.wav", 1, 16, new byte[] { 0, 64 }),
                ("death.wav", 1, 24, new byte[] { 0, 0, 192 }),
                ("grab.wav", 1, 32, new byte[] { 0, 0, 0, 64 }),
                ("walking.wav", 3, 32, new byte[] { 0, 0, 0, 191 }),
            };
            foreach ((string file, int format, int bits, byte[] loud) in formats)
            {
                // 300 quiet samples make 0.3 s at 1000 Hz. 8-bit PCM is unsigned, so its silence
                // is 128 rather than 0.
                byte[] quiet = new byte[300 * loud.Length];
                if (bits == 8)
                {
                    Array.Fill(quiet, (byte)128);
                }
                // 200 loud samples make 0.2 s.
                byte[] sound = Enumerable.Repeat(loud, 200).SelectMany(b => b).ToArray();
                File.WriteAllBytes(Path.Combine(dir, "Audio", file), Wav(format, bits, 1, 1000, quiet.Concat(sound).Concat(quiet).ToArray()));
            }
            try
            {
                DollAssets.Load(dir);
                // The sound and 0.04 s kept either side of it.
                Assert.All(new[] { DollAssets.StepClip, DollAssets.AttackClip, DollAssets.DeathClip, DollAssets.GrabClip,
                    DollAssets.WalkingClip }, clip => Assert.Equal(0.28f, clip.length, 3));
            }
            finally
            {
                DollAssets.Load(Path.GetDirectoryName(typeof(Plugin).Assembly.Location));
            }
        }

        [Fact]
        public void SoundsAreFoundInAudioThenThePluginFolderThenBelowIt()
        {
            // Debug logs are on so that Load reports each sound's lengths and failures, which are
            // captured below by redirecting the console.
            Game.NewRound(c => c.EnableDebugLogs.Value = true);
            string dir = Path.GetDirectoryName(Game.TempFile());
            dir = Path.Combine(dir, Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "Audio"));
            Directory.CreateDirectory(Path.Combine(dir, "deep", "er"));
            // step.wav is in Audio at 0.5 s and in the folder itself at 0.3 s, so its loaded
            // length shows which one was chosen. attack.wav is only in the folder, and death.wav
            // only two levels below it.
            File.WriteAllBytes(Path.Combine(dir, "Audio", "step.wav"), Tone(0.5f));
            File.WriteAllBytes(Path.Combine(dir, "step.wav"), Tone(0.3f));
            File.WriteAllBytes(Path.Combine(dir, "attack.wav"), Tone(0.3f));
            File.WriteAllBytes(Path.Combine(dir, "deep", "er", "death.wav"), Tone(0.2f));
            // grab.wav holds text instead of a sound, and walking.wav is written nowhere; these
            // give the two logged failures.
            File.WriteAllText(Path.Combine(dir, "grab.wav"), "not a sound");
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                DollAssets.Load(dir);
                Assert.Equal((0.5f, 0.3f, 0.2f), (DollAssets.StepClip.length, DollAssets.AttackClip.length, DollAssets.DeathClip.length));
                Assert.Null(DollAssets.GrabClip);
                Assert.Null(DollAssets.WalkingClip);
                // Tone is loud throughout, so nothing is trimmed and the length on disk equals the
                // length of sound.
                Assert.Contains("step.wav: 0.50 s on disk, 0.50 s of sound", log.ToString());
                Assert.Contains("Could not load grab.wav", log.ToString());
                Assert.Contains("Sound file walking.wav was not found", log.ToString());
            }
            finally
            {
                Console.SetOut(console);
                DollAssets.Load(Path.GetDirectoryName(typeof(Plugin).Assembly.Location));
            }
        }
    }
}
