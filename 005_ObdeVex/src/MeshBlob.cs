/*
 * Turns asset files into Unity meshes and textures, and returns null with a logged warning when a
 * file is absent or unusable. Both loaders resolve names through AssetDir. LoadMesh parses a mesh
 * blob in one forward pass with a BinaryReader, and LoadTexture passes the raw bytes to
 * LoadImageViaReflection for decoding. Nothing is cached, so every call reads its file again.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ObdeVex
{
    // Loads meshes and textures from files in the plugin's "assets" folder.
    // A mesh file is "CTM1", then the vertex and index counts, then positions, normals, uvs and
    // int32 triangle indices in that order. ImageConversion is reached through reflection.
    internal static class MeshBlob
    {
        /// <summary>
        /// Recomputed on each access from the executing assembly's location; a null directory
        /// becomes an empty string, which leaves the relative path "assets".
        /// </summary>
        private static string AssetDir
        {
            get
            {
                string dll = Assembly.GetExecutingAssembly().Location;
                return Path.Combine(Path.GetDirectoryName(dll) ?? "", "assets");
            }
        }

        /// <summary>
        /// Reads a 12-byte header, then 32 bytes per vertex and 4 per index. A quad with vCount 4
        /// and tCount 6 is 12 + 128 + 24 = 164 bytes. A file that ends early throws
        /// EndOfStreamException out of this method; only a missing file or a wrong magic returns
        /// null.
        /// </summary>
        internal static Mesh LoadMesh(string fileName)
        {
            string path = Path.Combine(AssetDir, fileName);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("missing " + path);
                return null;
            }
            using (BinaryReader br = new BinaryReader(File.OpenRead(path)))
            {
                // BinaryReader decodes UTF-8 by default, so an ASCII header takes exactly four
                // bytes.
                string magic = new string(br.ReadChars(4));
                if (magic != "CTM1")
                {
                    Plugin.Log.LogWarning(fileName + " is not a CTM1 blob");
                    return null;
                }
                int vCount = br.ReadInt32();
                // tCount counts indices, three per triangle, not triangles.
                int tCount = br.ReadInt32();
                Vector3[] verts = new Vector3[vCount];
                for (int i = 0; i < vCount; i++)
                    verts[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                Vector3[] normals = new Vector3[vCount];
                for (int i = 0; i < vCount; i++)
                    normals[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                Vector2[] uvs = new Vector2[vCount];
                for (int i = 0; i < vCount; i++)
                    uvs[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                int[] tris = new int[tCount];
                for (int i = 0; i < tCount; i++)
                    tris[i] = br.ReadInt32();

                Mesh m = new Mesh();
                m.name = Path.GetFileNameWithoutExtension(fileName);
                // Past 65535 vertices the indices no longer fit the default 16-bit format.
                if (vCount > 65535)
                    m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // Vertices are assigned first because Unity checks normals and uv against the
                // vertex count, and triangle indices against the vertices already set. The index
                // format must also be set before the triangles.
                m.vertices = verts;
                m.normals = normals;
                m.uv = uvs;
                m.triangles = tris;
                // Tangents are derived from the normals and uvs, so this call has to come after
                // them.
                m.RecalculateTangents();
                m.RecalculateBounds();
                return m;
            }
        }

        internal static Texture2D LoadTexture(string fileName, bool linear)
        {
            string path = Path.Combine(AssetDir, fileName);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("missing " + path);
                return null;
            }
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            tex.name = Path.GetFileNameWithoutExtension(fileName);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            byte[] data = File.ReadAllBytes(path);
            bool ok = LoadImageViaReflection(tex, data);
            if (!ok)
                Plugin.Log.LogWarning("ImageConversion.LoadImage failed for " + path);
            return ok ? tex : null;
        }

        /// <summary>
        /// Takes the first public static LoadImage with three parameters whose second is byte[],
        /// which is the (Texture2D, byte[], bool markNonReadable) overload. It passes false so the
        /// texture stays readable from script. The lookup repeats on every call, and a missing
        /// type, a missing overload or a non-bool result all count as failure.
        /// </summary>
        private static bool LoadImageViaReflection(Texture2D tex, byte[] data)
        {
            Type ic = HarmonyLib.AccessTools.TypeByName("UnityEngine.ImageConversion");
            if (ic == null)
                return false;
            MethodInfo load = null;
            foreach (MethodInfo m in ic.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "LoadImage")
                    continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 3 && ps[1].ParameterType == typeof(byte[]))
                {
                    load = m;
                    break;
                }
            }
            if (load == null)
                return false;
            object result = load.Invoke(null, new object[] { tex, data, false });
            return result is bool && (bool)result;
        }
    }
}
