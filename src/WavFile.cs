using System;
using System.IO;
using System.Text;

namespace OGWoodenDoll
{
    // A RIFF/WAVE sound read into interleaved floats from -1 to 1, as AudioClip.SetData takes them:
    // PCM of 8, 16, 24 or 32 bits, or 32-bit float, any number of channels.
    public sealed class WavFile
    {
        public int Channels;
        public int SampleRate;
        public float[] Samples;

        public int FrameCount => Samples.Length / Channels;
        public float Duration => (float)FrameCount / SampleRate;

        public static WavFile Read(byte[] bytes)
        {
            if (bytes.Length < 12 || Tag(bytes, 0) != "RIFF" || Tag(bytes, 8) != "WAVE")
                throw new InvalidDataException("Not a RIFF/WAVE file.");

            int format = 0, channels = 0, rate = 0, bits = 0;
            // Chunks are id, size and body, padded to an even length; those not needed are passed over.
            for (int at = 12; at + 8 <= bytes.Length; at += 8 + ((BitConverter.ToInt32(bytes, at + 4) + 1) & ~1))
            {
                string id = Tag(bytes, at);
                int size = Math.Min(BitConverter.ToInt32(bytes, at + 4), bytes.Length - at - 8);
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(bytes, at + 8);
                    channels = BitConverter.ToUInt16(bytes, at + 10);
                    rate = BitConverter.ToInt32(bytes, at + 12);
                    bits = BitConverter.ToUInt16(bytes, at + 22);
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format at the start of its sub-format.
                    if (format == 0xFFFE && size >= 26)
                        format = BitConverter.ToUInt16(bytes, at + 32);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0)
                        throw new InvalidDataException("The data chunk comes before a valid fmt chunk.");
                    return new WavFile { Channels = channels, SampleRate = rate, Samples = Decode(bytes, at + 8, size, format, bits, channels) };
                }
            }
            throw new InvalidDataException("No data chunk.");
        }

        private static float[] Decode(byte[] bytes, int start, int size, int format, int bits, int channels)
        {
            int width = bits / 8;
            if (!(format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32)) && !(format == 3 && bits == 32))
                throw new InvalidDataException($"Unsupported WAVE format {format} with {bits} bits.");
            // Whole frames only.
            var samples = new float[size / (width * channels) * channels];
            for (int i = 0; i < samples.Length; i++)
            {
                int at = start + i * width;
                if (format == 3)
                    samples[i] = BitConverter.ToSingle(bytes, at);
                else if (bits == 8)
                    samples[i] = (bytes[at] - 128) / 128f;
                else if (bits == 16)
                    samples[i] = BitConverter.ToInt16(bytes, at) / 32768f;
                else if (bits == 24)
                    samples[i] = ((bytes[at] | bytes[at + 1] << 8 | bytes[at + 2] << 16) << 8 >> 8) / 8388608f;
                else
                    samples[i] = BitConverter.ToInt32(bytes, at) / 2147483648f;
            }
            return samples;
        }

        private static string Tag(byte[] bytes, int at) => Encoding.ASCII.GetString(bytes, at, 4);

        /// <summary>
        /// Cuts the quiet start and end: a frame is quiet while every channel stays at or under
        /// <paramref name="threshold"/>. <paramref name="keepSeconds"/> of quiet stay around the sound, and
        /// each cut fades over <paramref name="fadeSeconds"/> so it does not click. An all-quiet sound
        /// comes back whole.
        /// </summary>
        public WavFile TrimSilence(float threshold, float keepSeconds, float fadeSeconds)
        {
            int first = -1, last = -1;
            for (int frame = 0; frame < FrameCount; frame++)
            {
                for (int c = 0; c < Channels; c++)
                {
                    if (Math.Abs(Samples[frame * Channels + c]) > threshold)
                    {
                        if (first < 0) first = frame;
                        last = frame;
                    }
                }
            }
            if (first < 0)
                return this;

            int keep = (int)(keepSeconds * SampleRate);
            int start = Math.Max(0, first - keep);
            int end = Math.Min(FrameCount, last + 1 + keep);
            var trimmed = new WavFile { Channels = Channels, SampleRate = SampleRate, Samples = new float[(end - start) * Channels] };
            Array.Copy(Samples, start * Channels, trimmed.Samples, 0, trimmed.Samples.Length);

            int fade = Math.Min((int)(fadeSeconds * SampleRate), trimmed.FrameCount / 2);
            for (int i = 0; i < fade; i++)
            {
                float gain = (float)i / fade;
                for (int c = 0; c < Channels; c++)
                {
                    if (start > 0) trimmed.Samples[i * Channels + c] *= gain;
                    if (end < FrameCount) trimmed.Samples[(trimmed.FrameCount - 1 - i) * Channels + c] *= gain;
                }
            }
            return trimmed;
        }
    }
}
