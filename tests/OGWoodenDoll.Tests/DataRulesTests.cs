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
            w.Write(rate * channels * bits / 8);
            w.Write((short)(channels * bits / 8));
            w.Write((short)bits);
            w.Write("LIST"u8);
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
            Assert.Throws<InvalidDataException>(() => DollData.Read(new MemoryStream(Encoding.ASCII.GetBytes("OGWX\u0001\0\0\0"))));
            Assert.Throws<InvalidDataException>(() => DollData.Read(new MemoryStream(Encoding.ASCII.GetBytes("OGWD\u0002\0\0\0"))));
        }

        [Fact]
        public void GetFramePairWrapsALoopingClipAndClampsAnother()
        {
            var clip = new ClipData { Fps = 30f, FrameCount = 20, Loop = true };
            clip.GetFramePair(-0.5f, out int a, out int b, out float blend);
            Assert.Equal((5, 6, 0f), (a, b, blend));
            clip.GetFramePair(0.65f, out a, out b, out blend);
            Assert.Equal((19, 0), (a, b));
            Assert.Equal(0.5f, blend, 3);
            clip.Loop = false;
            clip.GetFramePair(-1f, out a, out b, out blend);
            Assert.Equal((0, 1, 0f), (a, b, blend));
            clip.GetFramePair(2f, out a, out b, out blend);
            Assert.Equal((19, 19, 0f), (a, b, blend));
        }

        [Theory]
        [InlineData(1, 8, new byte[] { 192, 64 })]
        [InlineData(1, 16, new byte[] { 0, 64, 0, 192 })]
        [InlineData(1, 24, new byte[] { 0, 0, 64, 0, 0, 192 })]
        [InlineData(1, 32, new byte[] { 0, 0, 0, 64, 0, 0, 0, 192 })]
        [InlineData(3, 32, new byte[] { 0, 0, 0, 63, 0, 0, 0, 191 })]
        public void WavFileReadsEachFormat(int format, int bits, byte[] frame)
        {
            WavFile wav = WavFile.Read(Wav(format, bits, 2, 8000, frame));
            Assert.Equal((2, 8000, 1), (wav.Channels, wav.SampleRate, wav.FrameCount));
            Assert.Equal(new[] { 0.5f, -0.5f }, wav.Samples);
        }

        [Fact]
        public void WavFileThrowsOnWhatItCannotRead()
        {
            Assert.Throws<InvalidDataException>(() => WavFile.Read(Encoding.ASCII.GetBytes("not a sound at all")));
            Assert.Throws<InvalidDataException>(() => WavFile.Read(Wav(1, 12, 1, 8000, new byte[4])));
        }

        [Fact]
        public void TrimSilenceCutsTheQuietEndsKeepsAMarginAndFadesTheCuts()
        {
            var samples = new float[1200];
            for (int i = 500; i < 700; i++)
            {
                samples[i] = 0.5f;
            }
            var wav = new WavFile { Channels = 1, SampleRate = 1000, Samples = samples };
            Assert.Equal(280, wav.TrimSilence(0.004f, 0.04f, 0.012f).FrameCount);
            WavFile tight = wav.TrimSilence(0.004f, 0f, 0.012f);
            Assert.Equal(200, tight.FrameCount);
            Assert.Equal((0f, 0.25f, 0.5f, 0f),
                (tight.Samples[0], tight.Samples[6], tight.Samples[100], tight.Samples[199]));
        }

        [Fact]
        public void TrimSilenceReturnsAnAllQuietSoundWhole()
        {
            var wav = new WavFile { Channels = 2, SampleRate = 1000, Samples = new float[400] };
            Assert.Equal(200, wav.TrimSilence(0.004f, 0.04f, 0.012f).FrameCount);
        }

        [Fact]
        public void SoundsAreFoundInAudioThenThePluginFolderThenBelowIt()
        {
            Game.NewRound(c => c.EnableDebugLogs.Value = true);
            string dir = Path.GetDirectoryName(Game.TempFile());
            dir = Path.Combine(dir, Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "Audio"));
            Directory.CreateDirectory(Path.Combine(dir, "deep", "er"));
            File.WriteAllBytes(Path.Combine(dir, "Audio", "step.wav"), Tone(0.5f));
            File.WriteAllBytes(Path.Combine(dir, "step.wav"), Tone(0.3f));
            File.WriteAllBytes(Path.Combine(dir, "attack.wav"), Tone(0.3f));
            File.WriteAllBytes(Path.Combine(dir, "deep", "er", "death.wav"), Tone(0.2f));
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
