/*
 * Checks the well's look: the prefab's mesh, materials, colliders and light built from an OBJ
 * model, and WellModel.Apply on a donor. It also checks how ObjLoader parses OBJ text. ObjLoader
 * reads from a path, so Load writes the text to a temp file and deletes the file even when loading
 * throws. The start log must report the model's vertex and group counts.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace MimirsWell.Tests
{
    public class WellModelTests : GameTest
    {
        public WellModelTests(GameFixture game) : base(game) { }

        [Fact]
        public void WellPrefabWearsTheModelFromTheObjFile()
        {
            Assert.Contains("Well model loaded: 25 vertices, 3 groups (stone, metal, glow)", Game.StartLog);
            GameObject well = PrefabManager.Instance.GetPrefab("MW_MimirsWell");
            MeshRenderer renderer = well.GetComponentInChildren<MeshRenderer>(true);
            Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(("MimirsWell", 3), (mesh.name, mesh.subMeshCount));
            Assert.Equal(new[] { "guard_stone_mat", "MW_Metal", "MW_Glow" }, renderer.sharedMaterials.Select(m => m.name));
            // Expects exactly two colliders. The cast fails if either is not a BoxCollider.
            Assert.Equal(new[] { new Vector3(0f, 0.4f, 0f), new Vector3(0f, 1.2f, 0.5f) }, well.GetComponentsInChildren<Collider>(true).Select(c => ((BoxCollider)c).center));
            Assert.Empty(well.GetComponentsInChildren<ParticleSystem>(true));
            Assert.Null(well.GetComponent<PrivateArea>());
            // The donor's particle systems are removed, it has no ward component, and only the
            // pool light remains.
            Assert.Equal("MW_PoolLight", Assert.Single(well.GetComponentsInChildren<Light>(true)).name);
        }

        [Fact]
        public void DonorWithNestedParticlesLosesThemAllAndStillGetsThePoolLight()
        {
            GameObject holder = new("Holder");
            // The holder is made inactive before the donor is instantiated under it, so the copy
            // stays inactive and its components do not wake up.
            holder.SetActive(false);
            GameObject donor = Object.Instantiate(PrefabManager.Instance.GetPrefab("guard_stone"), holder.transform);
            GameObject inner = new("Inner");
            // Nests an extra particle system under the donor's own one, so Apply must remove
            // nested systems as well.
            inner.transform.SetParent(donor.GetComponentInChildren<ParticleSystem>(true).transform, false);
            inner.AddComponent<ParticleSystem>();
            WellModel.Apply(donor, donor.GetComponent<PrivateArea>().m_model);
            Assert.Empty(donor.GetComponentsInChildren<ParticleSystem>(true));
            Assert.Equal("MW_PoolLight", Assert.Single(donor.GetComponentsInChildren<Light>(true)).name);
            Object.Destroy(holder);
        }

        private static Mesh Load(string obj, out List<string> groups)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, obj);
            try
            {
                return ObjLoader.Load(file, out groups);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void LoaderTakesRelativeIndicesFansAndDefaultGroup()
        {
            // Negative indices count back from the last vertex, so with four vertices "-4 -3 -2
            // -1" means 1 to 4. The quad splits into the fan 0,2,1 and 0,3,2 with reversed
            // winding. Faces before any usemtl go into "default". The second face gets new
            // vertices 4 to 6 rather than reusing 0 to 2. Vertex 1 reads (-1, 0, 0), with x
            // negated.
            Mesh mesh = Load("v 0 0 0\nv 1 0 0\nv 1 0 1\nv 0 0 1\nf -4 -3 -2 -1\nusemtl glow\nf 1 2 3\n", out List<string> groups);
            Assert.Equal(new[] { "default", "glow" }, groups);
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, mesh.GetTriangles(0));
            Assert.Equal(new[] { 4, 6, 5 }, mesh.GetTriangles(1));
            Assert.Equal(new Vector3(-1f, 0f, 0f), mesh.vertices[1]);
        }

        [Fact]
        public void LoaderFillsAMissingVAndRecalculatesMissingNormals()
        {
            // "vt 0.5" has no second value, so v becomes 0. With no "vn" lines, the normals are
            // calculated and all point up. The mesh spans 1 by 0 by 1.
            Mesh mesh = Load("v 0 0 0\nv 1 0 0\nv 0 0 -1\nvt 0.5\nvt 1 1\nusemtl stone\nf 1/1 2/2 3/2\n", out _);
            Assert.Equal(new Vector2(0.5f, 0f), mesh.uv[0]);
            Assert.All(mesh.normals, n => Assert.Equal(Vector3.up, n));
            Assert.Equal(new Vector3(1f, 0f, 1f), mesh.bounds.size);
        }
    }
}
