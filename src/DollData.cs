/*
 * Holds the doll's mesh, skeleton and clips as read from the binary data file. Read checks a
 * four-character tag and version 1, then reads bones, then mesh parts, then clips, each in a fixed
 * order with its count first. Multi-byte values come from BinaryReader, and strings are UTF-8 with
 * a 16-bit byte count in front. Clips are stored by name, and GetFramePair turns a time into the
 * two frames and blend factor that the animator samples between.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OGWoodenDoll
{
    // The doll's model and clips as stored in the embedded data file: bones, mesh parts in
    // four materials, and the sampled animation clips with their events.
    public sealed class PartData
    {
        public int BoneIndex;
        public int Material;
        public float[] Positions;   // 3 floats per vertex
        public float[] Normals;     // 3 floats per vertex
        public float[] Uvs;         // 2 floats per vertex
        public int[] Indices;       // 3 entries per triangle
    }

    public sealed class ClipData
    {
        public string Name;
        /// <summary>
        /// Read as stored in the file and not derived from FrameCount and Fps.
        /// </summary>
        public float Length;
        public float Fps;
        public bool Loop;
        public int FrameCount;
        public float[] HipsPositions;   // 3 floats per frame
        public float[] Rotations;       // 4 floats per frame per bone, quaternion xyzw
        public ClipEvent[] Events;

        // looping clips wrap around; others clamp to the first and last frame
        public void GetFramePair(float time, out int frame0, out int frame1, out float blend)
        {
            // f is a fractional frame number. Looping with Fps 30 and 30 frames, time 0.99 gives f
            // = 29.7, so frames 29 and 0 with blend 0.7, because the last frame blends back into
            // the first.
            var f = time * Fps;
            if (Loop)
            {
                var wrapped = (float)Math.Floor(f);
                blend = f - wrapped;
                frame0 = (int)(wrapped % FrameCount);
                // In C# the % of a negative number is negative: time −0.5 s at 30 fps floors to
                // −15, which maps to frame 15 of 30.
                if (frame0 < 0) frame0 += FrameCount;
                frame1 = (frame0 + 1) % FrameCount;
            }
            else
            {
                if (f < 0f) f = 0f;
                // Past the end, both frames are the last one with blend 0, which holds the final
                // pose.
                if (f > FrameCount - 1) f = FrameCount - 1;
                frame0 = (int)Math.Floor(f);
                frame1 = Math.Min(frame0 + 1, FrameCount - 1);
                blend = f - frame0;
            }
        }
    }

    public sealed class DollData
    {
        public const int MaterialWood = 0;
        public const int MaterialShoe = 1;
        public const int MaterialHead = 2;
        public const int MaterialPin = 3;

        public string[] BoneNames;
        /// <summary>
        /// Parent indices refer to positions in BoneNames.
        /// </summary>
        public int[] BoneParents;           // -1 for the root
        public float[] BoneRestPositions;   // 3 floats per bone: rest translation
        public PartData[] Parts;
        public Dictionary<string, ClipData> Clips;

        public int BoneCount => BoneNames.Length;

        /// <summary>
        /// Returns −1 when no bone has that name.
        /// </summary>
        public int FindBone(string name) => Array.IndexOf(BoneNames, name);

        public static DollData Read(Stream stream)
        {
            // Disposing the reader also closes the stream it wraps.
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (new string(reader.ReadChars(4)) != "OGWD")
                    throw new InvalidDataException("Not an OGWoodenDoll data file.");
                uint version = reader.ReadUInt32();
                if (version != 1u)
                    throw new InvalidDataException($"Unsupported doll data version {version}.");

                var data = new DollData();

                int bones = (int)reader.ReadUInt32();
                data.BoneNames = new string[bones];
                data.BoneParents = new int[bones];
                data.BoneRestPositions = new float[bones * 3];
                for (int i = 0; i < bones; i++)
                {
                    data.BoneNames[i] = ReadString(reader);
                    data.BoneParents[i] = reader.ReadInt32();
                    data.BoneRestPositions[i * 3 + 0] = reader.ReadSingle();
                    data.BoneRestPositions[i * 3 + 1] = reader.ReadSingle();
                    data.BoneRestPositions[i * 3 + 2] = reader.ReadSingle();
                }

                data.Parts = new PartData[reader.ReadUInt32()];
                for (int i = 0; i < data.Parts.Length; i++)
                {
                    var part = new PartData();
                    part.BoneIndex = reader.ReadInt32();
                    part.Material = reader.ReadInt32();
                    int vertices = (int)reader.ReadUInt32();
                    int indexCount = (int)reader.ReadUInt32();
                    // Vertex data is read as bulk float arrays; normals and positions share the
                    // vertex count, and UVs use 2 floats per vertex.
                    part.Positions = ReadFloats(reader, vertices * 3);
                    part.Normals = ReadFloats(reader, vertices * 3);
                    part.Uvs = ReadFloats(reader, vertices * 2);
                    part.Indices = new int[indexCount];
                    for (int j = 0; j < indexCount; j++)
                        part.Indices[j] = reader.ReadInt32();
                    data.Parts[i] = part;
                }

                int clipCount = (int)reader.ReadUInt32();
                data.Clips = new Dictionary<string, ClipData>(clipCount);
                for (int i = 0; i < clipCount; i++)
                {
                    var clip = new ClipData();
                    clip.Name = ReadString(reader);
                    clip.Length = reader.ReadSingle();
                    clip.Fps = reader.ReadSingle();
                    clip.Loop = reader.ReadUInt32() != 0;
                    clip.FrameCount = (int)reader.ReadUInt32();
                    clip.HipsPositions = new float[clip.FrameCount * 3];
                    // Every clip stores rotations for all bones read above, so its per-frame
                    // layout matches the animator's offset math only when the bone counts agree.
                    clip.Rotations = new float[clip.FrameCount * bones * 4];
                    for (int frame = 0; frame < clip.FrameCount; frame++)
                    {
                        // Frames are interleaved: 3 hips floats, then bones × 4 rotation floats,
                        // for each frame in turn.
                        for (int j = 0; j < 3; j++) clip.HipsPositions[frame * 3 + j] = reader.ReadSingle();
                        int destination = frame * bones * 4;
                        for (int j = 0; j < bones * 4; j++) clip.Rotations[destination + j] = reader.ReadSingle();
                    }
                    clip.Events = new ClipEvent[reader.ReadUInt32()];
                    for (int j = 0; j < clip.Events.Length; j++)
                    {
                        clip.Events[j].Time = reader.ReadSingle();
                        clip.Events[j].Kind = reader.ReadInt32();
                        clip.Events[j].Arg = reader.ReadInt32();
                    }
                    // A later clip with the same name replaces the earlier one.
                    data.Clips[clip.Name] = clip;
                }
                return data;
            }
        }

        private static string ReadString(BinaryReader r)
        {
            // The prefix counts bytes, not characters, so names are limited to 65535 UTF-8 bytes.
            int length = r.ReadUInt16();
            return Encoding.UTF8.GetString(r.ReadBytes(length));
        }

        private static float[] ReadFloats(BinaryReader r, int count)
        {
            var bytes = r.ReadBytes(count * 4);
            var floats = new float[count];
            // The copy length is the number of bytes actually read; if the stream ends early, the
            // remaining floats stay zero.
            Buffer.BlockCopy(bytes, 0, floats, 0, bytes.Length);
            return floats;
        }
    }
}
