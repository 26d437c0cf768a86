using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace MavicDrone
{
    /// <summary>
    /// Shader lookup and the materials built from it.
    /// </summary>
    internal static class Materials
    {
        /// <summary>Shader for the screen/overlay visuals. Null when none of the candidates is found.</summary>
        public static Shader OverlayShader
        {
            get
            {
                // Only a found shader is cached. While none is found, every get searches again and
                // writes the log line again.
                if (_overlay != null) return _overlay;
                _overlay = FindShader(
                    "UI/Default",
                    "Sprites/Default",
                    "Universal Render Pipeline/Unlit",
                    "Unlit/Texture");
                Log.Msg("Screen shader: " + (_overlay != null ? _overlay.name : "NONE FOUND"));
                return _overlay;
            }
        }
        static Shader _overlay;

        /// <summary>
        /// Shader for the DRONE BODY, a lit shader. Preference order:
        /// SLZ/LitMAS/LitMAS Opaque -> LitMAS by search -> SLZ/SLZ Standard ACES ->
        /// Universal Render Pipeline/Lit -> "Standard". Null when none is found; the body
        /// material then falls back to OverlayShader.
        /// </summary>
        public static Shader LitShader
        {
            get
            {
                // Same rule as OverlayShader: a null result is not cached, so the search and log
                // line repeat until one is found.
                if (_lit != null) return _lit;
                _lit = FindShader("SLZ/LitMAS/LitMAS Opaque")
                    ?? FindShaderContaining("LitMAS")
                    ?? FindShader("SLZ/SLZ Standard ACES", "Universal Render Pipeline/Lit", "Standard");
                Log.Msg("Drone body shader: " + (_lit != null ? _lit.name : "none, using the unlit screen shader"));
                return _lit;
            }
        }
        static Shader _lit;

        /// <summary>Re-find the body shader after a level load (the old pointer can go stale).</summary>
        public static void ForgetLit() { _lit = null; }

        public static Shader FindShader(params string[] names)
        {
            foreach (string n in names)
            {
                try
                {
                    Shader s = Shader.Find(n);
                    // A shader the hardware cannot run is skipped in favour of the next name. A
                    // throwing lookup is skipped the same way.
                    if (s != null && s.isSupported) return s;
                }
                catch { }
            }
            // Shader.Find does not find every loaded shader, so search all loaded ones by name.
            Il2CppReferenceArray<UnityEngine.Object> all = null;
            try { all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Shader>()); } catch { }
            // Names are tried in the order given, so an earlier name still wins over a later one
            // in this slower full search.
            if (all != null)
                foreach (string n in names)
                    foreach (var o in all)
                    {
                        Shader s = o?.TryCast<Shader>();
                        if (s != null && s.name == n && s.isSupported) return s;
                    }
            return null;
        }

        /// <summary>Search all loaded shaders for one whose name contains `part`, case-insensitively. Skips "...Transparent" duplicates.</summary>
        private static Shader FindShaderContaining(string part)
        {
            try
            {
                var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Shader>());
                if (all == null) return null;
                foreach (UnityEngine.Object o in all)
                {
                    Shader s = o?.TryCast<Shader>();
                    if (s == null) continue;
                    if (!s.isSupported) continue;
                    // The first supported match in load order wins, leaving out any name that
                    // contains "Transparent".
                    if (s.name.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0
                        && s.name.IndexOf("Transparent", System.StringComparison.OrdinalIgnoreCase) < 0)
                        return s;
                }
            }
            catch { }
            return null;
        }

        public static Texture2D White
        {
            get
            {
                if (_white == null)
                {
                    // This is a 2x2 RGBA32 texture with no mipmaps, all opaque white. It is kept
                    // from unloading because it is cached here for the whole session.
                    _white = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    _white.name = "MavicWhite";
                    var px = new Color32[4];
                    for (int i = 0; i < 4; i++) px[i] = new Color32(255, 255, 255, 255);
                    _white.SetPixels32(px);
                    _white.Apply();
                    _white.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                return _white;
            }
        }
        static Texture2D _white;

        public static Material Overlay(Texture tex, Color color, int renderQueue)
        {
            var m = new Material(OverlayShader);
            m.name = "MavicOverlay";
            // With no texture the white one is used, so the colour alone decides the tint.
            m.mainTexture = tex != null ? tex : White;
            SetColor(m, color);
            m.renderQueue = renderQueue;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        /// <summary>Lit body material - soaks in the environment. White albedo: only base colour decides how dark the drone reads.</summary>
        public static Material Lit(Color color)
        {
            Shader s = LitShader;
            var m = new Material(s != null ? s : OverlayShader);
            m.name = "MavicBody";
            // Belt and braces: LitMAS reads both _BaseMap and _MainTex.
            foreach (string n in new[] { "_BaseMap", "_MainTex" })
                if (m.HasProperty(n)) m.SetTexture(n, White);
            SetColor(m, color);
            // Each value is only set where the shader has that property, so other shaders are left
            // as they are.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.35f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.35f); // same knob, older shaders
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.1f);
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        public static void SetColor(Material mat, Color c)
        {
            if (mat == null) return;
            // Both names are set because different shaders read the colour from one or the other.
            // A null material is ignored.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
        }
    }
}
