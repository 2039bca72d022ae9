using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.IO;
using UnityEngine;

namespace LuckyDice;

/// <summary>
/// The dice: a model (dice.mesh) textured with dice.png, built at run time
/// into a Mesh and a Material and put on a GameObject.
/// </summary>
internal static class DiceModel {
    /// <summary>Forget what we built, so the next dice rebuilds with the current glow.</summary>
    public static void ResetMaterial() { material = null; }
    private static Mesh mesh;
    private static Material material;
    /// <summary>
    /// Once a build throws, every later Create returns null without touching the files again;
    /// ResetMaterial does not clear this.
    /// </summary>
    private static bool failed;

    private static string Folder => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

    /// <summary>
    /// A fresh dice object, or null if it couldn't be built.
    /// </summary>
    public static GameObject Create() {
        if (failed) return null;
        try {
            // A cached wrapper can outlive its native object, so a collected mesh or material is
            // rebuilt instead of reused.
            if (mesh == null || mesh.WasCollected)
                mesh = LoadMesh(Path.Combine(Folder, "dice.mesh"));
            if (material == null || material.WasCollected)
                material = MakeMaterial(Path.Combine(Folder, "dice.png"));

            var go = new GameObject("LuckyDice.Dice");
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return go;
        } catch (Exception e) {
            failed = true;
            Plugin.Logger.LogError($"Couldn't build the dice model (is dice.mesh/dice.png next to the DLL?): {e}");
            return null;
        }
    }

    /// <summary>
    /// dice.mesh: 12-byte header (magic "TTM1", vertex count, triangle-corner count),
    /// then positions[], normals[], uvs[] (floats, one per vertex) and triangles[].
    /// </summary>
    private static Mesh LoadMesh(string path) {
        var b = File.ReadAllBytes(path);
        if (b.Length < 12 || b[0] != 'T' || b[1] != 'T' || b[2] != 'M' || b[3] != '1')
            throw new Exception("bad dice.mesh header");
        // Counts are read with BitConverter, so they follow the machine's byte order.
        int n = BitConverter.ToInt32(b, 4);      // vertices
        int t = BitConverter.ToInt32(b, 8);      // triangle corners

        var v = new Vector3[n];
        var nrm = new Vector3[n];
        var uv = new Vector2[n];
        var tri = new int[t];
        // Data starts after the header: 12 bytes per position, 12 per normal, 8 per uv, then 4 per
        // triangle corner, so the file is 12 + 32n + 4t bytes (n=24, t=36 gives 924). A short file
        // makes BitConverter throw, and Create catches that.
        int o = 12;
        for (int i = 0; i < n; i++) { v[i] = new Vector3(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), BitConverter.ToSingle(b, o + 8)); o += 12; }
        for (int i = 0; i < n; i++) { nrm[i] = new Vector3(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), BitConverter.ToSingle(b, o + 8)); o += 12; }
        for (int i = 0; i < n; i++) { uv[i] = new Vector2(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4)); o += 8; }
        for (int i = 0; i < t; i++) { tri[i] = BitConverter.ToInt32(b, o); o += 4; }

        var m = new Mesh { name = "LuckyDice.DiceMesh" };
        // Above 65535 vertices, 16-bit indices can't address them all, so the 32-bit format must
        // be set before the triangles are assigned.
        if (n > 65535) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        m.vertices = v;
        m.normals = nrm;
        m.uv = uv;
        m.triangles = tri;
        m.RecalculateBounds();
        // Keeps the cached mesh from being freed by an unused-asset sweep while no dice uses it.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Plugin.Logger.LogInfo($"Dice mesh loaded: {n} verts, {t / 3} tris.");
        return m;
    }

    /// <summary>Textured material: the first shader that exists, else a copy of a material from the scene.</summary>
    private static Material MakeMaterial(string texPath) {
        // The 2x2 size is only a start; LoadImage resizes the texture to the PNG's own size.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true);
        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(texPath)))
            throw new Exception("couldn't decode dice.png");
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // Lit shaders first, unlit ones as a last resort.
        Shader shader = null;
        foreach (var n in new[] { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit",
                                  "Universal Render Pipeline/Unlit", "Standard", "Unlit/Texture" }) {
            shader = Shader.Find(n);
            if (shader != null) { Plugin.Logger.LogInfo($"Dice shader: {n}"); break; }
        }
        Material mat;
        if (shader != null) {
            mat = new Material(shader);
        } else {
            // Borrow any material from the scene.
            var donor = UnityEngine.Object.FindObjectOfType<MeshRenderer>();
            if (donor == null || donor.sharedMaterial == null)
                throw new Exception("no usable shader found");
            // A copy, so the texture and colour changes below leave the donor's material alone.
            mat = new Material(donor.sharedMaterial);
            Plugin.Logger.LogInfo($"Dice shader borrowed: {mat.shader.name}");
        }

        // Replace whatever texture the donor/shader came with.
        mat.mainTexture = tex;
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);   // URP
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);   // built-in

        // Plain white base so the texture shows as it is.
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);

        // A little shine so the faces catch light.
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.3f);
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.55f);

        // Self-lit by the configured glow so it stays visible in the dark.
        float glow = Dice.Glow.Value;
        // A glow of zero or less leaves emission off. The value is read only when the material is
        // built, so a new glow needs ResetMaterial.
        if (glow > 0f && mat.HasProperty("_EmissionColor")) {
            mat.EnableKeyword("_EMISSION");
            if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", tex);
            mat.SetColor("_EmissionColor", Color.white * glow);
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }

        mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return mat;
    }
}
