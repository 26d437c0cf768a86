/*
 * Generates the overlay textures in code and caches each one in a static field on first access
 * through its property. Noise, Scanlines and Vignette are full-feed layers that FeedComposer tiles
 * or stretches through quad UVs. The symbol textures are 64px white shapes whose alpha comes from
 * a coverage function sampled 4x4 per pixel in MakeShape. Every texture is white or black RGBA32
 * without mipmaps, so the quad color supplies tint and strength. NewTex marks them
 * DontUnloadUnusedAsset so an unused-asset unload does not free them.
 */
using UnityEngine;

namespace MavicDrone.Screens
{
    /// <summary>
    /// Procedural static-noise, scanline, vignette and symbol textures so there
    /// are no binary image assets to ship.
    ///
    /// Textures are generated on first use and cached statically.
    /// </summary>
    internal static class FeedTextures
    {
        /// <summary>
        /// FeedComposer divides the feed size by this to get tile repeats, so a 1920-wide feed at
        /// grain size 1 repeats the sheet 7.5 times across.
        /// </summary>
        public const int NoiseSize = 256;

        private static Texture2D _noise;
        private static Texture2D _scan;
        private static Texture2D _vignette;

        // Display-symbol textures, 64px each.
        private static Texture2D _disc;        // filled circle
        private static Texture2D _ring;        // donut
        private static Texture2D _ringThin;    // donut, narrow band
        private static Texture2D _tri;         // triangle
        private static Texture2D _fadeDown;    // vertical fade, opaque at top
        private static Texture2D _fadeUp;      // vertical fade, opaque at bottom
        private static Texture2D _triSolid;    // filled triangle
        private static Texture2D _frame;       // hollow square

        /// <summary>
        /// Unity's overloaded comparison treats a destroyed texture as null, so a destroyed cache
        /// entry is regenerated on the next access.
        /// </summary>
        public static Texture2D Noise => _noise != null ? _noise : _noise = MakeNoise();
        public static Texture2D Scanlines => _scan != null ? _scan : _scan = MakeScanlines();
        public static Texture2D Vignette => _vignette != null ? _vignette : _vignette = MakeVignette();
        public static Texture2D Disc => _disc != null ? _disc : _disc = MakeShape("MavicDisc", delegate (float x, float y) { return Circle(x, y, 1f); });
        /// <summary>
        /// Subtracting the smaller circle leaves coverage 1 only in the band between the two radii.
        /// </summary>
        public static Texture2D Ring => _ring != null ? _ring : _ring = MakeShape("MavicRing", delegate (float x, float y) { return Circle(x, y, 1f) - Circle(x, y, 0.82f); });
        public static Texture2D RingThin => _ringThin != null ? _ringThin : _ringThin = MakeShape("MavicRingThin", delegate (float x, float y) { return Circle(x, y, 1f) - Circle(x, y, 0.93f); });
        public static Texture2D Triangle => _tri != null ? _tri : _tri = MakeShape("MavicTriangle", Tri);
        /// <summary>
        /// Uses the larger of |x| and |y|, a square distance, so the band from 0.74 to 0.92 forms a
        /// hollow square.
        /// </summary>
        public static Texture2D Frame => _frame != null ? _frame : _frame = MakeShape("MavicFrame", delegate (float x, float y) {
            float r = Mathf.Max(Mathf.Abs(x), Mathf.Abs(y));
            return (r <= 0.92f && r >= 0.74f) ? 1f : 0f;
        });
        /// <summary>
        /// The half width (0.8 - y) / 1.6 * 0.9 shrinks from 0.9 at y -0.8 to 0 at y 0.8.
        /// </summary>
        public static Texture2D TriangleSolid => _triSolid != null ? _triSolid : _triSolid = MakeShape("MavicTriangleSolid", delegate (float x, float y) {
            return (y >= -0.8f && y <= 0.8f && Mathf.Abs(x) <= (0.8f - y) / 1.6f * 0.9f) ? 1f : 0f;
        });
        public static Texture2D FadeDown => _fadeDown != null ? _fadeDown : _fadeDown = MakeFade("MavicFadeDown", true);
        public static Texture2D FadeUp => _fadeUp != null ? _fadeUp : _fadeUp = MakeFade("MavicFadeUp", false);

        /// <summary>White-on-transparent antialiased texture for a UI symbol. Scalable + tintable.</summary>
        private static Texture2D MakeShape(string name, Coverage f)
        {
            // Bilinear filtering overrides NewTex's point default so symbols scale smoothly.
            Texture2D tex = NewTex(64, 64, name, TextureWrapMode.Clamp);
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Each pixel averages 16 sub-samples mapped into -1..1: a pixel fully inside
                    // scores 16 and gets alpha 255, while one half inside scores 8 and gets alpha
                    // 127.
                    float c = 0f;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                            c += Mathf.Clamp01(f(
                                ((x + (sx + 0.5f) / 4f) / 64f) * 2f - 1f,
                                ((y + (sy + 0.5f) / 4f) / 64f) * 2f - 1f));
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(c / 16f * 255));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Comparing against r squared times 0.94 shrinks the radius to about 0.97r, keeping the
        /// edge of a radius-1 circle off the texture border.
        /// </summary>
        private static float Circle(float x, float y, float r) =>
            x * x + y * y <= r * r * 0.94f ? 1f : 0f;

        /// <summary>Triangle symbol coverage with a notched base.</summary>
        private static float Tri(float x, float y)
        {
            // The width narrows from 0.8 at y -0.85 to 0 at y 0.9, while the base line rises
            // toward the center, from -0.85 at |x| 0.8 to -0.49 at x 0, which cuts the notch.
            if (y < -0.85f || y > 0.9f) return 0f;
            float hw = (0.9f - y) / 1.75f * 0.8f;
            if (Mathf.Abs(x) > hw) return 0f;
            float baseY = -0.85f + (0.8f - Mathf.Abs(x)) * 0.45f;
            return y >= baseY ? 1f : 0f;
        }

        /// <summary>1x64 vertical alpha ramp; darkTop picks which end is opaque.</summary>
        private static Texture2D MakeFade(string name, bool darkTop)
        {
            Texture2D tex = NewTex(1, 64, name, TextureWrapMode.Clamp);
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[64];
            for (int y = 0; y < 64; y++)
            {
                // Row 63 is the top row, so darkTop makes it opaque; alpha follows (1 - t)^1.6,
                // giving about 84 halfway.
                float t = darkTop ? (63 - y) / 63f : y / 63f;
                float a = Mathf.Pow(1f - t, 1.6f);
                px[y] = new Color32(255, 255, 255, (byte)(a * 255));
            }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Defaults to point filtering with no mipmaps; callers that need smooth scaling switch to
        /// bilinear.
        /// </summary>
        private static Texture2D NewTex(int w, int h, string name, TextureWrapMode wrap)
        {
            return new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = name,
                wrapMode = wrap,
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
        }

        private static Texture2D MakeNoise()
        {
            Texture2D tex = NewTex(NoiseSize, NoiseSize, "MavicNoise", TextureWrapMode.Repeat);
            var px = new Color32[NoiseSize * NoiseSize];
            // The fixed seed gives the same sheet every run; variation comes from the random UV
            // offset that FeedComposer picks on each Build.
            System.Random rng = new System.Random(1234);
            for (int i = 0; i < px.Length; i++)
            {
                byte v = (byte)rng.Next(0, 256);
                // Alpha from 64 to 255 keeps every texel at least partly visible.
                px[i] = new Color32(v, v, v, (byte)rng.Next(64, 256));
            }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        private static Texture2D MakeScanlines()
        {
            // Repeat wrap and point filtering let FeedComposer tile this 4-row strip once per 4
            // feed rows with hard edges.
            Texture2D tex = NewTex(1, 4, "MavicScanlines", TextureWrapMode.Repeat);
            // One dark line per 4 rows, with a fainter one beside it.
            tex.SetPixels32(new[]
            {
                new Color32(0, 0, 0, 255),
                new Color32(0, 0, 0, 0),
                new Color32(0, 0, 0, 0),
                new Color32(0, 0, 0, 120),
            });
            tex.Apply();
            return tex;
        }

        private static Texture2D MakeVignette()
        {
            const int size = 128;
            Texture2D tex = NewTex(size, size, "MavicVignette", TextureWrapMode.Clamp);
            tex.filterMode = FilterMode.Bilinear;

            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) / size * 2f - 1f;
                    float dy = (y + 0.5f) / size * 2f - 1f;
                    // Dividing by the square root of two scales the distance so the corners reach
                    // about 1.
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / 1.4142f;
                    // Alpha stays 0 inside 0.45 and eases to 1 toward the corners: d 0.725 maps to
                    // 0.5 and alpha 127.
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1.0f, d));
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Takes a point in the -1..1 square and returns its coverage, which MakeShape clamps to
        /// 0..1.
        /// </summary>
        private delegate float Coverage(float x, float y);
    }
}
