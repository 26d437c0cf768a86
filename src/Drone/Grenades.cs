using System;
using MavicDrone.FX;
using System.Collections.Generic;
using BoneLib;
using UnityEngine;
using MavicDrone.Net;
using MavicDrone.Settings;

namespace MavicDrone.Drone;

// The grenades the drone can drop. The built-in kinds are modelled here in C#,
// with their own look, collider and rigidbody. Mod grenades are crates that
// are spawned by barcode instead.
internal static class Grenades
{
    /// <summary>
    /// Kind numbers 9 to 11 are the mod grenade slots. A slot's barcode index is its kind minus 9.
    /// </summary>
    private const int FirstCustom = (int)GrenadeKind.Custom1;
    private const int LastCustom = (int)GrenadeKind.Custom3;

    private sealed class Def
    {
        public string Label;
        public string Name;
        public string Model;          // mun_<Model>.mavmesh
        public float ModelScale = 1f;
        public Color Tint = Color.white;
        public float Mass;            // kg
        public float Length;          // m, cylinder height
        public float Radius;          // m
        public Color Pip;
        public bool HandFuze;         // goes off a while after landing instead of on impact
        public bool Fins;             // faces into the airflow while falling
        public bool Tinted;
        public ExplosionKind Blast;
    }

    private sealed class Live
    {
        public GameObject Go;
        public Rigidbody Rb;
        public GrenadeKind Kind;
        public float Age;
        public float StillFor;
        public Vector3 LastVelocity;
        public bool Dud;
        public bool Touched;
        public bool Remote;
        public float RollRate;
        /// <summary>
        /// −1 means the round has not landed yet.
        /// </summary>
        public float LandedAt = -1f;
    }

    // Kinds from Custom1 on are mod grenades, named by a barcode in the
    // settings. They have no entry in this table.
    private static readonly Dictionary<GrenadeKind, Def> Defs = new()
    {
        [GrenadeKind.F1] = new Def
        {
            Label = "F-1",
            Name = "F-1 frag grenade",
            Model = "f1", ModelScale = 1f,
            Mass = 0.60f, Length = 0.12f, Radius = 0.027f,
            Pip = new Color(0.45f, 0.52f, 0.30f), HandFuze = true,
            Blast = ExplosionKind.F1_Grenade,
        },
        [GrenadeKind.RGD5] = new Def
        {
            Label = "RGD-5", Name = "RGD-5 grenade",
            Mass = 0.31f, Length = 0.11f, Radius = 0.029f,
            Pip = new Color(0.35f, 0.42f, 0.30f), HandFuze = true,
            Blast = ExplosionKind.RGD5_Grenade,
        },
        [GrenadeKind.VOG25] = new Def
        {
            Label = "VOG-25", Name = "VOG-25 drop round",
            Model = "vog25", Mass = 0.25f, Length = 0.20f, Radius = 0.018f,
            Pip = new Color(0.70f, 0.72f, 0.75f), Fins = true,
            Blast = ExplosionKind.VOG25_Grenade,
        },
        [GrenadeKind.VOG25_TBG] = new Def
        {
            Label = "TBG", Name = "VOG-25 TBG thermobaric",
            Model = "tbg", Mass = 0.30f, Length = 0.20f, Radius = 0.019f,
            Pip = new Color(1f, 0.55f, 0.20f),
            Tint = new Color(1f, 0.92f, 0.85f), Tinted = true, Fins = true,
            Blast = ExplosionKind.VOG25_TBG,
        },
        [GrenadeKind.M433] = new Def
        {
            Label = "M433", Name = "M433 HEDP", Model = "m433",
            Mass = 0.23f, Length = 0.22f, Radius = 0.023f,
            Pip = new Color(0.95f, 0.80f, 0.25f), Fins = true,
            Blast = ExplosionKind.M433_HEDP,
        },
        [GrenadeKind.VOG17] = new Def
        {
            Label = "VOG-17", Name = "VOG-17 drop round",
            // Same model as the VOG-25, scaled down and tinted.
            Model = "vog25", ModelScale = 0.8f, Mass = 0.28f, Length = 0.16f,
            Radius = 0.015f, Pip = new Color(0.50f, 0.60f, 0.40f),
            Tint = new Color(0.62f, 0.70f, 0.50f), Tinted = true, Fins = true,
            Blast = ExplosionKind.VOG17_Grenade,
        },
        [GrenadeKind.Smoke] = new Def
        {
            Label = "SMOKE", Name = "Smoke grenade",
            Mass = 0.45f, Length = 0.14f, Radius = 0.030f,
            Pip = new Color(0.9f, 0.9f, 0.9f),
            Blast = ExplosionKind.Smoke_Grenade,
        },
        [GrenadeKind.Molotov] = new Def
        {
            Label = "MOLOTOV", Name = "Molotov cocktail",
            Mass = 0.7f, Length = 0.25f, Radius = 0.035f,
            Pip = new Color(0.9f, 0.35f, 0.1f),
            Blast = ExplosionKind.Molotov,
        },
        [GrenadeKind.Training] = new Def
        {
            Label = "TRAINING", Name = "Inert training round",
            Model = "vog25", Mass = 0.25f, Length = 0.20f, Radius = 0.018f,
            Pip = new Color(0.3f, 0.55f, 1f), Fins = true, Tinted = true,
            Tint = new Color(0.35f, 0.55f, 1f),
            Blast = ExplosionKind.Dust_Impact,
        },
    };

    private static readonly List<Live> _live = new();

    /// <summary>
    /// Example: kind 9 is "MOD 1" and kind 11 is "MOD 3".
    /// </summary>
    public static string Label(GrenadeKind k) =>
        Defs.TryGetValue(k, out var d) ? d.Label : $"MOD {(int)k - FirstCustom + 1}";
    public static string FullName(GrenadeKind k) =>
        Defs.TryGetValue(k, out var d) ? d.Name : $"Mod grenade {(int)k - FirstCustom + 1}";
    public static Color ColorOf(GrenadeKind k) => Defs.TryGetValue(k, out var d) ? d.Pip : new Color(0.25f, 0.45f, 0.75f);
    /// <summary>
    /// Mod grenades report the F-1 blast.
    /// </summary>
    public static ExplosionKind BlastOf(GrenadeKind k) =>
        Defs.TryGetValue(k, out var d) ? d.Blast : ExplosionKind.F1_Grenade;

    // The barcode of a mod grenade slot, from the settings. Null or blank
    // means the slot is unused.
    public static string BarcodeOf(GrenadeKind k)
    {
        int i = (int)k - FirstCustom;
        var codes = DroneSettings.CustomBarcodes;
        // Built-in kinds give a negative index and return null. A slot past the settings array
        // also returns null.
        if (i < 0 || codes == null || i >= codes.Length) return null;
        // Trimming makes a whitespace-only barcode empty, so it counts as unused.
        return codes[i].Value?.Trim();
    }

    // The kinds that can be selected: every built-in one, plus the mod slots
    // that have a barcode when the session allows mod grenades.
    public static List<GrenadeKind> Available()
    {
        var list = new List<GrenadeKind>();
        for (var k = GrenadeKind.F1; (int)k < FirstCustom; k++) list.Add(k);
        if (Rules.ModGrenades)
            for (var k = GrenadeKind.Custom1; (int)k <= LastCustom; k++)
                if (!string.IsNullOrEmpty(BarcodeOf(k))) list.Add(k);
        return list;
    }

    // ---- Models and materials -------------------------------------------

    // Models are read from mun_<name>.mavmesh. If one is missing or broken,
    // the round falls back to simple shapes, so a missing file never loses
    // the round.
    private sealed class ModelData
    {
        public readonly List<MavicModel.Part> Parts = new();
        public readonly Dictionary<string, Vector3> Markers = new();
        public Vector3 Min, Max;
    }

    private static readonly Dictionary<string, ModelData> _models = new();
    private static readonly HashSet<string> _badModels = new();
    private static readonly Dictionary<string, Material> _mats = new();
    private static readonly Dictionary<string, Texture2D> _texs = new();

    private static ModelData Model(string name)
    {
        // Names that failed once are remembered, so a broken file is read and logged only once. A
        // kind with no model name gets null and is drawn with simple shapes.
        if (name == null || _badModels.Contains(name)) return null;
        if (_models.TryGetValue(name, out var m)) return m;
        try
        {
            m = new ModelData();
            int v = MavicModel.ReadMeshFile("mun_" + name + ".mavmesh", "Munition ", m.Parts, m.Markers, out m.Min, out m.Max);
            _models[name] = m;
            Log.Msg($"Loaded the {name} model ({v} vertices).");
            return m;
        }
        catch (Exception e)
        {
            _badModels.Add(name);
            Log.Error("The " + name + " model could not be loaded, using a simple shape.", e);
            return null;
        }
    }

    // Textures are loaded once and cached by file name.
    private static Texture2D Tex(string file, bool linear)
    {
        // A cached entry that is null is loaded again.
        if (_texs.TryGetValue(file, out var t) && t != null) return t;
        t = MavicModel.LoadTexture(file, linear);
        _texs[file] = t;
        return t;
    }

    // A lit material from the model's colour, normal and mask textures,
    // tinted with the round's colour. The TBG uses the VOG-25 textures.
    private static Material ModelMaterial(Def d)
    {
        string file = d.Model == "tbg" ? "vog25" : d.Model;
        // The tint is in the key, so rounds that share a model but differ in tint get separate
        // materials.
        string key = file + "|" + d.Tint.ToString();
        // A cached material is reused only while its shader still exists and is supported.
        // Otherwise it is rebuilt.
        if (_mats.TryGetValue(key, out var cached) && cached != null && cached.shader != null && cached.shader.isSupported)
            return cached;
        cached = MavicModel.MakeLitMaterial("Munition " + file,
            Tex("mun_" + file + "_co.png", false),
            Tex("mun_" + file + "_nohq.png", true),
            Tex("mun_" + file + "_mas.png", true));
        Materials.SetColor(cached, d.Tint);
        _mats[key] = cached;
        return cached;
    }

    private static Material Plain(string key, Color c)
    {
        // The key alone picks the material. A later call with the same key and a different colour
        // gets the first one's colour.
        if (_mats.TryGetValue(key, out var m) && m != null && m.shader != null && m.shader.isSupported) return m;
        m = Materials.Lit(c);
        _mats[key] = m;
        return m;
    }

    // The look of a round: its model, or simple shapes when there is none.
    // A kind without a definition gets a plain capsule.
    public static GameObject CreateVisual(GrenadeKind kind, Transform parent)
    {
        var root = new GameObject("Munition " + kind.ToString());
        root.transform.SetParent(parent, false);
        if (!Defs.TryGetValue(kind, out var d))
        {
            Shape(PrimitiveType.Capsule, root.transform, Vector3.zero, new Vector3(0.05f, 0.04f, 0.05f),
                Plain("mod", new Color(0.25f, 0.35f, 0.55f)), true);
            return root;
        }

        var model = Model(d.Model);
        if (model != null)
        {
            var mat = ModelMaterial(d);
            foreach (var p in model.Parts)
            {
                var po = new GameObject(p.Name);
                po.transform.SetParent(root.transform, false);
                // The pivots are scaled along with the parts, so the parts stay in place relative
                // to each other.
                po.transform.localPosition = p.Pivot * d.ModelScale;
                po.transform.localScale = Vector3.one * d.ModelScale;
                po.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                po.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }
            return root;
        }

        switch (kind)
        {
            case GrenadeKind.RGD5:
                Shape(PrimitiveType.Sphere, root.transform, new Vector3(0f, 0f, -0.008f), new Vector3(0.058f, 0.058f, 0.078f),
                    Plain("rgd5", new Color(0.30f, 0.36f, 0.24f)), false);
                Shape(PrimitiveType.Cylinder, root.transform, new Vector3(0f, 0f, 0.036f), new Vector3(0.018f, 0.012f, 0.018f),
                    Plain("fuze", new Color(0.55f, 0.55f, 0.50f)), true);
                Shape(PrimitiveType.Cube, root.transform, new Vector3(0.012f, 0f, 0.012f), new Vector3(0.004f, 0.012f, 0.060f),
                    Plain("fuze", new Color(0.55f, 0.55f, 0.50f)), false);
                break;
            case GrenadeKind.Smoke:
                Shape(PrimitiveType.Cylinder, root.transform, Vector3.zero, new Vector3(0.06f, 0.06f, 0.06f),
                    Plain("smoke", new Color(0.32f, 0.36f, 0.30f)), true);
                Shape(PrimitiveType.Cylinder, root.transform, new Vector3(0f, 0f, 0.02f), new Vector3(0.061f, 0.008f, 0.061f),
                    Plain("white", new Color(0.9f, 0.9f, 0.88f)), true);
                Shape(PrimitiveType.Cylinder, root.transform, new Vector3(0f, 0f, 0.066f), new Vector3(0.020f, 0.008f, 0.020f),
                    Plain("fuze", new Color(0.55f, 0.55f, 0.50f)), true);
                break;
            case GrenadeKind.Molotov:
                Shape(PrimitiveType.Cylinder, root.transform, new Vector3(0f, 0f, -0.035f), new Vector3(0.07f, 0.075f, 0.07f),
                    Plain("glass", new Color(0.25f, 0.4f, 0.2f, 1f)), true);
                Shape(PrimitiveType.Cylinder, root.transform, new Vector3(0f, 0f, 0.065f), new Vector3(0.026f, 0.035f, 0.026f),
                    Plain("glass", new Color(0.25f, 0.4f, 0.2f, 1f)), true);
                Shape(PrimitiveType.Cylinder, root.transform, new Vector3(0f, 0f, 0.11f), new Vector3(0.02f, 0.015f, 0.02f),
                    Plain("rag", new Color(0.75f, 0.68f, 0.55f)), true);
                break;
            default:
                // Unity's capsule primitive is 1 wide and 2 tall. Example: radius 0.027 and length
                // 0.12 give scale (0.054, 0.06, 0.054), which is 0.12 tall.
                Shape(PrimitiveType.Capsule, root.transform, Vector3.zero, new Vector3(d.Radius * 2f, d.Length * 0.5f, d.Radius * 2f),
                    Plain("pip" + kind, d.Pip), true);
                break;
        }
        return root;
    }

    private static void Shape(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat, bool alongZ)
    {
        var o = DroneModel.MeshPrimitive(type, type.ToString(), parent);
        o.transform.localPosition = pos;
        // Tips the primitive's Y axis onto Z, the round's nose axis.
        o.transform.localRotation = alongZ ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
        o.transform.localScale = scale;
        o.GetComponent<Renderer>().sharedMaterial = mat;
    }

    // ---- Dropping, flight and detonation --------------------------------

    public static void Drop(GrenadeKind kind, Vector3 pos, Quaternion rot, Vector3 velocity, Collider ignore)
    {
        // Counted before the barcode check, so a drop from an emptied slot still counts.
        Stats.Drops++;
        if (kind >= GrenadeKind.Custom1)
        {
            // A mod grenade: its crate is spawned by barcode at the configured
            // scale and handed the drone's velocity once it exists.
            string code = BarcodeOf(kind);
            if (string.IsNullOrEmpty(code)) return;   // slot emptied since the menu page was built
            Log.Safe($"Spawning mod grenade {code}", () =>
            {
                // The velocity is applied once the crate has spawned. Only the first rigidbody
                // found in it receives it.
                HelperMethods.SpawnCrate(code, pos, rot, Vector3.one * Settings.S.CustomSpawnScale, true, go =>
                {
                    if (go == null) return;
                    var body = go.GetComponentInChildren<Rigidbody>();
                    if (body != null) body.velocity = velocity;
                }, null);
            });
            return;
        }
        Spawn(kind, pos, rot, velocity, ignore, false);
    }

    // A grenade someone else dropped, replayed here. No collider is ignored.
    public static void SpawnReplica(GrenadeKind kind, Vector3 pos, Quaternion rot, Vector3 velocity)
    {
        // Mod grenades are never replicated here.
        if (kind >= GrenadeKind.Custom1 || !Defs.ContainsKey(kind)) return;
        Log.Safe("Remote drop", () => { Spawn(kind, pos, rot, velocity, null, true); });
    }

    // A remote grenade just went off: remove the nearest replica within 6 m
    // of the spot.
    public static void RemoveReplicaNear(Vector3 pos)
    {
        int best = -1;
        // Only remote replicas strictly closer than 6 m qualify.
        float bestD = 6f;
        for (int i = 0; i < _live.Count; i++)
        {
            var l = _live[i];
            if (!l.Remote || l.Go == null) continue;
            float d = Vector3.Distance(l.Go.transform.position, pos);
            if (d < bestD) { bestD = d; best = i; }
        }
        if (best < 0) return;
        UnityEngine.Object.Destroy(_live[best].Go);
        _live.RemoveAt(best);
    }

    private static void Spawn(GrenadeKind kind, Vector3 pos, Quaternion rot, Vector3 velocity, Collider ignore, bool remote)
    {
        // Throws for a kind with no definition. Both callers only pass built-in kinds, which is
        // also why Defs[l.Kind] in FixedTick holds.
        var d = Defs[kind];
        var root = CreateVisual(kind, null);
        root.name = "BWS " + d.Name;
        root.transform.SetPositionAndRotation(pos, rot);

        // The collider capsule runs along the model's Z axis and spans the
        // round's length.
        var capsule = root.AddComponent<CapsuleCollider>();
        // 2 is the Z axis, the same axis the models and the alongZ shapes lie along.
        capsule.direction = 2;
        capsule.radius = d.Radius * d.ModelScale;
        // The height is never less than the diameter. Example for the VOG-17: radius 0.015 × 0.8 =
        // 0.012 and height 0.16 × 0.8 = 0.128.
        capsule.height = Mathf.Max(capsule.radius * 2f, d.Length * d.ModelScale);
        if (ignore != null) Physics.IgnoreCollision(capsule, ignore);

        var rb = root.AddComponent<Rigidbody>();
        rb.mass = d.Mass * Settings.S.MunitionWeight;
        rb.drag = d.Fins ? 0.04f : 0.02f;
        rb.angularDrag = d.Fins ? 0.6f : 0.08f;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        // Keeps small, fast rounds from passing through thin colliders between steps.
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        // Lets tumbling rounds spin up to 40 rad/s.
        rb.maxAngularVelocity = 40f;
        rb.velocity = velocity;

        // The seed comes from the drop point in millimetres and the kind. A replica spawned at the
        // same spot with the same kind therefore draws the same spin and roll as the sender's
        // round.
        var rng = new System.Random((int)(pos.x * 1000) ^ (int)(pos.z * 1000) ^ (int)kind);
        Vector3 RandUnit() => new((float)rng.NextDouble() * 2 - 1, (float)rng.NextDouble() * 2 - 1, (float)rng.NextDouble() * 2 - 1);
        if (Settings.S.RealisticFall)
        {
            // Finned rounds start with a little spin and let the fins point
            // them; the rest tumble.
            rb.angularVelocity = d.Fins ? RandUnit() * 1.6f
                                        : RandUnit() * UnityEngine.Mathf.Lerp(4f, 9f, (float)rng.NextDouble());
        }
        else
        {
            rb.angularVelocity = d.Fins ? Vector3.zero : RandUnit() * 3f;
        }

        _live.Add(new Live
        {
            Go = root, Rb = rb, Kind = kind, LastVelocity = velocity,
            Remote = remote, Dud = !remote && kind != GrenadeKind.Training && UnityEngine.Random.value < Settings.S.DudChance,
            // Each round is given its own spin direction and rate, so a salvo
            // does not fall in step.
            RollRate = (rng.NextDouble() < 0.5 ? -1f : 1f) * UnityEngine.Mathf.Lerp(0.30f, 0.50f, (float)rng.NextDouble()),
        });
    }

    // Steps every live grenade once per physics tick: flight, clean-up and
    // detonation.
    public static void FixedTick(float dt)
    {
        // Walks the list backwards because entries are removed inside the loop, so a removal never
        // skips the next round.
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            var l = _live[i];
            // Also catches objects destroyed elsewhere, through Unity's null check.
            if (l.Go == null || l.Rb == null) { _live.RemoveAt(i); continue; }
            var d = Defs[l.Kind];
            l.Age += dt;
            var v = l.Rb.velocity;
            // The change in velocity over one tick. In free fall it is only gravity times the
            // step, for example 9.81 × 0.02 ≈ 0.2 m/s, so the 1.2 and 2.5 thresholds mean a real
            // impact.
            float stop = (l.LastVelocity - v).magnitude;
            bool hit = stop > 2.5f;                   // a sharp stop means something is there
            // Changes in the first 0.05 s after release are ignored, so the release itself does
            // not count as touchdown.
            if (stop > 1.2f && l.Age > 0.05f) l.Touched = true;
            l.LastVelocity = v;
            // Still means slower than 0.2 m/s; 0.04 is that speed squared.
            l.StillFor = v.sqrMagnitude < 0.04f ? l.StillFor + dt : 0f;
            if (l.Touched && l.LandedAt < 0f) l.LandedAt = l.Age;      // the fuse counts from first touchdown
            if (l.StillFor > 0.4f && l.LandedAt < 0f)
            {
                // Came to rest without a knock: that counts as landing too.
                l.Touched = true;
                l.LandedAt = l.Age;
            }

            // The fins only steer until the first touch.
            if (!l.Touched) FallAerodynamics(l, d, v, dt);
            // Below −1000 the round has fallen out of the world. Duds are dropped after 60 s and
            // replicas after 40 s.
            if (l.Go.transform.position.y < -1000f || (l.Dud && l.Age > 60f) || (l.Remote && l.Age > 40f))
            {
                UnityEngine.Object.Destroy(l.Go);
                _live.RemoveAt(i);
                continue;
            }
            // Duds and remote throws are scenery: they land and sit where they
            // fell.
            if (l.Dud || l.Remote) continue;
            // Contact fuzes arm only after the arming time.
            bool wasArmed = l.Age >= Settings.S.ArmingTime.Value;

            // Hand grenades go off the fuse time after first touchdown; with no
            // fuse time they behave like the rest. Everything else goes off on
            // contact or once still, or after 30 s so a wedged round does not
            // sit forever.
            bool settled;
            // A fuse time of 0.01 s or less counts as no fuse. The hand fuse ignores the arming
            // time and counts from LandedAt.
            if (d.HandFuze && Settings.S.FuseTime.Value > 0.01f)
                settled = (l.LandedAt >= 0f && l.Age - l.LandedAt >= Settings.S.FuseTime.Value) || l.Age > 30f;
            else
                settled = wasArmed && (hit || l.StillFor > 0.4f || l.Age > 30f);
            if (!settled) continue;

            // The blast point is lifted 5 cm, so the explosion starts just above whatever the
            // round rests on. The object is destroyed and unlisted before Explode runs, so a
            // failing explosion cannot fire again on the next tick.
            var pos = l.Go.transform.position + Vector3.up * 0.05f;
            UnityEngine.Object.Destroy(l.Go);
            _live.RemoveAt(i);
            // −1 means no smoke type for anything but the smoke grenade.
            int smoke = l.Kind == GrenadeKind.Smoke ? (int)Settings.S.SmokeType.Value : -1;
            // Log.Try keeps a failing explosion from stopping the tick.
            Log.Try("Explosion", () => Explosion.Explode(pos, 1f, -1, true, (int)d.Blast, false, smoke));
        }
    }

    // Finned rounds turn their nose (+Z) into the airflow. In arcade mode the
    // round is simply turned toward its direction of travel. In realistic mode
    // a torque swings the nose toward the flow, growing with airspeed
    // squared, while damping that grows with speed keeps the swing from
    // ringing, and the fins add a slow roll about the nose axis.
    private static void FallAerodynamics(Live l, Def d, Vector3 v, float dt)
    {
        float speed = v.magnitude;
        if (!d.Fins) return;
        if (!Settings.S.RealisticFall)
        {
            // Arcade: the round turns into its fall once it has any way on,
            // fast enough to watch, and never spins against that heading.
            if (Settings.S.FinStabilized && speed > 1.4f)
            {
                // speed > 1.4 guarantees a non-zero direction for LookRotation. The current up
                // vector keeps the round's roll.
                var face = Quaternion.LookRotation(v, l.Go.transform.up);
                // 1 − e^(−6·dt) makes the turn rate independent of the step size. At dt 0.02 it
                // closes about 11% of the remaining angle each tick.
                l.Rb.MoveRotation(Quaternion.Slerp(l.Rb.rotation, face, 1f - Mathf.Exp(-6f * dt)));
                l.Rb.angularVelocity *= 0.9f;
            }
            return;
        }
        // Below 0.5 m/s the flow direction v / speed is too noisy to steer by. This also keeps the
        // division away from zero.
        if (!Settings.S.FinStabilized || speed < 0.5f) return;

        var nose = l.Go.transform.forward;
        var flow = v / speed;
        var w = l.Rb.angularVelocity;
        float noseSpin = Vector3.Dot(w, nose);                  // spin about the nose axis
        var crossRate = w - nose * noseSpin;                    // the part that is actually turning it
        // The cross product grows with the sine of the angle between nose and flow. At 10 m/s its
        // factor is 32. ForceMode.Acceleration makes the result independent of mass and inertia.
        var torque = Vector3.Cross(nose, flow) * (0.32f * speed * speed)   // weathercock toward the flow
                     - crossRate * (0.5f + 0.06f * speed);                 // damping, grows with speed
        // Drives the spin about the nose toward RollRate × speed. Example: 0.4 × 10 m/s gives 4
        // rad/s.
        torque += nose * (l.RollRate * speed - noseSpin) * 1.5f; // the slow roll the fins impose
        l.Rb.AddTorque(torque, ForceMode.Acceleration);
    }

    /// <summary>
    /// Removes replicas as well as local rounds.
    /// </summary>
    public static void ClearAll()
    {
        foreach (var l in _live) if (l.Go != null) UnityEngine.Object.Destroy(l.Go);
        _live.Clear();
    }
}
