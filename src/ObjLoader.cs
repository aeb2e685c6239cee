using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace MimirsWell
{
    /// <summary>
    ///     A small OBJ reader for the well model: positions, normals and texcoords with faces
    ///     triangulated as a fan, one submesh per usemtl group. OBJ is right-handed, Unity
    ///     left-handed, so the x axis is mirrored and the winding follows, which keeps the shading.
    /// </summary>
    internal static class ObjLoader
    {
        private static readonly char[] Space = { ' ', '\t' };

        /// <summary>
        ///     Groups are the material names of the file's usemtl lines, one per submesh slot.
        /// </summary>
        public static Mesh Load(string path, out List<string> groups)
        {
            groups = new List<string>();

            List<Vector3> positions = new();
            List<Vector3> normals = new();
            List<Vector2> uvs = new();
            List<Vector3> vertices = new();
            List<Vector3> vertexNormals = new();
            List<Vector2> vertexUvs = new();
            Dictionary<string, int> lookup = new();
            List<List<int>> triangles = new();
            List<int>? current = null;

            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                string[] parts = line.Split(Space, System.StringSplitOptions.RemoveEmptyEntries);
                switch (parts[0])
                {
                    case "v":
                        // Mirrored on x for Unity's left-handed space; normals are mirrored the
                        // same way.
                        positions.Add(new Vector3(-Float(parts[1]), Float(parts[2]), Float(parts[3])));
                        break;
                    case "vn":
                        normals.Add(new Vector3(-Float(parts[1]), Float(parts[2]), Float(parts[3])));
                        break;
                    case "vt":
                        // A vt line with only u gets v of 0.
                        uvs.Add(new Vector2(Float(parts[1]), parts.Length > 2 ? Float(parts[2]) : 0f));
                        break;
                    case "usemtl":
                        // The file's groups each get a submesh, so their order holds.
                        groups.Add(parts.Length > 1 ? parts[1] : "default");
                        current = new List<int>();
                        triangles.Add(current);
                        break;
                    case "f":
                        // Faces before any usemtl line go to a default group.
                        if (current == null)
                        {
                            groups.Add("default");
                            current = new List<int>();
                            triangles.Add(current);
                        }
                        AddFace(parts, positions, normals, uvs, vertices, vertexNormals, vertexUvs, lookup, current);
                        break;
                }
            }

            Mesh mesh = new() { name = Path.GetFileNameWithoutExtension(path) };
            // 16-bit indices hold 65535 vertices at most; above 65000 the mesh uses 32-bit
            // indices.
            if (vertices.Count > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.SetVertices(vertices);
            // UVs and normals are set only when every vertex has one; a partial set would not
            // match the vertex count.
            if (vertexUvs.Count == vertices.Count)
            {
                mesh.SetUVs(0, vertexUvs);
            }
            mesh.subMeshCount = triangles.Count;
            for (int i = 0; i < triangles.Count; i++)
            {
                mesh.SetTriangles(triangles[i], i);
            }
            if (vertexNormals.Count == vertices.Count)
            {
                mesh.SetNormals(vertexNormals);
            }
            else
            {
                // Recalculated from the triangles when the file gives no complete set of normals.
                mesh.RecalculateNormals();
            }
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddFace(
            string[] parts,
            List<Vector3> positions, List<Vector3> normals, List<Vector2> uvs,
            List<Vector3> vertices, List<Vector3> vertexNormals, List<Vector2> vertexUvs,
            Dictionary<string, int> lookup, List<int> triangles)
        {
            List<int> corners = new(parts.Length - 1);
            for (int i = 1; i < parts.Length; i++)
            {
                // Identical corner strings share one vertex, so a key like 3/5/2 becomes one
                // index; a relative corner also keys on the counts it counts back from.
                string key = parts[i].IndexOf('-') < 0 ? parts[i] : parts[i] + "@" + positions.Count + "/" + uvs.Count + "/" + normals.Count;
                if (!lookup.TryGetValue(key, out int index))
                {
                    string[] references = parts[i].Split('/');
                    index = vertices.Count;
                    vertices.Add(positions[Index(references[0], positions.Count)]);
                    if (references.Length > 1 && references[1].Length > 0 && uvs.Count > 0)
                    {
                        vertexUvs.Add(uvs[Index(references[1], uvs.Count)]);
                    }
                    if (references.Length > 2 && references[2].Length > 0 && normals.Count > 0)
                    {
                        vertexNormals.Add(normals[Index(references[2], normals.Count)]);
                    }
                    lookup[key] = index;
                }
                corners.Add(index);
            }

            // Fan triangulation, reversed winding for the mirrored, left-handed positions.
            for (int i = 1; i < corners.Count - 1; i++)
            {
                triangles.Add(corners[0]);
                triangles.Add(corners[i + 1]);
                triangles.Add(corners[i]);
            }
        }

        /// <summary>
        ///     Relative references count back from the end.
        /// </summary>
        private static int Index(string value, int count)
        {
            int index = int.Parse(value, CultureInfo.InvariantCulture);
            // OBJ counts from 1, so 1 is the first item; -1 is the last item, count - 1.
            return index > 0 ? index - 1 : count + index;
        }

        /// <summary>
        /// Invariant culture so decimal points parse the same under any system locale.
        /// </summary>
        private static float Float(string value) =>
            float.Parse(value, CultureInfo.InvariantCulture);
    }
}
