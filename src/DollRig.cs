/*
 * Builds the doll's visible model at runtime: bones come from DollData in array order with baked
 * rest positions, then one mesh per part is parented to its bone. Every renderer is recorded in
 * static lists so materials can be attached later, because the HDRP/Lit shader may not be loadable
 * yet when Build runs. EnsureMaterials is tried at the end of Build and can be called again; on
 * its first success it creates four shared materials and back-fills every recorded renderer. Bind
 * is the lookup side, finding those same bones by name under a spawned enemy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OGWoodenDoll;

/// <summary>
/// Builds the doll's visible meshes from the baked rig data, with one shared HDRP/Lit material
/// per colour.
/// </summary>
internal static class DollRig
{
    /// <summary>
    /// Build creates the model root under this name and Bind looks it up by it, so both must agree.
    /// </summary>
    public const string ModelRootName = "Model";

    /// <summary>
    /// Parallel lists: entry i of the renderer list uses the material slot at entry i of the index
    /// list, which is how renderers built before materials exist get them later.
    /// </summary>
    static readonly List<MeshRenderer> prefabRenderers = new List<MeshRenderer>();
    static readonly List<int> prefabMaterialIndex = new List<int>();
    /// <summary>
    /// Indexed by a part's Material value; stays null until EnsureMaterials finds the shader.
    /// </summary>
    static Material[] materials;
    static bool materialsReady;

    /// <summary>Creates the child rig under <paramref name="parent"/>; returns its root.</summary>
    public static Transform Build(Transform parent, DollData data)
    {
        Transform root = new GameObject(ModelRootName).transform;
        root.SetParent(parent, false);

        // Filled in index order, so a bone's parent index must point to an earlier bone; a later
        // index would still be null here.
        Transform[] bones = new Transform[data.BoneCount];
        for (int i = 0; i < data.BoneCount; i++)
        {
            Transform bone = new GameObject(data.BoneNames[i]).transform;
            bone.SetParent(data.BoneParents[i] < 0 ? root : bones[data.BoneParents[i]], false);
            // Rest pose: each bone sits at its baked rest position.
            bone.localPosition = new Vector3(
                data.BoneRestPositions[i * 3],
                data.BoneRestPositions[i * 3 + 1],
                data.BoneRestPositions[i * 3 + 2]);
            // Bones copy the parent's layer so the rig shares the enemy's layer.
            bone.gameObject.layer = parent.gameObject.layer;
            bones[i] = bone;
        }

        foreach (PartData part in data.Parts)
        {
            Mesh mesh = new Mesh();
            mesh.name = "OGWoodenDoll_" + data.BoneNames[part.BoneIndex] + "_" + part.Material;

            // Positions are flat x,y,z triples and Uvs flat pairs, so 36 position floats give 12
            // vertices and the UV loop reads 24 floats; Normals must have the same length as
            // Positions.
            int vertexCount = part.Positions.Length / 3;
            Vector3[] pos = new Vector3[vertexCount];
            Vector3[] nrm = new Vector3[vertexCount];
            Vector2[] uv = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                pos[i] = new Vector3(part.Positions[i * 3], part.Positions[i * 3 + 1], part.Positions[i * 3 + 2]);
                nrm[i] = new Vector3(part.Normals[i * 3], part.Normals[i * 3 + 1], part.Normals[i * 3 + 2]);
                uv[i] = new Vector2(part.Uvs[i * 2], part.Uvs[i * 2 + 1]);
            }
            mesh.vertices = pos;
            mesh.normals = nrm;
            mesh.uv = uv;
            // Triangles are set after the vertices they index, and tangents are recalculated only
            // once normals and UVs are present, since the tangent calculation uses both.
            mesh.triangles = part.Indices;
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // The mesh is kept across scene loads because the prefab that uses it outlives any
            // single scene.
            Object.DontDestroyOnLoad(mesh);

            GameObject go = new GameObject("Mesh_" + part.Material) { layer = parent.gameObject.layer };
            go.transform.SetParent(bones[part.BoneIndex], false);
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;

            var mr = go.AddComponent<MeshRenderer>();
            prefabRenderers.Add(mr);
            prefabMaterialIndex.Add(part.Material);
            // When materials already exist the renderer gets one now; otherwise the back-fill in
            // EnsureMaterials assigns it.
            if (materialsReady)
            {
                mr.sharedMaterial = materials[part.Material];
            }
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
        }

        // Tried after every build; if the shader is still missing, materials stay unset until a
        // later call succeeds.
        EnsureMaterials();
        return root;
    }

    /// <summary>
    /// Finds the rig's bones under a live enemy by name; null if the model or any bone is
    /// missing.
    /// </summary>
    public static Transform[] Bind(Transform enemyRoot, DollData data)
    {
        // Transform.Find only searches direct children, so the model must sit directly under the
        // enemy root.
        Transform model = enemyRoot.Find(ModelRootName);
        if (model == null)
        {
            return null;
        }
        // Inactive objects are included so bones on disabled parts are still found.
        Transform[] probe = model.GetComponentsInChildren<Transform>(true);
        var bones = new Transform[data.BoneCount];
        for (int i = 0; i < bones.Length; i++)
        {
            foreach (Transform t in probe)
            {
                // The first transform with a matching name wins, so duplicate bone names would
                // bind to the same object.
                if (t.name == data.BoneNames[i])
                {
                    bones[i] = t;
                    break;
                }
            }
            if (bones[i] == null)
            {
                // All or nothing: a single missing bone makes the whole binding fail.
                return null;
            }
        }
        return bones;
    }

    /// <summary>
    /// Creates the four shared materials once HDRP/Lit can be found and assigns them to every
    /// renderer built so far.
    /// </summary>
    public static void EnsureMaterials()
    {
        if (materialsReady)
        {
            return;
        }
        Shader lit = FindLitShader();
        if (lit == null)
        {
            Plugin.Debug("HDRP/Lit not available yet; materials will be created when the round scene loads.");
            return;
        }

        // Four slots; the DollData material constants serve as indexes into them.
        materials = new Material[4];
        for (int i = 0; i < materials.Length; i++)
        {
            materials[i] = new Material(lit);
            Object.DontDestroyOnLoad(materials[i]);
        }
        materials[DollData.MaterialWood].name = "OGWoodenDoll_Wood";
        materials[DollData.MaterialShoe].name = "OGWoodenDoll_Shoe";
        materials[DollData.MaterialHead].name = "OGWoodenDoll_Head";
        materials[DollData.MaterialPin].name = "OGWoodenDoll_Pin";

        // Textured parts use a white tint so the texture colours pass through unchanged; shoes and
        // pins get flat colours and differing smoothness.
        Setup(materials[DollData.MaterialWood], DollAssets.WoodTexture, Color.white, 0.62f);
        Setup(materials[DollData.MaterialHead], DollAssets.HeadTexture, Color.white, 0.62f);
        Setup(materials[DollData.MaterialShoe], null, new Color(0.19f, 0.11f, 0.075f), 0.45f);
        Setup(materials[DollData.MaterialPin], null, new Color(0.13f, 0.09f, 0.07f), 0.35f);

        for (int i = 0; i < prefabRenderers.Count; i++)
        {
            // Skips renderers that Unity has since destroyed.
            if (prefabRenderers[i] != null)
            {
                prefabRenderers[i].sharedMaterial = materials[prefabMaterialIndex[i]];
            }
        }
        // Set only after the back-fill, so any renderer built from now on is assigned directly in
        // Build.
        materialsReady = true;
    }

    static Shader FindLitShader()
    {
        // Shader.Find returns null when the shader is not loaded, so the fallback takes the shader
        // from any loaded material that already uses it.
        Shader find = Shader.Find("HDRP/Lit");
        if (find != null)
        {
            return find;
        }
        foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (m != null && m.shader != null && m.shader.name == "HDRP/Lit")
            {
                return m.shader;
            }
        }
        return null;
    }

    static void Setup(Material m, Texture2D texture, Color color, float smoothness)
    {
        // Both the HDRP and the legacy property names are tried; HasProperty keeps absent ones
        // from being set.
        SetColor(m, "_BaseColor", color);
        SetColor(m, "_Color", color);
        if (texture != null)
        {
            if (m.HasProperty("_BaseColorMap"))
            {
                m.SetTexture("_BaseColorMap", texture);
            }
            if (m.HasProperty("_MainTex"))
            {
                m.SetTexture("_MainTex", texture);
            }
        }
        if (m.HasProperty("_Smoothness"))
        {
            m.SetFloat("_Smoothness", smoothness);
        }
        if (m.HasProperty("_Metallic"))
        {
            m.SetFloat("_Metallic", 0f);
        }
        // Instancing is enabled because every doll shares these materials.
        m.enableInstancing = true;
    }

    static void SetColor(Material m, string property, Color color)
    {
        if (m.HasProperty(property))
        {
            m.SetColor(property, color);
        }
    }
}
