using System;
using System.Collections.Generic;
using MavicDrone.Settings;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MavicDrone.Drone
{
    /// <summary>
    /// The drone's body. Uses the Mavic 3 model when it is available, and falls back to primitives.
    ///
    /// All lengths are in metres, with the drone's own forward as +Z and up as +Y.
    /// </summary>
    internal sealed class DroneModel
    {
        /// <summary>
        /// Null until Build and after Destroy.
        /// </summary>
        public Transform? Root { get; private set; }

        /// <summary>Where a payload hangs.</summary>
        public Transform? PayloadMount { get; private set; }

        /// <summary>Cosmetic gimbal pitch. Turned opposite the body so the lens stays level.</summary>
        public Transform? GimbalVisual { get; private set; }

        /// <summary>
        /// Rotors and RotorDirs are filled together, so index i in both belongs to the same rotor.
        /// </summary>
        public readonly List<Transform> Rotors = new();
        public readonly List<Renderer> FrontLights = new();
        public readonly List<Renderer> RearLights = new();

        /// <summary>
        /// True when the drone is the Mavic 3 model rather than the box fallback.
        /// </summary>
        public bool IsRealModel { get; private set; }

        /// <summary>Where the drone's camera sits, in body space.</summary>
        public Vector3 CameraMount { get; private set; } = new Vector3(0f, -0.045f, 0.1f);

        /// <summary>Body-space collider, recentred so the drone's pivot is its middle either way.</summary>
        public Vector3 ColliderCenter { get; private set; } = Vector3.zero;
        public Vector3 ColliderSize { get; private set; } = new Vector3(0.42f, 0.1f, 0.36f);
        public readonly List<float> RotorDirs = new();   // visual spin sign, per rotor

        private readonly List<Material> _materials = new();
        /// <summary>
        /// Destroy keeps this, so NeedsRebuild stays false after Destroy until a setting changes.
        /// </summary>
        private string? _builtFor;   // settings that went into the current model, to rebuild when they change

        /// <summary>Rotor hubs of the fallback body.</summary>
        public static readonly Vector3[] RotorPositions =
        {
            new Vector3(-0.17f, 0.035f, 0.14f),
            new Vector3(0.17f, 0.035f, 0.14f),
            new Vector3(-0.15f, 0.035f, -0.13f),
            new Vector3(0.15f, 0.035f, -0.13f),
        };

        /// <summary>Colours for the body setting.</summary>
        public static Color ColorOf(DroneColor c) => c switch
        {
            DroneColor.Black => new Color(0.08f, 0.08f, 0.09f),
            DroneColor.White => new Color(0.88f, 0.88f, 0.86f),
            DroneColor.Olive => new Color(0.33f, 0.37f, 0.22f),
            DroneColor.Tan => new Color(0.62f, 0.55f, 0.4f),
            DroneColor.Red => new Color(0.58f, 0.1f, 0.1f),
            _ => new Color(0.42f, 0.44f, 0.47f),
        };

        /// <summary>
        /// Only body colour and prop guards go into the signature; other settings never trigger a
        /// rebuild.
        /// </summary>
        private static string Signature() => $"{S.BodyColor.Value}|{S.PropGuards.Value}";

        /// <summary>True when a setting has changed since the model was last built.</summary>
        public bool NeedsRebuild => _builtFor != Signature();

        /// <summary>Builds everything under 'parent'. Safe to call again if the settings changed.</summary>
        public void Build(Transform parent)
        {
            // Building again must not stack a second model or leak the previous materials.
            Destroy();
            // This is recorded before building, so a failed real build still counts as built for
            // these settings and the fallback stays.
            _builtFor = Signature();
            Root = new GameObject("Model").transform;
            Root.SetParent(parent, false);

            // The real model keeps its own painted body, so no tint goes under it. The fallback is
            // plain boxes and takes the colour setting as its only colour.
            if (MavicModel.Available)
            {
                // IsRealModel only becomes true once BuildReal has returned.
                try { BuildReal(); IsRealModel = true; return; }
                catch (Exception e)
                {
                    Log.Error("Building the Mavic 3 model failed, using the simple drone.", e);
                    // BuildReal may have left a half-built model behind: clear it before rebuilding.
                    Object.Destroy(Root.gameObject);
                    // A fresh Root is made because Object.Destroy on the old one is deferred.
                    Root = new GameObject("Model").transform;
                    Root.SetParent(parent, false);
                    Rotors.Clear(); RotorDirs.Clear();
                    FrontLights.Clear(); RearLights.Clear();
                    GimbalVisual = null;
                }
            }
            // Reset everything BuildReal may have set, whether from this failed attempt or an
            // earlier real build, since Destroy leaves these properties alone.
            IsRealModel = false;
            CameraMount = new Vector3(0f, -0.045f, 0.1f);
            ColliderCenter = Vector3.zero;
            ColliderSize = new Vector3(0.42f, 0.1f, 0.36f);
            var body = Materials.Lit(ColorOf(S.BodyColor.Value));
            var dark = Materials.Lit(new Color(0.05f, 0.05f, 0.06f));
            var metal = Materials.Lit(new Color(0.12f, 0.12f, 0.13f));
            // Tracked so Destroy frees them.
            _materials.Add(body); _materials.Add(dark); _materials.Add(metal);

            // Fuselage and battery pack.
            Box("Body", Root, new Vector3(0f, 0f, 0f), new Vector3(0.09f, 0.06f, 0.22f), body);
            Box("TopShell", Root, new Vector3(0f, 0.035f, -0.01f), new Vector3(0.075f, 0.02f, 0.17f), body);
            Box("Battery", Root, new Vector3(0f, 0.048f, -0.04f), new Vector3(0.055f, 0.008f, 0.09f), dark);

            // Sensor bar on the nose.
            Box("Sensors", Root, new Vector3(0f, 0.01f, 0.112f), new Vector3(0.06f, 0.025f, 0.005f), dark);

            // Four arms, motors, rotors, skids and status lights.
            for (int i = 0; i < RotorPositions.Length; i++)
            {
                Vector3 p = RotorPositions[i];
                // The arm is centred about halfway to the hub. Its length is |(x, 0.9z)|, so for
                // (-0.17, 0.14) that is about 0.21 m. LookRotation lays its Z along that
                // direction.
                var arm = Box("Arm" + i, Root, new Vector3(p.x * 0.5f, 0.012f, p.z * 0.55f),
                    new Vector3(0.018f, 0.014f, new Vector2(p.x, p.z * 0.9f).magnitude), body);
                arm.localRotation = Quaternion.LookRotation(new Vector3(p.x, 0f, p.z * 0.9f));

                Cylinder("Motor" + i, Root, new Vector3(p.x, 0.02f, p.z), new Vector3(0.026f, 0.012f, 0.026f), dark);

                var rotor = new GameObject("Rotor" + i).transform;
                rotor.SetParent(Root, false);
                rotor.localPosition = p;
                Box("BladeA", rotor, Vector3.zero, new Vector3(0.21f, 0.002f, 0.018f), metal);
                Box("BladeB", rotor, Vector3.zero, new Vector3(0.018f, 0.002f, 0.21f), metal);
                // Each rotor starts 37° further round, so the blades don't look in step.
                rotor.localRotation = Quaternion.Euler(0f, i * 37f, 0f);
                Rotors.Add(rotor);
                // Rotors 0 and 3 spin +1 and rotors 1 and 2 spin -1, so diagonal pairs turn the
                // same way.
                RotorDirs.Add(i % 3 == 0 ? 1f : -1f);

                if (S.PropGuards)
                    Guard(p, 0.12f, dark);

                // Skid foot under the arm end.
                Box("Leg" + i, Root, new Vector3(p.x * 0.55f, -0.04f, p.z * 0.6f), new Vector3(0.008f, 0.05f, 0.008f), dark);

                // Status LED, front and rear.
                var led = Led("Led" + i, Root, new Vector3(p.x, 0.005f, p.z + (p.z > 0 ? 0.015f : -0.015f)));
                (p.z > 0 ? FrontLights : RearLights).Add(led);
            }

            // Gimbal mount block under the gimbal.
            Box("GimbalMount", Root, new Vector3(0f, -0.035f, 0.085f), new Vector3(0.03f, 0.02f, 0.03f), dark);

            PayloadMount = new GameObject("PayloadMount").transform;
            PayloadMount.SetParent(Root, false);
            PayloadMount.localPosition = new Vector3(0f, -0.06f, -0.02f);
        }

        // ------------------------------------------------------------------------
        // The real model
        // ------------------------------------------------------------------------

        /// <summary>Builds the Mavic 3 under Root, along with everything else the rig needs from a model.</summary>
        private void BuildReal()
        {
            var body = MavicModel.BodyMaterial(TintOf(S.BodyColor.Value));
            var glass = MavicModel.GlassMaterial();

            // The gimbal and its camera stay level separately from the body.
            var gimbalTarget = MavicModel.Marker("gimbal_pivot", new Vector3(0f, 0f, +0.10f));
            GimbalVisual = new GameObject("Gimbal").transform;
            GimbalVisual.SetParent(Root, false);
            GimbalVisual.localPosition = gimbalTarget;

            foreach (var part in MavicModel.Parts)
            {
                var mat = part.Material == "glass" ? glass : body;
                if (part.Name.StartsWith("rotor"))
                {
                    // Rotors get a pivot of their own so they can be spun on their own axis. The
                    // mesh is carried along pre-rotated, so its blades end up horizontal again.
                    var pivot = new GameObject(part.Name).transform;
                    pivot.SetParent(Root, false);
                    pivot.localPosition = part.Pivot;
                    Quaternion axis = Quaternion.FromToRotation(
                        Vector3.up, part.Axis.sqrMagnitude > 0.5f ? part.Axis : Vector3.up);
                    pivot.localRotation = axis;
                    var mesh = MeshObject(part.Name + " mesh", pivot, part.Mesh!, mat);
                    // The inverse rotation cancels the pivot's turn, so the mesh keeps the model's
                    // orientation. Spinning the pivot about its local Y then spins it about the
                    // rotor axis.
                    mesh.transform.localRotation = Quaternion.Inverse(axis);
                    Rotors.Add(pivot);
                    // A Spin of zero counts as +1.
                    RotorDirs.Add(part.Spin >= 0f ? 1f : -1f);
                    if (S.PropGuards)
                        Guard(part.Pivot, part.Radius + 0.012f, body);
                    continue;
                }

                var name = part.Name;
                if (name.StartsWith("gimbal"))
                {
                    // Gimbal parts are placed relative to the gimbal pivot, so the
                    // gimbal turns about its own mounting point.
                    MeshObject(name, GimbalVisual, part.Mesh!, mat).transform.localPosition =
                        part.Pivot - gimbalTarget;
                    continue;
                }

                MeshObject(name, Root, part.Mesh!, mat).transform.localPosition = part.Pivot;
            }

            // Status lights just under the motors, front and rear.
            for (int i = 1; i <= 4; i++)
            {
                // A missing motor marker just leaves out that light.
                if (!MavicModel.Markers.TryGetValue("motor" + i, out var m)) continue;
                var led = Led("Led" + i, Root, m + new Vector3(0f, -0.028f, 0f));
                (m.z > 0 ? FrontLights : RearLights).Add(led);
            }

            // The camera hangs just in front of the glass.
            var lens = MavicModel.Marker("lens_front", new Vector3(0f, 0f, +0.14f));
            CameraMount = lens + new Vector3(0f, 0f, 0.012f);

            // Collider from the model's bounds, widened to reach most of the way over the rotors.
            float rotorRadius = 0f, rotorHalfDepth = 0f;
            foreach (var part in MavicModel.Parts)
                if (part.Name.StartsWith("rotor"))
                {
                    // The half-extent reaches the outer edge of the furthest rotor. With a pivot
                    // at x 0.15 and radius 0.1 that is 0.25, and 1.8 × 0.25 gives a width of 0.45,
                    // which is 90% of the 0.5 rotor span. Height is not widened.
                    rotorRadius = Mathf.Max(rotorRadius, Mathf.Abs(part.Pivot.x) + part.Radius);
                    rotorHalfDepth = Mathf.Max(rotorHalfDepth, Mathf.Abs(part.Pivot.z) + part.Radius);
                }
            var lo = MavicModel.BoundsMin;
            var hi = MavicModel.BoundsMax;
            // The pivot stays at the middle even when the model's bounds are off-centre.
            ColliderCenter = (lo + hi) * 0.5f;
            ColliderSize = new Vector3(
                Mathf.Max(hi.x - lo.x, rotorRadius * 1.8f), hi.y - lo.y,
                Mathf.Max(hi.z - lo.z, rotorHalfDepth * 1.8f));

            PayloadMount = new GameObject("PayloadMount").transform;
            PayloadMount.SetParent(Root, false);
            PayloadMount.localPosition = MavicModel.Marker("payload", new Vector3(0f, -0.055f, -0.02f));
        }

        /// <summary>
        /// Tint of the real model's body material for each body colour setting.
        /// </summary>
        private static Color TintOf(DroneColor c) => c switch
        {
            DroneColor.Black => new Color(0.45f, 0.45f, 0.47f),
            DroneColor.White => new Color(1.9f, 1.9f, 1.85f),
            DroneColor.Olive => new Color(0.95f, 1.1f, 0.6f),
            DroneColor.Tan => new Color(1.45f, 1.25f, 0.9f),
            DroneColor.Red => new Color(1.6f, 0.55f, 0.5f),
            _ => Color.white,
        };

        /// <summary>A GameObject wearing one of the model's meshes, under 'parent'.</summary>
        private static GameObject MeshObject(string name, Transform parent, Mesh mesh, Material mat)
        {
            // The mesh and material are assigned shared, not copied here, and are not added to
            // _materials.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        /// <summary>Twelve thin posts arranged as a ring around a rotor.</summary>
        private void Guard(Vector3 center, float radius, Material mat)
        {
            for (int s = 0; s < 12; s++)
            {
                // Posts are 30° apart. Each is one twelfth of the circumference long, so a 0.12 m
                // ring gets posts about 0.063 m long that meet end to end.
                float a = s * Mathf.PI * 2f / 12f;
                var pos = center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                var post = Box("Guard", Root, pos, new Vector3(0.006f, 0.012f, Mathf.PI * 2f * radius / 12f), mat);
                // A Y rotation of -a turns the post's Z axis onto the ring's tangent (-sin a, cos
                // a).
                post.localRotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f);
            }
        }

        /// <summary>
        /// A small glowing block for the front and rear status lights, with a material of its own.
        /// </summary>
        private Renderer Led(string name, Transform parent, Vector3 pos)
        {
            var go = MeshPrimitive(PrimitiveType.Cube, name, parent);
            go.transform.localPosition = pos;
            go.transform.localScale = new Vector3(0.008f, 0.006f, 0.006f);
            // Each LED gets its own material so SetLights can colour it without touching any other
            // renderer.
            var mat = Materials.Overlay(null, Color.black, 2000);   // off until SetLights colours it
            _materials.Add(mat);
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            return r;
        }

        private Transform Box(string name, Transform parent, Vector3 pos, Vector3 size, Material mat)
        {
            var go = MeshPrimitive(PrimitiveType.Cube, name, parent);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go.transform;
        }

        private Transform Cylinder(string name, Transform parent, Vector3 pos, Vector3 size, Material mat)
        {
            var go = MeshPrimitive(PrimitiveType.Cylinder, name, parent);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go.transform;
        }

        /// <summary>Primitives come with colliders, which we never want.</summary>
        internal static GameObject MeshPrimitive(PrimitiveType type, string name, Transform parent)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            var col = go.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>Front LEDs red and rear LEDs green, so the pilot can tell nose from tail.</summary>
        public void SetLights(bool front, float rearLevel)
        {
            var red = new Color(1f, 0.1f, 0.05f, 1f);
            foreach (var r in FrontLights) Materials.SetColor(r.sharedMaterial, front ? red : Color.black);

            // Multiplying scales alpha too, so alpha is set back to 1. A rearLevel of 0.5 gives
            // (0.05, 0.5, 0.1, 1).
            var green = new Color(0.1f, 1f, 0.2f, 1f) * rearLevel;
            green.a = 1f;
            foreach (var r in RearLights) Materials.SetColor(r.sharedMaterial, green);
        }

        public void Destroy()
        {
            // Destroying Root takes every child with it. Materials are separate objects and are
            // freed one by one.
            if (Root != null) Object.Destroy(Root.gameObject);
            foreach (var m in _materials) if (m != null) Object.Destroy(m);
            _materials.Clear();
            Rotors.Clear(); RotorDirs.Clear();
            GimbalVisual = null;
            FrontLights.Clear(); RearLights.Clear();
            Root = null;
            PayloadMount = null;
        }
    }
}
