using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Taldatec
{
    /// <summary>
    /// The monster's rig and skinned mesh as stored in the model file. Vertex positions are in
    /// model space with the rig at rest; Triangles holds one list per entry of Materials, in
    /// submesh order.
    /// </summary>
    internal class TaldatecModelData
    {
        internal struct Bone
        {
            public string Name;
            /// <summary>-1 for the root; a parent always comes before its children.</summary>
            public int Parent;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        public readonly List<string> Materials = new List<string>();
        public readonly List<Bone> Bones = new List<Bone>();
        public Vector3[] Positions, Normals;
        public Vector2[] Uvs;
        public int[] BoneIndices;
        public readonly List<int[]> Triangles = new List<int[]>();
    }

    /// <summary>
    /// Reads the project's own little-endian model format: magic "TLDM", version, material names,
    /// bones (name, parent, local position, local rotation), vertices (position, normal, uv, bone)
    /// and one triangle list per material.
    /// </summary>
    internal static class ModelLoader
    {
        private const string Magic = "TLDM";
        private const int Version = 1;

        public static TaldatecModelData Load(Stream stream)
        {
            using (BinaryReader r = new BinaryReader(stream, Encoding.UTF8, true))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != Magic)
                    throw new InvalidDataException("not a Taldatec model");
                int version = r.ReadInt32();
                if (version != Version)
                    throw new InvalidDataException("unsupported model version " + version);

                TaldatecModelData m = new TaldatecModelData();
                for (int i = r.ReadInt32(); i > 0; i--)
                    m.Materials.Add(r.ReadString());
                for (int i = r.ReadInt32(); i > 0; i--)
                {
                    m.Bones.Add(new TaldatecModelData.Bone
                    {
                        Name = r.ReadString(),
                        Parent = r.ReadInt32(),
                        Position = ReadVector3(r),
                        Rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                    });
                }

                int n = r.ReadInt32();
                m.Positions = new Vector3[n];
                m.Normals = new Vector3[n];
                m.Uvs = new Vector2[n];
                m.BoneIndices = new int[n];
                for (int i = 0; i < n; i++)
                {
                    m.Positions[i] = ReadVector3(r);
                    m.Normals[i] = ReadVector3(r);
                    m.Uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    m.BoneIndices[i] = r.ReadInt32();
                }

                foreach (string _ in m.Materials)
                {
                    int[] triangles = new int[r.ReadInt32()];
                    for (int i = 0; i < triangles.Length; i++)
                        triangles[i] = r.ReadInt32();
                    m.Triangles.Add(triangles);
                }
                return m;
            }
        }

        private static Vector3 ReadVector3(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }
    }
}
