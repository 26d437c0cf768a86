/*
 * A SmokeStyle chosen in the settings selects both a SmokeLookDef tuning entry, through Def, and a
 * texture atlas, through Texture. Texture builds a missing atlas once with Build, which fills 16
 * ageing frames of 128 px by calling Pixel for each texel. Pixel shapes alpha and brightness from
 * Fbm, which is octaves of Noise over the integer Hash. For Billowing it also uses the per-frame
 * Lobes, read through Billow. CurlAt stands apart from the texture path: it sums two sine and
 * cosine Octaves into a direction field that moves over time.
 */
#nullable enable
// The drone's smoke puffs can wear one of several smoke looks, chosen in the settings. Only the
// first look uses the original hand-made sheet; every other look is generated with seeded noise
// once on first use and cached.
namespace MavicDrone.FX
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using Il2CppInterop.Runtime.InteropTypes.Arrays;
    using UnityEngine;

    // Tuning for one smoke look.
    internal sealed class SmokeLookDef
    {
        public string? Name, Info;
        /// <summary>
        /// These defaults apply to every entry in All that doesn't set the field. The first look
        /// sets only Name and Info, so it uses all of them.
        /// </summary>
        public int Split = 1;
        public float Curl, Spread = 0.35f;
        public bool SelfShadow;
        public float SizeMul = 0.82f, AlphaMul = 0.72f;
        public float StretchRate = 0.45f, StretchMax = 1.8f;
        public float WidthKeep = 0.5f;
        public float RotRange = 40f;
        public float Turbulence = 1f;
        public float Shade = 0.28f, Lighten = 1f, DustBoost = 1f;
    }

    internal static class SmokeLook
    {
        public static SmokeStyle Style => Settings.S.SmokeLook.Value;
        /// <summary>
        /// The clamp keeps an out-of-range setting value from indexing past the array: a negative
        /// value maps to the first look, and anything past the end maps to the last.
        /// </summary>
        public static SmokeLookDef Def => All[Mathf.Clamp((int)Style, 0, All.Length - 1)];

        public static Texture2D Texture(SmokeStyle s)
        {
            // This style never reaches Build; it always returns the shipped sheet.
            if (s == SmokeStyle.WispySheet) return FxAssets.Texture("FX_SmokeSheet");
            // The t != null test also triggers a rebuild when the cached Unity texture has been
            // destroyed, because a destroyed UnityEngine.Object compares equal to null.
            if (_tex.TryGetValue(s, out var t) && t != null) return t;
            try { var sw = Stopwatch.StartNew(); t = Build(s); Log.Msg($"Smoke look \"{All[(int)s].Name}\" texture made in {sw.ElapsedMilliseconds} ms."); }
            catch (Exception e) { Log.Warn("Smoke look texture: " + e.Message); t = FxAssets.Texture("FX_SmokeSheet"); }
            // The fallback sheet is cached too, so a style whose build failed doesn't retry the
            // build on later calls.
            _tex[s] = t;
            return t;
        }

        /// <summary>
        /// A 4 x 4 grid of 128 px frames fills the 512 px texture exactly.
        /// </summary>
        private const int N = 512, T = 4, F = 128;
        private static readonly Dictionary<SmokeStyle, Texture2D> _tex = new Dictionary<SmokeStyle, Texture2D>();

        // One entry per look, in the order of the setting.
        public static readonly SmokeLookDef[] All =
        {
            new SmokeLookDef { Name = "1 Wispy puffs", Info = "Ragged-edged puffs (the 0.5.1 look)." },
            new SmokeLookDef { Name = "2 Wind streaks", Info = "Puffs stretch into long streaks downwind.",
                SizeMul = 0.90f, AlphaMul = 0.75f, StretchRate = 1.1f, StretchMax = 4.5f, WidthKeep = 0.7f },
            new SmokeLookDef { Name = "3 Billowing", Info = "Thick cauliflower billows that grow and thin out.",
                SizeMul = 1.0f, AlphaMul = 0.95f, StretchRate = 0.20f, StretchMax = 0.6f, Shade = 0.40f, Turbulence = 0.7f },
            new SmokeLookDef { Name = "4 Fine specks", Info = "Thousands of tiny faint specks blend into one soft cloud.",
                Split = 4, Spread = 0.45f, SizeMul = 0.44f, AlphaMul = 0.36f, StretchRate = 0.30f, StretchMax = 1.2f, RotRange = 360f },
            new SmokeLookDef { Name = "5 Plume ribbon", Info = "Long overlapping bands that join into one continuous plume.",
                Split = 2, Spread = 0.15f, SizeMul = 0.8f, AlphaMul = 0.6f, StretchRate = 1.6f, StretchMax = 6f, WidthKeep = 0.25f, RotRange = 0f },
            new SmokeLookDef { Name = "6 Curl swirls", Info = "Fine smoke carried by swirling air: curls and thin threads.",
                Split = 4, Spread = 0.40f, SizeMul = 0.44f, AlphaMul = 0.35f, Curl = 3f, Turbulence = 0f, StretchRate = 0.6f, StretchMax = 2.2f, RotRange = 360f },
            new SmokeLookDef { Name = "7 Sun-lit", Info = "Bright sunny tops and dark undersides, so it looks solid.",
                SizeMul = 0.90f, AlphaMul = 0.85f, Shade = 0.55f },
            new SmokeLookDef { Name = "8 Soft volume", Info = "Dense soft cloud where puffs shade each other from the sun (the closest to a real 3D volume without a custom shader).",
                Split = 3, Spread = 0.35f, SizeMul = 0.6f, AlphaMul = 0.52f, Shade = 0.20f, SelfShadow = true, RotRange = 360f },
            new SmokeLookDef { Name = "9 Dust skirt + veil", Info = "Brown dust rolls out along the ground, a light veil leans downwind.",
                SizeMul = 1.05f, AlphaMul = 0.50f, Lighten = 1.2f, StretchRate = 0.8f, StretchMax = 3.0f, DustBoost = 2.2f },
            new SmokeLookDef { Name = "Mix (4 + 6 + 9)", Info = "Fine swirling specks with a dust skirt on the ground.",
                Split = 3, Spread = 0.45f, SizeMul = 0.48f, AlphaMul = 0.40f, Curl = 2.2f, Turbulence = 0.3f, Lighten = 1.08f, DustBoost = 2.0f, StretchRate = 0.5f, StretchMax = 1.8f, RotRange = 360f }
        };

        // --- build ----------------------------------------------------------------------------

        private static Texture2D Build(SmokeStyle s)
        {
            // 16 frames in a 4x4 grid, top row first, each one a step older.
            var px = new Color32[N * N];
            // Each style gets its own seed, so two looks never share the same noise.
            int seed = 17 + (int)s * 101;
            for (int f = 0; f < 16; f++)
            {
                // Texture rows start at the bottom, so T - 1 - f / T puts frame 0 in the top row.
                // For f = 5: cx = 128, cy = 256.
                int cx = (f % T) * F, cy = (T - 1 - f / T) * F;
                // Age runs from 0 for the first frame to 1 for the sixteenth (f = 15).
                float age = f / 15f;
                // Only Billowing needs lobes; every other style passes null, and Pixel reads lobes
                // only in the Billowing case.
                var lobes = s == SmokeStyle.Billowing ? Lobes(seed + f * 7, age) : null;
                for (int y = 0; y < F; y++)
                    for (int x = 0; x < F; x++)
                    {
                        // u and v sample texel centres in -1..1 and never reach the edge itself: x
                        // = 0 gives u = -0.9921875, and x = 127 gives +0.9921875.
                        float u = (x + 0.5f) / F * 2f - 1f, v = (y + 0.5f) / F * 2f - 1f;
                        Pixel(s, u, v, age, f, seed, lobes, out float a, out float body);
                        // The grey level is body clamped to 0..1, so a body above 1 (SunLit
                        // reaches 1.15) saturates at 255.
                        byte b = (byte)(Mathf.Clamp01(body) * 255f);
                        px[(cy + y) * N + cx + x] = new Color32(b, b, b, (byte)(Mathf.Clamp01(a) * 255f));
                    }
            }
            // Mipmaps are on, so the mip chain has to be regenerated after the pixels are written.
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, true, false);
            tex.name = "Mavic smoke " + s;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 2;
            var cols = new Il2CppStructArray<Color32>(px);
            tex.SetPixels32(cols);
            // true recalculates the mipmaps from the new top level; false keeps the pixel data
            // readable on the CPU.
            tex.Apply(true, false);
            // This keeps the generated atlas from being freed by an unused-asset unload while it
            // still sits in the cache.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return tex;
        }

        // One pixel: alpha = how much vapour here, body = how bright this point is.
        private static void Pixel(SmokeStyle s, float u, float v, float age, int f, int seed,
            Vector3[]? lobes, out float a, out float body)
        {
            // This is the squared distance from the frame centre; the round looks use it for a
            // Gaussian falloff.
            float r2 = u * u + v * v;
            // The noise pattern drifts upward as the frames age.
            float t = age * 1.7f;
            // The whole cloud thins out as it ages.
            float burn = 1f - 0.35f * age;
            // Only Billowing and SunLit change body; every other look stays a flat white and gets
            // its shape from alpha alone.
            body = 1f;
            switch (s)
            {
                case SmokeStyle.WindStreaks:
                {
                    // Long streak stretched sideways, ragged by noise.
                    float n = Fbm(u * 3.2f + 11f, v * 0.8f + t, 5, seed);
                    float streak = Mathf.Exp(-(u * u * 3.2f + v * v * 1.4f));
                    float k = streak * (0.30f + n);
                    // Anything below 0.30 is cut to empty, and full strength is reached at k of
                    // about 0.755 before the power and burn are applied. This gives a hard, ragged
                    // edge.
                    a = Mathf.Pow(Mathf.Clamp01((k - 0.30f) * 2.2f), 1.3f) * burn;
                    break;
                }
                case SmokeStyle.Billowing:
                {
                    // The frame's cauliflower lobes, ragged by noise, darker toward the lower side.
                    float b = Billow(u, v, lobes!);
                    float n = Fbm(u * 3f + t, v * 3f - t, 5, seed);
                    float k = b + (n - 0.5f) * 0.7f;
                    // Billowing fades with its own age factor: alpha is halved by the last frame,
                    // where burn would only take off 35 percent.
                    a = Mathf.Clamp01((k - 0.42f) * 3.2f) * (1f - 0.50f * age);
                    float body2 = Billow(u - 0.08f, v + 0.12f, lobes!);
                    // body2 samples the lobes at a shifted point; where that sample is denser than
                    // here, the point is darkened. The lower rows also get up to 0.18 darker. The
                    // result is clamped to 0.55..1.10 and then varied slightly by the noise.
                    float shade = Mathf.Clamp(1.08f - 0.55f * Mathf.Max(0f, body2 - b) * 3f - 0.18f
                        * (1f - (v + 1f) * 0.5f), 0.55f, 1.10f) * (0.90f + 0.15f * n);
                    body = shade;
                    break;
                }
                case SmokeStyle.FineSpecks:
                case SmokeStyle.CurlSwirls:
                case SmokeStyle.Mix:
                {
                    // One wide soft blob with a little noise.
                    float n = Fbm(u * 2.5f + t, v * 2.5f, 3, seed);
                    // There is no threshold here, so the blob fades smoothly instead of having a
                    // cut edge; at the frame's side midpoints (r2 = 1) the Gaussian is only about
                    // 0.074.
                    float k = Mathf.Exp(-r2 * 2.6f) * (0.70f + 0.30f * n);
                    a = k * burn;
                    break;
                }
                case SmokeStyle.PlumeRibbon:
                {
                    // Ribbon: one long band, thinning toward the top and bottom.
                    float n = Fbm(u * 2.2f + 5f, v * 0.7f + t, 5, seed);
                    // The band narrows along u and fades toward the top and bottom by 1 - |v|³: at
                    // v = 0.5 it keeps 0.875, and at v = ±1 it reaches 0.
                    float band = Mathf.Exp(-u * u * 2.8f) * Mathf.Clamp01(1f - Mathf.Pow(Mathf.Abs(v), 3f));
                    float k = band * (0.25f + 0.95f * n);
                    a = Mathf.Clamp01(k - 0.08f) * burn;
                    break;
                }
                case SmokeStyle.SunLit:
                {
                    // Puff, darker where a second off-centre mass stands out from it.
                    float n = Fbm(u * 2.6f + t, v * 2.6f, 5, seed);
                    float m = Mathf.Exp(-r2 * 3f) * (0.35f + n);
                    a = Mathf.Pow(Mathf.Clamp01((m - 0.25f) * 1.5f), 1.3f) * burn;
                    float lu = u - 0.14f, lv = v + 0.14f;
                    float l = Mathf.Exp(-(lu * lu + lv * lv) * 3f) * (0.35f + Fbm(lu * 2.6f + t, lv * 2.6f, 5, seed));
                    // l is the same kind of puff centred at u = 0.14, v = -0.14. Where l stays
                    // below 0.85 of m, body is 1.12; where it stands out further, the point
                    // darkens, down to 0.5.
                    body = Mathf.Clamp(1.12f - 1.25f * Mathf.Max(0f, l - m * 0.85f), 0.5f, 1.15f);
                    break;
                }
                case SmokeStyle.SoftVolume:
                {
                    // Broad soft puff.
                    float n = Fbm(u * 2f + t, v * 2f, 4, seed);
                    // The fixed 0.10 subtracted here clears the faint outer haze.
                    a = Mathf.Clamp01(Mathf.Exp(-r2 * 1.9f) * (0.6f + 0.6f * n) - 0.10f) * burn;
                    break;
                }
                case SmokeStyle.DustAndVeil:
                {
                    // One big ragged blob, wider than tall.
                    float n = Fbm(u * 2f + t, v * 1.2f, 5, seed);
                    float k = Mathf.Exp(-(u * u * 1.8f + v * v * 2.4f));
                    // The extra 0.85 factor caps this look's alpha at 0.85 times burn.
                    a = Mathf.Clamp01((k * (0.30f + n) - 0.18f) * 1.4f) * 0.85f * burn;
                    break;
                }
                default:
                {
                    // Any style without a case of its own gets this ragged round puff.
                    float n = Fbm(u * 2.6f + t, v * 2.6f, 5, seed);
                    a = Mathf.Clamp01((Mathf.Exp(-r2 * 3f) * (0.35f + n) - 0.25f) * 1.6f) * burn;
                    break;
                }
            }
            // Fade the sprite's own edge to empty so no hard border shows.
            float rim = Mathf.Clamp01((1f - Mathf.Max(Mathf.Abs(u), Mathf.Abs(v))) * 8f);
            a *= rim;
        }

        // Seven rounded lobes around the puff's middle that grow and rise as the frame ages.
        private static Vector3[] Lobes(int seed, float age)
        {
            // Integer division rounds the seed down to a multiple of 7 before it seeds the
            // generator.
            var rnd = new System.Random(seed / 7 * 7);
            var lobes = new Vector3[7];
            for (int i = 0; i < lobes.Length; i++)
            {
                float ang = (float)rnd.NextDouble() * 6.283f;
                float reach = (float)rnd.NextDouble() * 0.38f;
                float grow = 1f + 0.4f * age;
                // The x and y of each lobe are its centre: up to 0.38 out, spread 1.4 times wider
                // by the last frame, and raised by 0.1 times age. The z is its radius, from 0.22
                // to 0.40, enlarged up to 1.55 times with age.
                lobes[i] = new Vector3(Mathf.Cos(ang) * reach * grow, Mathf.Sin(ang) * reach * grow + 0.1f * age,
                    (0.22f + (float)rnd.NextDouble() * 0.18f) * (1f + 0.55f * age));
            }
            return lobes;
        }

        private static float Billow(float u, float v, Vector3[] lobes)
        {
            float s = 0f;
            foreach (var l in lobes)
            {
                float du = u - l.x, dv = v - l.y;
                // Taking the maximum instead of the sum keeps overlapping lobes from going above
                // 1. The value is 1 at a lobe's centre and e⁻¹ at a distance of l.z.
                s = Mathf.Max(s, Mathf.Exp(-(du * du + dv * dv) / (l.z * l.z)));
            }
            return s;
        }

        // --- noise (seeded value noise) --------------------------------------------------------

        private static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                // unchecked lets the multiplications wrap instead of throwing. The shifts go
                // through uint so that no sign bits are carried in.
                int h = x * 374761393 + y * 668265263 + seed * 144269504;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                // Masking to the low 24 bits and dividing by 16777215 (2^24 - 1) maps the hash to
                // 0..1 inclusive.
                return ((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777215f;
            }
        }

        private static float Noise(float x, float y, int seed)
        {
            // Math.Floor, unlike a cast, rounds negative inputs down: x = -0.3 gives xi = -1 and
            // fx = 0.7.
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float fx = x - xi, fy = y - yi;
            // This is the smoothstep fade, which flattens the slope at each lattice point: fx =
            // 0.25 becomes 0.15625.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Hash(xi, yi, seed), b = Hash(xi + 1, yi, seed), c = Hash(xi, yi + 1, seed), d = Hash(xi + 1, yi + 1, seed);
            // This is bilinear blending of the four corner hashes: it returns a at (0,0) and d at
            // (1,1), so the result stays within 0..1.
            return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
        }

        private static float Fbm(float x, float y, int octaves, int seed)
        {
            float sum = 0f, amp = 1f, norm = 0f;
            for (int o = 0; o < octaves; o++)
            {
                // Offsetting the seed per octave gives each octave an independent lattice.
                sum += amp * Noise(x, y, seed + o * 31);
                norm += amp;
                amp *= 0.5f;
                // The 2.03 factor, rather than exactly 2, keeps the octave lattices from lining
                // up.
                x *= 2.03f;
                y *= 2.03f;
            }
            // Dividing by the summed amplitudes keeps the result in 0..1; for 5 octaves, norm is
            // 1.9375.
            return sum / norm;
        }

        // --- the wisp's motion: a slowly evolving curl-like field of directions -----------------

        public static Vector3 CurlAt(Vector3 p, float t)
        {
            // The second octave is 2.3 times finer, shifted in space, runs 1.6 times faster, and
            // carries 0.45 of the weight.
            return Octave(p, t, 0.55f, 1.0f) + Octave(p * 2.3f + new Vector3(4.1f, 1.7f, 2.9f), t * 1.6f, 0.55f, 0.45f);
        }

        private static Vector3 Octave(Vector3 p, float t, float k, float amp)
        {
            float fa = p.x * k, fb = p.y * k, fc = p.z * k;
            float d = 1.0f, e = 0.8f, r = 0.9f, f = 1.1f, g = 1.2f, h = 0.7f;
            float ca = Mathf.Sin(g * fa + t) * -h * Mathf.Sin(h * fb);
            float cb = r * Mathf.Cos(r * fc + t) * Mathf.Cos(f * fa);
            float cc = Mathf.Sin(d * fb + t) * -e * Mathf.Sin(e * fc);
            float cd = g * Mathf.Cos(g * fa + t) * Mathf.Cos(h * fb);
            float ce = Mathf.Sin(r * fc + t) * -f * Mathf.Sin(f * fa);
            float cf = d * Mathf.Cos(d * fb + t) * Mathf.Cos(e * fc);
            // Each component is a difference of two sine-times-cosine products, and t advances
            // their phase so the field keeps changing. The vertical part is scaled by 0.6, so the
            // motion it gives stays mostly sideways.
            return new Vector3(ca - cb, (cc - cd) * 0.6f, ce - cf) * amp;
        }
    }
}
