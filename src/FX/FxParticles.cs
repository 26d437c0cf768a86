using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MavicDrone.Screens;
using MavicDrone.Settings;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace MavicDrone.FX;

/// <summary>
/// World-space billboard particles (smoke puffs, fire, sparks, debris). Each kind is one mesh and one
/// material, rebuilt every frame from CPU arrays, so all particles of a kind draw in a single call.
/// </summary>
internal static class FxParticles
{
    // One layer (mesh + material) per kind.
    public enum Kind { Smoke, Dust, Fire, Fireball, Flash, Spark, Debris, Shrapnel, Billow }

    /// <summary>Look of the blast cloud layer.</summary>
    private static readonly SmokeLookDef BillowDef = new()
    {
        Name = "Blast cloud", SizeMul = 1f, AlphaMul = 1f, StretchRate = 0.12f, StretchMax = 0.35f,
        Shade = 0.5f, Turbulence = 0.5f, RotRange = 30f
    };

    private struct Particle
    {
        public Vector3 Pos;
        public Vector3 Vel;
        public float Size;
        public float Life;
        public float Age;
        public float Rot;
        public float Spin;
        public float Alpha;
        public float FloorY;
        public float Shadow;
        public bool Mirror;
        public Color32 Col;
    }

    private sealed class Layer
    {
        public Kind Kind;
        public GameObject Go = null!;
        public Mesh Mesh = null!;
        public int Cap, Drawn, Alloc;      // hard cap, quads written last frame, quads allocated
        public float LowSince;             // last time usage was not far below the allocation
        public Particle[] Ps = null!;      // live particles, compacted on death
        public int Count;
        public int[] Order = null!;
        public float[] Dist = null!;       // for the back-to-front sort
        // Vertex buffers, kept between frames and regrown by Resize.
        public Il2CppStructArray<Vector3> V = null!;
        public Il2CppStructArray<Color32> C = null!;
        public Il2CppStructArray<Vector2> UV = null!;
        public float Drag, Rise, Grow, FadeIn, FadeOut, Gravity;
        public float StretchK = 0.035f, MaxStretch = 99f, RotRange = 360f;
        public int Tiles = 1;              // sprite sheets pack TilesxTiles frames; 1 for a single card
        public bool Sort, Stretch, Lit;    // lit layers get per-corner shading toward the sun
    }

    private static bool IsSmokeLike(Kind k) => k is Kind.Smoke or Kind.Dust or Kind.Billow;
    private static SmokeLookDef LookOf(Kind k) => k switch
    {
        Kind.Smoke or Kind.Dust => SmokeLook.Def,
        Kind.Billow => BillowDef,
        _ => null!
    };

    private static readonly Dictionary<Kind, Layer> _layers = new();
    private static readonly Dictionary<Kind, Material> _mats = new();
    private static bool _failed;

    private static Vector3 _drift;
    private static float _gustT;                // own clock: frozen while the game is paused
    private static float _driftTimer, _sunTimer;
    private static float _shadowTimer;
    /// <summary>
    /// Used until a sun is found, and kept whenever none is.
    /// </summary>
    private static Vector3 _toSun = new Vector3(0.3f, 0.9f, 0.2f).normalized;
    /// <summary>The smoothed wind that carries the smoke.</summary>
    public static Vector3 Drift => _drift;

    // With camera facing on, the particles are redrawn just before each of the game's main cameras
    // renders, so they face the camera that is about to draw; Update then only steps them.
    private static bool _hooked;
    private static Il2CppSystem.Action<ScriptableRenderContext, Camera> _onBeginCamera = null!;
    private static Vector3 _lastEye;
    /// <summary>
    /// Starting well in the past makes the camera callback count as not drawing until it first
    /// runs.
    /// </summary>
    private static int _hookedFrame = -10, _lastDrawFrame = -10;

    // Only the drone's camera or the game's eye camera count as the main view.
    private static bool IsMainView(Camera cam)
    {
        Camera? main = Drone.DroneManager.Current?.Camera.Cam;
        if (main != null && cam == main) return true;

        // Not the drone's camera: check against the game's eye camera, looked up at most once a second.
        if (_eyeCam == null || Time.unscaledTime > _eyeCheck)
        {
            // The deadline is set before the lookup so that a lookup that throws is also retried
            // at most once a second.
            _eyeCheck = Time.unscaledTime + 1f;
            try
            {
                _eyeCam = VrScreen.EyeCamera();
            }
            catch
            {
                _eyeCam = null;
            }
        }

        // With no eye camera found, every Game or VR camera is treated as the main view.
        return _eyeCam == null || cam == _eyeCam;        // null: nothing usual found, defer to the pipeline
    }

    private static Camera? _eyeCam;
    private static float _eyeCheck;

    private static void HookCameras()
    {
        if (_hooked || !S.SmokeFacesCamera.Value) return;
        // Set before the attempt, so a failed subscription is not retried on every layer creation.
        _hooked = true;

        try
        {
            _onBeginCamera = new Action<ScriptableRenderContext, Camera>(OnBeginCamera);
            RenderPipelineManager.beginCameraRendering += _onBeginCamera;
            Log.Msg("Smoke/fire: facing every camera.");
        }
        catch (Exception e)
        {
            Log.Warn($"Smoke camera facing unavailable: {e.Message}");
        }
    }

    private static void OnBeginCamera(ScriptableRenderContext ctx, Camera cam)
    {
        try
        {
            if (_failed || cam == null || !S.SmokeFacesCamera.Value) return;
            // Only game and VR cameras, and only the main view among them.
            if (cam.cameraType is not (CameraType.Game or CameraType.VR)) return;
            if (!IsMainView(cam)) return;

            _hookedFrame = Time.frameCount;
            Vector3 eye = cam.transform.position;

            // A second call in the same frame from (nearly) the same spot needn't redraw.
            if (Time.frameCount == _lastDrawFrame && (eye - _lastEye).sqrMagnitude < 1e-4f) return;
            bool any = false;
            foreach (var l in _layers.Values)
                if ((l.Count > 0 || l.Drawn > 0) && l.Go != null) { any = true; break; }
            if (!any) return;

            _lastEye = eye;
            _lastDrawFrame = Time.frameCount;
            foreach (var l in _layers.Values)
                if (l.Go != null && l.Mesh != null && (l.Count > 0 || l.Drawn > 0)) Draw(l, eye);
        }
        catch { /* never let this throw into the render pipeline */ }
    }

    private static Layer? Get(Kind k)
    {
        if (_failed) return null;
        // A layer whose GameObject or mesh was destroyed is rebuilt from scratch, and its live
        // particles are lost.
        if (_layers.TryGetValue(k, out var l) && l.Go != null && l.Mesh != null) return l;
        try
        {
            l = Create(k);
            _layers[k] = l;
            return l;
        }
        catch (Exception e)
        {
            // One failure turns off every kind for the rest of the session; Get and Update return
            // early from then on.
            _failed = true;
            Log.Warn($"Smoke/fire effects unavailable: {e.Message}");
            return null;
        }
    }

    private static Layer Create(Kind k)
    {
        HookCameras();
        var l = new Layer { Kind = k };
        string sheet;
        int matQueue = 3000;
        int tiles = 1;
        switch (k)
        {
            case Kind.Smoke:
                l.Cap = 3200; sheet = "FX_SmokeSheet"; tiles = 4;
                l.Drag = 1.25f; l.Rise = 0.8f; l.Grow = 0.45f; l.FadeIn = 0.05f; l.FadeOut = 1.25f;
                l.Sort = true; l.Lit = true; l.RotRange = 40f;
                break;
            case Kind.Dust:
                l.Cap = 900; sheet = "FX_SmokeSheet"; tiles = 4;
                l.Drag = 2.4f; l.Rise = 0.12f; l.Grow = 0.7f; l.FadeIn = 0.02f; l.FadeOut = 1f;
                l.Sort = true; l.Lit = true; l.RotRange = 50f;
                break;
            case Kind.Fire:
                l.Cap = 900; sheet = "FX_FireSheet"; tiles = 4;
                l.Drag = 0.8f; l.Rise = 3.5f; l.Grow = 0.15f; l.FadeIn = 0.08f; l.FadeOut = 0.6f;
                matQueue = 3010; l.RotRange = 16f;
                break;
            case Kind.Billow:
                l.Cap = 512; sheet = "FX_SmokeSheet"; tiles = 4;
                l.Drag = 1.7f; l.Rise = 0.9f; l.Grow = 0.32f; l.FadeIn = 0.03f; l.FadeOut = 1.7f;
                l.Sort = true; l.Lit = true; l.RotRange = 30f;
                break;
            case Kind.Fireball:
                l.Cap = 120; sheet = "FX_FireballSheet"; tiles = 4;
                l.Drag = 2.5f; l.Rise = 1.6f; l.Grow = 0.25f; l.FadeIn = 0f; l.FadeOut = 1.4f;
                l.Sort = true; l.Lit = true; matQueue = 3005; l.RotRange = 360f;
                break;
            case Kind.Flash:
                l.Cap = 12; sheet = "FX_Flash";
                l.Grow = 2.5f; l.FadeOut = 2.5f;
                matQueue = 3011;
                break;
            case Kind.Spark:
                l.Cap = 360; sheet = "FX_Spark";
                l.Drag = 0.4f; l.Gravity = 9.81f; l.FadeOut = 0.6f; l.Stretch = true;
                matQueue = 3012;
                break;
            case Kind.Shrapnel:
                l.Cap = 220; sheet = "FX_Spark";
                l.Drag = 0f; l.Gravity = 2f; l.FadeOut = 0.2f; l.Stretch = true;
                l.StretchK = 0.012f; l.MaxStretch = 2.2f;
                matQueue = 3013;
                break;
            default:
                l.Cap = 160; sheet = "FX_Debris";
                l.Drag = 0.2f; l.Gravity = 9.81f; l.FadeOut = 0.3f;
                break;
        }

        // Smoke and dust follow the chosen look; blast clouds always use the billowing one.
        Texture2D tex = k == Kind.Billow ? SmokeLook.Texture(SmokeStyle.Billowing)
            : k is Kind.Smoke or Kind.Dust ? SmokeLook.Texture(SmokeLook.Style)
            : FxAssets.Texture(sheet);
        // Records the look now in use so that Update does not swap the textures straight away.
        if (k is Kind.Smoke or Kind.Dust) _appliedLook = SmokeLook.Style;
        // The soft-circle fallback is not a sheet, so it is drawn as one card.
        l.Tiles = tex != null && tex != FxAssets.SoftCircle() ? tiles : 1;

        l.Ps       = new Particle[l.Cap];
        l.Order    = new int[l.Cap];
        l.Dist     = new float[l.Cap];
        l.Go      = new GameObject("Mavic FX " + k);
        var mf    = l.Go.AddComponent<MeshFilter>();
        var mr    = l.Go.AddComponent<MeshRenderer>();
        bool glow = k is Kind.Fire or Kind.Fireball or Kind.Flash or Kind.Spark or Kind.Shrapnel;
        // Materials are cached per kind and outlive the layer, so a rebuilt layer reuses them.
        if (!_mats.TryGetValue(k, out var mat) || mat == null)
            _mats[k] = mat = (glow ? FxAssets.GlowMaterial(tex, matQueue) : null) ?? FxAssets.WorldMaterial(tex, matQueue);
        mr.sharedMaterial            = mat;
        mr.shadowCastingMode         = ShadowCastingMode.Off;
        mr.receiveShadows            = false;

        var m = new Mesh { name = "Mavic FX " + k };
        m.MarkDynamic();
        mf.sharedMesh = m;
        l.Mesh        = m;
        Resize(l, 32);
        return l;
    }

    /// <summary>
    /// Rebuild the native buffers and index pattern for `quads` particles. The index pattern is
    /// generated once and stored as the mesh triangles, so per-frame work is only the vertex pass.
    /// Rounded up to a power of two, at least 32 and at most the layer's cap.
    /// </summary>
    private static void Resize(Layer l, int quads)
    {
        // The cap wins over the 32 floor: 100 quads become 128, but Fireball (cap 120) gets 120
        // and Flash (cap 12) gets 12.
        quads = Mathf.Clamp(Mathf.NextPowerOfTwo(Mathf.Max(32, quads)), 32, l.Cap);
        if (quads == l.Alloc) return;
        l.Alloc = quads;

        l.V  = new Il2CppStructArray<Vector3>(quads * 4);
        l.C  = new Il2CppStructArray<Color32>(quads * 4);
        l.UV = new Il2CppStructArray<Vector2>(quads * 4);

        // Generate all indices at once.
        var tris = new Il2CppStructArray<int>(quads * 6);
        for (int q = 0; q < quads; q++)
        {
            int v = q * 4, t = q * 6;
            // Two triangles per quad share the corner 0 to 2 diagonal; the corners are written in
            // Draw in the order −r−u, +r−u, +r+u, −r+u.
            tris[t + 0] = v;     tris[t + 1] = v + 2; tris[t + 2] = v + 1;
            tris[t + 3] = v;     tris[t + 4] = v + 3; tris[t + 5] = v + 2;
        }
        l.Mesh.Clear();

        // Assign members directly.
        l.Mesh.vertices   = l.V;
        l.Mesh.colors32   = l.C;
        l.Mesh.uv         = l.UV;
        l.Mesh.triangles  = tris;
        // Vertices are world-space and rewritten every frame with no bounds recalculation, so a
        // huge fixed box keeps the mesh from ever being culled.
        l.Mesh.bounds     = new Bounds(Vector3.zero, Vector3.one * 100000f);
        l.Drawn = 0;
        l.LowSince = Time.unscaledTime;
    }

    /// <summary>Add one particle. Over the hard cap a sampled particle that has lived the largest fraction of its life is replaced.</summary>
    public static void Emit(Kind k, Vector3 pos, Vector3 vel, float size, float life, Color color, float spin = 0f)
    {
        if (k is Kind.Smoke or Kind.Dust)
        {
            // The smoke look's size, opacity, tint and split apply here, so every caller gets them.
            var l = SmokeLook.Def;
            size *= l.SizeMul;
            color.a *= l.AlphaMul;
            if (l.Lighten != 1f)
            {
                color.r = Mathf.Min(1, color.r * l.Lighten);
                color.g = Mathf.Min(1, color.g * l.Lighten);
                color.b = Mathf.Min(1, color.b * l.Lighten);
            }

            // Dust gets half the split, never less than 1: Split 5 gives 2 dust puffs.
            int split = k == Kind.Dust ? Mathf.Max(1, l.Split / 2) : l.Split;
            for (int i = 0; i < split; i++)
            {
                var p = pos; var v = vel; float lf = life;
                if (split > 1)
                {
                    // SizeMul is divided back out (floored at 0.2) so a larger look does not also
                    // scatter its pieces wider.
                    float spread = l.Spread * size / Mathf.Max(0.2f, l.SizeMul);
                    p += Random.insideUnitSphere * spread;
                    v += Random.insideUnitSphere * (0.35f + 0.25f * spread);
                    lf *= Random.Range(0.8f, 1.15f);
                }

                EmitOne(k, p, v, size, lf, color, spin, l);
            }
            return;
        }

        EmitOne(k, pos, vel, size, life, color, spin,
            k == Kind.Billow ? BillowDef : null!);
    }

    private static void EmitOne(Kind k, Vector3 pos, Vector3 vel, float size, float life, Color color, float spin, SmokeLookDef? look)
    {
        var l = Get(k);
        if (l == null || life <= 0f) return;

        int i;
        if (l.Count < l.Cap) i = l.Count++;
        else
        {
            // Replace the particle that has lived the largest fraction of its life — sampled, to stay cheap.
            i = 0; float worst = -1f;
            for (int t = 0; t < 24; t++)
            {
                // Count equals Cap here, so every slot can be picked.
                int j = Random.Range(0, l.Count);
                // The floor of 0.01 guards against a zero Life; the samples are taken with
                // replacement, so the same particle can be drawn twice.
                float f = l.Ps[j].Age / Mathf.Max(0.01f, l.Ps[j].Life);
                if (f > worst) { worst = f; i = j; }
            }
        }

        float rr = look != null ? look.RotRange : l.RotRange;
        l.Ps[i] = new Particle
        {
            Pos   = pos, Vel = vel,
            Size  = Mathf.Max(0.005f, size), Life = life, Age = 0f,
            Shadow = 1.0f,
            Rot   = Random.Range(-rr * 0.5f, rr * 0.5f),
            // Lit layers spin slower, and not at all for looks without rotation.
            Spin  = l.Lit ? (rr <= 0f ? 0f : spin * 0.3f) : spin,
            Alpha = Mathf.Clamp01(color.a), Mirror = Random.value < 0.5f, FloorY = float.NegativeInfinity,
            Col   = C32(new Color(color.r, color.g, color.b, 1f))
        };

        // Debris and dust don't fall through the floor.
        if (k is Kind.Debris or Kind.Dust && Physics.Raycast(pos + Vector3.up * 0.2f, Vector3.down, out var hit, 30f, ~0, QueryTriggerInteraction.Ignore))
            l.Ps[i].FloorY = hit.point.y + (k == Kind.Dust ? size * 0.3f : 0.02f);
    }

    /// <summary>
    /// Truncates rather than rounds: 0.999 becomes 254.
    /// </summary>
    public static Color32 C32(Color c) => new(
        (byte)(Mathf.Clamp01(c.r) * 255f), (byte)(Mathf.Clamp01(c.g) * 255f),
        (byte)(Mathf.Clamp01(c.b) * 255f), (byte)(Mathf.Clamp01(c.a) * 255f));

    /// <summary>Live particle count for a layer, for throttling emitters.</summary>
    public static int Count(Kind k) => _layers.TryGetValue(k, out var l) ? l.Count : 0;

    /// <summary>
    /// Advance the wind, sun direction, look and self-shadowing, then step and draw every layer.
    /// </summary>
    public static void Update(float dt)
    {
        if (_failed || dt <= 0f) return;
        // A long hitch is stepped as at most 0.1 s, so a 0.5 s frame doesn't fling particles.
        dt = Mathf.Min(dt, 0.1f);

        // Gusts: the direction wanders and the strength swells on slow noise.
        _gustT += dt;
        float theta = (S.SmokeWindDirection + (Mathf.PerlinNoise(_gustT * 0.05f, 3.3f) - 0.5f) * 40f) * Mathf.Deg2Rad;
        float gustMul = 0.55f + 0.9f * Mathf.PerlinNoise(_gustT * 0.22f, 9.1f);
        var gust = new Vector3(Mathf.Sin(theta), 0, Mathf.Cos(theta)) * S.SmokeWind * gustMul;

        // The map wind adds to it, capped at 6 m/s.
        var mapWind = Vector3.zero;
        if (S.WindEnabled)
        {
            float a = S.WindDirection * Mathf.Deg2Rad;
            mapWind = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * Mathf.Min(6f, S.WindStrength * 0.6f);
        }

        // Frame-rate independent smoothing with a time constant of 1/1.5 ≈ 0.67 s.
        _drift = Vector3.Lerp(_drift, gust + mapWind, 1f - Mathf.Exp(-1.5f * dt));   // ~0.7s: never a snap

        // Re-read the sun direction every two seconds.
        _sunTimer -= dt;
        if (_sunTimer <= 0f)
        {
            _sunTimer = 2f;
            try
            {
                var sun = RenderSettings.sun;
                if (sun != null && sun.isActiveAndEnabled)
                {
                    var s = -sun.transform.forward;      // direction toward the sun
                    // A sun below 0.05 elevation is lifted to y 0.3, so shading never comes from
                    // underneath.
                    _toSun = s.y > 0.05f ? s.normalized : new Vector3(s.x, 0.3f, s.z).normalized;
                }
            }
            catch { /* no sun — keep the last one */ }
        }

        // Look switch: swap the smoke textures in place (same counts, same mesh)
        if (SmokeLook.Style != _appliedLook) ApplyLook();

        // Self-shadow map for lit layers (rate-limited).
        _shadowTimer -= dt;
        if (_shadowTimer <= 0f)
        {
            _shadowTimer = 0.10f;
            if (SmokeLook.Def.SelfShadow && _layers.TryGetValue(Kind.Smoke, out var sm))
                SelfShadow(sm);
            // Blast clouds always shade themselves.
            if (_layers.TryGetValue(Kind.Billow, out var bb))
                SelfShadow(bb);
        }

        // Single pose snapshot, feeds both billboarding and back-to-front order.
        var eye = ViewPoint();

        foreach (var l in _layers.Values)
        {
            if (l.Go == null || l.Mesh == null) continue;
            // A layer that has just emptied is still active, so it gets one more pass that
            // deactivates it.
            if (l.Count == 0 && !l.Go.activeSelf) continue;
            // While the camera callback is live it does the drawing; here the particles are only stepped.
            bool callbackDraws = _hooked && S.SmokeFacesCamera.Value && Time.frameCount - _hookedFrame <= 2;
            try
            {
                Step(l, dt);
                if (!callbackDraws)
                {
                    Draw(l, eye);
                    _lastEye = eye;
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Effect update failed: {e.Message}");
                _failed = true;
                return;
            }
        }
    }

    /// <summary>The drone camera while piloting, else the player's head.</summary>
    private static Vector3 ViewPoint()
    {
        try
        {
            var rig = Drone.DroneManager.Current;
            if (Drone.DroneManager.Piloting && rig?.Camera.Cam != null) return rig.Camera.Cam.transform.position;
            var head = Drone.DroneManager.Head;
            if (head != null) return head.position;
        }
        catch { }
        return Vector3.zero;
    }

    private static void Step(Layer l, float dt)
    {
        // Per-step velocity factor: Drag 1.25 at 60 fps keeps about 0.979 of the velocity each
        // frame.
        float drag = Mathf.Exp(-l.Drag * dt);
        int n = l.Count;

        for (int i = 0; i < n; i++)
        {
            var p = l.Ps[i];
            p.Age += dt;
            if (p.Age >= p.Life)
            {
                // Swap-remove: the last live particle moves into slot i and i is stepped back so
                // it is processed this pass. Particle order is not kept, which is why Draw sorts.
                l.Ps[i] = l.Ps[n - 1]; n--; i--;
                continue;
            }

            float frac = p.Age / p.Life;

            if (l.Gravity > 0f) { p.Vel *= drag; p.Vel.y -= l.Gravity * dt; }
            else
            {
                // Buoyant particles ride the wind, lit ones more so as they age.
                var wind = _drift * (l.Lit ? Mathf.Lerp(0.45f, 1.25f, Mathf.Sqrt(frac)) : 0.6f);
                var look = LookOf(l.Kind);
                // Curl noise from the look, scaled by the turbulence setting and by age.
                if (look != null && look.Curl > 0f && S.SmokeTurbulence > 0f)
                    wind += SmokeLook.CurlAt(p.Pos, _gustT * 0.6f) * (look.Curl * S.SmokeTurbulence * (0.35f + frac));
                if (l.Lit && S.SmokeTurbulence > 0f)
                {
                    // Perlin churn, skipped for looks without turbulence and scaled by the look's own amount.
                    if (look == null || look.Turbulence > 0f)
                    {
                        float tt = _gustT * 0.35f;
                        float fx = p.Pos.x * 0.21f, fz = p.Pos.z * 0.21f, fy = p.Pos.y * 0.25f;
                        wind += new Vector3(Mathf.PerlinNoise(fx + tt, fy) - 0.5f, (Mathf.PerlinNoise(fz, fx + tt) - 0.5f) * 0.6f,
                                            Mathf.PerlinNoise(fy + tt, fz) - 0.5f) * (2.4f * S.SmokeTurbulence * (0.4f + frac)
                                                * (look != null ? look.Turbulence : 1f));
                    }
                }
                // The velocity relaxes toward the wind velocity, so with no other forces a
                // particle ends up moving with the wind.
                p.Vel = wind + (p.Vel - wind) * drag;                  // drag toward the wind, not still air
                // The lift falls with the square of remaining life: at half life it is a quarter
                // of Rise.
                p.Vel.y += l.Rise * (1f - frac) * (1f - frac) * dt;    // decelerating climb — this is how it arches
            }

            p.Pos += p.Vel * dt;

            if (p.Pos.y < p.FloorY)
            {
                p.Pos.y = p.FloorY;
                // The landing keeps half the horizontal speed and turns a quarter of the fall into
                // an upward bounce.
                p.Vel = new Vector3(p.Vel.x * 0.5f, Mathf.Abs(p.Vel.y) * 0.25f, p.Vel.z * 0.5f);
                p.Spin *= 0.5f;
            }

            if (l.Grow != 0f)
                p.Size = Mathf.Max(0.01f, p.Size * (1f + l.Grow * dt / (1f + p.Age * 0.35f)));

            p.Rot += p.Spin * dt;
            l.Ps[i] = p;
        }

        l.Count = n;
    }

    // Farthest first, for back-to-front drawing.
    private static readonly Comparer<float> FarFirst = Comparer<float>.Create((a, b) => b.CompareTo(a));

    private static void Draw(Layer l, Vector3 eye)
    {
        int n = l.Count;

        // Back-to-front order by distance to the eye.
        for (int i = 0; i < n; i++) { l.Order[i] = i; l.Dist[i] = l.Sort ? (l.Ps[i].Pos - eye).sqrMagnitude : 0f; }
        // Sorts the distance keys together with the indices, over the first n entries only.
        if (l.Sort && n > 1) Array.Sort(l.Dist, l.Order, 0, n, FarFirst);

        // Grow at once; shrink only after usage has stayed low for five seconds.
        if (n > l.Alloc)
            Resize(l, n + (n / 4));
        else if (n < l.Alloc / 4 && l.Alloc > 32)
        {
            // Shrinks to twice the live count: at Alloc 256 with 50 live (below 64) for over 5 s,
            // the buffers drop to 128.
            if (Time.unscaledTime - l.LowSince > 5f) Resize(l, n * 2);
        }
        else l.LowSince = Time.unscaledTime;

        // Only the cap can leave Alloc below Count; the excess particles step but are not drawn.
        n = Mathf.Min(n, l.Alloc);

        var v  = l.V;
        var c  = l.C;
        var uv = l.UV;

        var look = LookOf(l.Kind) ?? SmokeLook.All[0];
        int tiles = l.Tiles, tt = tiles * tiles;
        float tile = 1f / tiles;
        // Inset by a whisker so neighbouring tiles can't bleed in under filtering.
        const float inset = 0.003f;

        // Also covers the quads written last frame, so ones no longer in use are collapsed rather
        // than left on screen.
        int drawN = Mathf.Min(l.Alloc, Mathf.Max(n, l.Drawn));
        l.Drawn = n;
        for (int q = 0; q < drawN; q++)
        {
            int vi = q * 4;

            if (q >= n)
            {
                // Degenerate the stale quads (no index rebuild).
                v[vi] = v[vi + 1] = v[vi + 2] = v[vi + 3] = Vector3.zero;
                c[vi] = c[vi + 1] = c[vi + 2] = c[vi + 3] = default;
                continue;
            }


            var p = l.Ps[l.Order[q]];
            float frac  = p.Age / p.Life;
            // With FadeIn 0.05 and FadeOut 1.25, at half life alpha is 0.5^1.25 ≈ 0.42 times the
            // particle's own alpha.
            float alpha = (l.FadeIn > 0f ? Mathf.Clamp01(frac / l.FadeIn) : 1f) * Mathf.Pow(1f - frac, l.FadeOut) * p.Alpha;
            var col = p.Col;
            col.a = (byte)Mathf.Clamp(alpha * 255f, 0f, 255f);
            // Lit smoke brightens with age and takes its self-shadow term.
            if (l.Lit)
            {
                // Shadow starts at 1 and SelfShadow keeps it within 0.42–1.12, so the zero check
                // only guards an unset value.
                float boost = (1f + 0.45f * frac) * (p.Shadow > 0f ? p.Shadow : 1f);
                col.r = (byte)Mathf.Min(255, col.r * boost);
                col.g = (byte)Mathf.Min(255, col.g * boost);
                col.b = (byte)Mathf.Min(255, col.b * boost);
            }

            var toEye = p.Pos - eye;
            float dist = toEye.magnitude;
            // A particle exactly at the eye falls back to facing along +Z.
            toEye = dist > 1e-4f ? toEye / dist : Vector3.forward;

            float h = p.Size * 0.5f;
            Vector3 right, up;
            if (l.Stretch && p.Vel.sqrMagnitude > 0.01f)
            {
                var vel = Vector3.ProjectOnPlane(p.Vel, toEye);
                // never shorter than the particle's own half size
                float len = Mathf.Clamp(vel.magnitude * l.StretchK, h, l.MaxStretch);
                up    = vel.sqrMagnitude > 1e-6f ? vel.normalized * len : Vector3.up * h;
                right = Vector3.Cross(toEye, up.normalized) * h;
            }
            else
            {
                right = Vector3.Cross(Vector3.up, toEye);
                // Looking straight up or down makes the cross product vanish, so world right is
                // used.
                if (right.sqrMagnitude < 1e-6f) right = Vector3.right;
                right.Normalize();
                up    = Vector3.Cross(toEye, right);         // planar along the view: a floating, breathing card

                float ang = p.Rot * Mathf.Deg2Rad;
                float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                var r2 = right * cs + up * sn;                // rolled in the view plane
                var u2 = up * cs - right * sn;
                right = r2 * h; up = u2 * h;

                // Lit cards lean into their screen-space motion; looks without rotation stretch from birth.
                if (l.Lit)
                {
                    var move = Vector3.ProjectOnPlane(p.Vel, toEye);
                    float speed = move.magnitude;
                    bool preserveCircle = look.RotRange <= 0f;
                    if (speed > 0.15f)
                    {
                        float stretch = 1f + Mathf.Clamp(speed * look.StretchRate, 0f, look.StretchMax)
                                            * Mathf.Clamp01(frac * (preserveCircle ? 10f : 4f));
                        var axis = move / speed;
                        var axisPerp = Vector3.Cross(toEye, axis);
                        float reveal = preserveCircle ? 1f : Mathf.Clamp01((stretch - 1f) * 1.5f);
                        up    = Vector3.Lerp(up.normalized,    axis,     reveal).normalized * h * stretch;
                        // Width narrows by stretch^WidthKeep; WidthKeep 0 keeps the full width.
                        right = Vector3.Lerp(right.normalized, axisPerp, reveal).normalized * h / Mathf.Pow(stretch, look.WidthKeep);
                    }
                }
            }

            v[vi + 0] = p.Pos - right - up;
            v[vi + 1] = p.Pos + right - up;
            v[vi + 2] = p.Pos + right + up;
            v[vi + 3] = p.Pos - right + up;

            // Lit layers shade each corner toward the sun; unlit ones take the flat colour.
            if (l.Lit)
            {
                var rn = right.normalized; var un = up.normalized;
                // Lit layers that are not smoke-like (Fireball) use a fixed shade strength.
                float sh = IsSmokeLike(l.Kind) ? look.Shade : 0.28f;
                c[vi + 0] = Shade(col, -rn - un, sh);
                c[vi + 1] = Shade(col,  rn - un, sh);
                c[vi + 2] = Shade(col,  rn + un, sh);
                c[vi + 3] = Shade(col, -rn + un, sh);
            }
            else c[vi] = c[vi + 1] = c[vi + 2] = c[vi + 3] = col;

            // Sprite sheets draw one frame per particle, and the frame follows the particle's own age.
            // A single card uses the whole texture.
            float u0, u1, vb, ve;
            if (tiles <= 1)
            {
                u0 = 0f;
                u1 = 1f;
                vb = 0f;
                ve = 1f;
            }
            else
            {
                // With 4×4 tiles, frac 0.5 selects frame 8 (column 0, row 2); Min keeps frac near
                // 1 on the last frame, 15.
                int f = Mathf.Min(tt - 1, (int)(frac * tt));
                int tx = f % tiles, ty = f / tiles;
                u0 = tx * tile + inset; u1 = (tx + 1) * tile - inset;
                // Rows count from the top of the texture, since V runs bottom to top.
                vb = 1f - (ty + 1) * tile + inset; ve = 1f - ty * tile - inset;
            }
            // Stretched streaks are never mirrored.
            if (p.Mirror && !l.Stretch) (u0, u1) = (u1, u0);

            uv[vi + 0] = new Vector2(u0, vb);
            uv[vi + 1] = new Vector2(u1, vb);
            uv[vi + 2] = new Vector2(u1, ve);
            uv[vi + 3] = new Vector2(u0, ve);
        }

        l.Mesh.vertices = v;
        l.Mesh.colors32 = c;
        l.Mesh.uv       = uv;
        l.Go.SetActive(n > 0);
    }

    /// <summary>Dim toward the shaded side and brighten toward the sun — reads as a form, cost is 4 dot products a quad.</summary>
    private static Color32 Shade(Color32 c, Vector3 corner, float strength)
    {
        // The corner is the sum of two unit axes, about √2 long, so the factor brings it back to
        // roughly unit length. The multiplier spans 0.8 ± strength, floored at 0.3: strength 0.5
        // gives 0.3 to 1.3.
        float m = Mathf.Max(0.30f, 0.80f + strength * Vector3.Dot(corner * 0.7071f, _toSun));
        return new Color32(
            (byte)Mathf.Min(255f, c.r * m), (byte)Mathf.Min(255f, c.g * m), (byte)Mathf.Min(255f, c.b * m), c.a);
    }

    /// <summary>The smoke look the materials were last set to.</summary>
    private static SmokeStyle _appliedLook = (SmokeStyle)(-1);

    /// <summary>Swap the smoke and dust textures for the current look — same counts, same mesh, no emitter change.</summary>
    private static void ApplyLook()
    {
        _appliedLook = SmokeLook.Style;
        var t = SmokeLook.Texture(_appliedLook);
        // Only smoke and dust follow the look; fire and blast clouds keep their own sheets.
        foreach (var k in new[] { Kind.Smoke, Kind.Dust })
        {
            if (!_mats.TryGetValue(k, out var mat) || mat == null) continue;
            if (mat.HasProperty("_BaseMap"))  mat.SetTexture("_BaseMap", t);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", t);
            if (_layers.TryGetValue(k, out var l))
                l.Tiles = t != FxAssets.SoftCircle() ? 4 : 1;
        }
    }

    /// <summary>Self-shadow: march a bucketed density field toward the sun.</summary>
    private const int ShadowBuckets = 4096;
    private static readonly float[] _density = new float[ShadowBuckets];

    private static int Bucket(Vector3 p, float cell)
    {
        // Spatial hash of the cell, folded into the bucket table.
        int ix = Mathf.FloorToInt(p.x / cell), iy = Mathf.FloorToInt(p.y / cell), iz = Mathf.FloorToInt(p.z / cell);
        long mix = (long)ix * 73856093L
            ^ (long)iy * 19349663L
            ^ (long)iz * 83492791L;
        // The mask works only because ShadowBuckets is a power of two; `-` binds tighter than `&`,
        // so this is mix & 4095, and it is never negative even when mix is.
        return (int)(mix & ShadowBuckets - 1);
    }

    private static void SelfShadow(Layer l)
    {
        if (l == null || l.Count == 0) return;
        // One shared buffer, cleared for each layer, so smoke and blast clouds never shadow each
        // other.
        Array.Clear(_density, 0, _density.Length);

        // Splat each particle's remaining opacity into its cell.
        const float cell = 1.2f;
        for (int i = 0; i < l.Count; i++)
        {
            ref var p = ref l.Ps[i];
            float d = p.Alpha * (1f - p.Age / p.Life);
            // Remaining opacity times size, with size capped at 3 so a few huge puffs don't black
            // out a region. Different cells can hash to the same bucket and add up.
            _density[Bucket(p.Pos, cell)] += d * Mathf.Min(3f, p.Size);
        }

        for (int i = 0; i < l.Count; i++)
        {
            ref var p = ref l.Ps[i];
            float occ = 0f;
            // Samples one to four cells toward the sun, weighted 0.85, 0.7, 0.55 and 0.4.
            for (int s = 1; s <= 4; s++) occ += _density[Bucket(p.Pos + _toSun * (cell * s), cell)] * (1f - s * 0.15f);
            // The more smoke lies toward the sun, the darker.
            p.Shadow = Mathf.Clamp(1.12f / (1f + 0.45f * occ), 0.42f, 1.12f);
        }
    }

    public static void ClearAll()
    {
        foreach (var l in _layers.Values)
        {
            l.Count = 0;
            if (l.Go != null) l.Go.SetActive(false);
        }
    }

    /// <summary>Ambient light level at a point, from the light probes.</summary>
    public static float AmbientAt(Vector3 pos)
    {
        try
        {
            LightProbes.GetInterpolatedProbe(pos, null, out var sh);
            // L0 term per channel, weighted to luminance.
            float r = sh[0, 0], g = sh[1, 0], b = sh[2, 0];
            float lum = 0.299f * r + 0.587f * g + 0.114f * b;
            // 0.8 is also what the catch returns, so a missing probe gives the same level as an
            // error.
            if (float.IsNaN(lum) || lum <= 0.001f) return 0.8f;     // no probes loaded: don't dim anything on a guess
            // The square root lifts dim readings: luminance 0.25 gives 0.65.
            return Mathf.Clamp(Mathf.Sqrt(lum) * 1.3f, 0.18f, 1.15f);
        }
        catch { return 0.8f; }
    }
}
