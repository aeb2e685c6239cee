using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace MimirsWell
{
    /// <summary>
    /// Puts the custom well model on the well prefab. The model is a Wavefront OBJ next to the dll with named groups: stone, metal and glow. Materials borrow the stone and metal finish of existing Valheim pieces so the textures stay consistent.
    /// </summary>
    internal static class WellModel
    {
        private const string ModelFile = "MimirsWell.obj";

        // Prefabs whose materials are borrowed for the stone and metal groups, tried in order.
        private static readonly string[] StoneDonors = { "blackmarble_post01", "piece_blackmarble_wall_2x2", "guard_stone", "piece_stonecutter" };
        private static readonly string[] MetalDonors = { "piece_chest_blackmetal", "forge", "piece_artisanstation", "piece_cartographytable" };

        public static void Apply(GameObject prefab, MeshRenderer renderer)
        {
            if (!renderer)
            {
                MimirsWellPlugin.Log.LogWarning("The well prefab has no renderer to put the model on, keeping the guard stone look");
                return;
            }
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
            string file = Path.Combine(dir, ModelFile);
            if (!File.Exists(file))
            {
                MimirsWellPlugin.Log.LogWarning("Model " + file + " not found, keeping the guard stone look");
                return;
            }
            Mesh mesh; List<string> groups;
            try { mesh = ObjLoader.Load(file, out groups); }
            catch (Exception e) { MimirsWellPlugin.Log.LogError("Could not read " + ModelFile + ": " + e); return; }

            var filter = renderer.GetComponent<MeshFilter>();
            if (!filter)
            {
                MimirsWellPlugin.Log.LogWarning("The well renderer has no mesh filter, keeping the guard stone look");
                return;
            }

            // When no donor yields a static shader material, the renderer's current material is
            // kept as the stone finish.
            Material stone = FindMaterial(StoneDonors) ?? renderer.sharedMaterial;
            // Metal is always a new copy, so tinting it never alters the donor's shared material;
            // with no metal donor it is derived from the stone material instead.
            Material metal = CreateMetalMaterial(FindMaterial(MetalDonors) ?? stone);
            // Materials are indexed by group order, so slot i matches submesh i from the loader; a
            // group name other than metal or glow falls back to stone.
            var materials = new Material[groups.Count];
            for (int i = 0; i < groups.Count; i++)
            {
                switch (groups[i])
                {
                    case "metal": materials[i] = metal; break;
                    // The glow group gets its own copy of the stone material.
                    case "glow": materials[i] = CreateGlowMaterial(stone); break;
                    default: materials[i] = stone; break;
                }
            }

            filter.sharedMesh = mesh;
            renderer.sharedMaterials = materials;
            // The transforms are reset because the OBJ vertices are already in prefab space; any
            // offset, rotation or scale left from the donor piece would shift the model away from
            // the new colliders.
            renderer.transform.localPosition = Vector3.zero;
            renderer.transform.localRotation = Quaternion.identity;
            renderer.transform.localScale = Vector3.one;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;

            ReplaceColliders(prefab);

            // Particle effects carried over from the donor piece are removed; a point light lights the pool instead.
            RemoveDonorEffects(prefab);
            AddPoolLight(prefab);
            LogLeftovers(prefab, renderer);
            MimirsWellPlugin.Log.LogDebug("Well model loaded: " + mesh.vertexCount + " vertices, " + mesh.subMeshCount + " groups (" + string.Join(", ", groups.ToArray()) + "), " +
                "stone material '" + stone?.name + "', metal material '" + metal?.name + "', bounds " + mesh.bounds.size);
        }

        private static void AddPoolLight(GameObject prefab)
        {
            var lightObject = new GameObject("MW_PoolLight");
            lightObject.transform.SetParent(prefab.transform, false);
            // Placed 0.75 up, near the basin top, with range 4 so it lights the pool and nearby
            // ground; shadows are off to keep the extra light cheap.
            lightObject.transform.localPosition = new Vector3(0f, 0.75f, 0f);
            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.3f, 0.6f, 1f);
            light.range = 4f;
            light.intensity = 0.95f;
            light.shadows = LightShadows.None;
        }

        private static void RemoveDonorEffects(GameObject prefab)
        {
            // Includes inactive children; the whole game object carrying each particle system is
            // removed, along with anything else on it. A nested one already went with its parent.
            foreach (var particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particles) UnityEngine.Object.DestroyImmediate(particles.gameObject);
            }
        }

        private static void LogLeftovers(GameObject prefab, Renderer keep)
        {
            var leftover = new List<string>();
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r == keep) continue;
                leftover.Add(r.name + " (" + r.GetType().Name + ", active " + r.gameObject.activeSelf + ")");
            }
            foreach (var particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                leftover.Add(particles.name + " (ParticleSystem)");
            }
            if (leftover.Count > 0) MimirsWellPlugin.Log.LogDebug("Well prefab also carries: " + string.Join(", ", leftover.ToArray()));
        }

        // The donor's colliders do not fit the well, so every non trigger collider on the prefab goes and two boxes replace them.
        private static void ReplaceColliders(GameObject prefab)
        {
            // The search includes inactive children. Triggers are kept because they are not
            // physical bounds; DestroyImmediate is used since this runs on a prefab, where
            // deferred Destroy would leave the old colliders in place for copies made right away.
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger) continue;
                UnityEngine.Object.DestroyImmediate(collider);
            }
            // Basin: 1.75 by 1.75 footprint, 0.8 tall, centre at 0.4 so it spans y 0 to 0.8 from
            // the ground.
            var basin = prefab.AddComponent<BoxCollider>();
            basin.center = new Vector3(0f, 0.4f, 0f);
            basin.size = new Vector3(1.75f, 0.8f, 1.75f);
            // A narrow upright pillar rising out of the basin, offset to the back.
            var pillar = prefab.AddComponent<BoxCollider>();
            // Pillar spans y 0.35 to 2.05 and z 0.275 to 0.725, overlapping the basin top.
            pillar.center = new Vector3(0f, 1.2f, 0.5f);
            pillar.size = new Vector3(0.95f, 1.7f, 0.45f);
        }

        // A prop looking surface shader, never one that animates vertices.
        private static bool IsStaticShader(Material material)
        {
            if (!material || !material.shader) return false;
            string name = material.shader.name.ToLowerInvariant();
            // Exclusions are checked before inclusions, so a name like a wind piece shader is
            // rejected even though it contains "piece". The "tar" test also matches any name
            // containing those letters.
            if (name.Contains("veget") || name.Contains("grass") || name.Contains("cloth") || name.Contains("wind") || name.Contains("water") || name.Contains("particle") || name.Contains("tar") || name.Contains("yggdrasil")) return false;
            return name.Contains("piece") || name.Contains("static") || name.Contains("standard") || name.Contains("creature") || name.Contains("rock");
        }

        private static Material FindMaterial(string[] donors)
        {
            foreach (string name in donors)
            {
                // Donors are tried in array order and the first renderer with a static shader
                // wins; missing prefabs are skipped.
                GameObject donor = PrefabManager.Instance.GetPrefab(name);
                if (!donor) continue;
                foreach (var renderer in donor.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material material = renderer.sharedMaterial;
                    if (!material) continue;
                    if (!IsStaticShader(material))
                    {
                        MimirsWellPlugin.Log.LogDebug("Skipping material '" + material.name + "' from " + name + ": shader '" + material.shader.name + "' animates vertices");
                        continue;
                    }
                    MimirsWellPlugin.Log.LogDebug("Using material '" + material.name + "' from " + name + " (shader '" + material.shader.name + "')");
                    return material;
                }
            }
            return null;
        }

        // Blackened metal over the donor's own finish, so the rings and the hardware on top read as forged. Falls back to the stone material when no metal donor turned up.
        private static Material CreateMetalMaterial(Material template)
        {
            var material = new Material(template) { name = "MW_Metal" };
            if (material.HasProperty("_Color")) material.SetColor("_Color", new Color(0.32f, 0.28f, 0.22f));
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            foreach (var gloss in new[] { "_Glossiness", "_Smoothness", "_MetalGloss" })
            {
                if (material.HasProperty(gloss)) material.SetFloat(gloss, 0.15f);
            }
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.3f);
            return material;
        }

        // A flat blue emissive copy of the stone for the rune strip, with its normal and metallic maps and the shader's vertex wobble turned off.
        private static Material CreateGlowMaterial(Material template)
        {
            var material = new Material(template) { name = "MW_Glow" };
            // White textures make the tint and emission come purely from the pool colour rather
            // than the stone pattern.
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", Texture2D.whiteTexture);
            if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
            if (material.HasProperty("_MetallicTex")) material.SetTexture("_MetallicTex", null);
            Color pool = new Color(0.24f, 0.56f, 0.95f);
            // 0.8 times the pool colour gives roughly (0.19, 0.45, 0.76) as the base tint.
            if (material.HasProperty("_Color")) material.SetColor("_Color", pool * 0.8f);
            if (material.HasProperty("_EmissionColor"))
            {
                // The keyword is needed for the emission colour to show; 1.3 times the pool colour
                // pushes its components above 1 for a bright glow.
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", pool * 1.3f);
            }
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.55f);
            // Zero the wobble settings.
            foreach (var amplitude in new[] { "_ValueNoise", "_RippleDistance", "_RippleFreq", "_ValueNoiseVertex" })
            {
                if (material.HasProperty(amplitude)) material.SetFloat(amplitude, 0f);
            }
            // Snow and rain overlays are turned off so weather does not cover the glowing strip.
            if (material.HasProperty("_AddSnow")) material.SetInt("_AddSnow", 0);
            if (material.HasProperty("_AddRain")) material.SetFloat("_AddRain", 0f);
            LogShaderProperties(material);
            return material;
        }

        private static void LogShaderProperties(Material material)
        {
            Shader shader = material.shader;
            if (!shader) return;
            var names = new List<string>();
            // Property listing is for the debug log only.
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                names.Add(shader.GetPropertyName(i) + " (" + shader.GetPropertyType(i) + ")");
            }
            MimirsWellPlugin.Log.LogDebug("Shader '" + shader.name + "' properties: " + string.Join(", ", names.ToArray()));
        }
    }
}
