/*
 * Keeps a static list of practice targets, each a box collider and rigidbody with primitive meshes
 * as children, and reacts to drone blasts. Spawn places them in a ring ahead of the player's head,
 * dropped onto ground found by a raycast. OnBlast checks each live target's distance from the
 * blast against a radius set by its kind and destroys those in reach. Destroying one darkens its
 * parts, lets it tumble and, for trucks, queues delayed secondary explosions. Update fires those
 * when due and, with respawning on, rebuilds destroyed targets, so nothing delayed happens unless
 * Update keeps being called. Clear destroys the objects, while OnLevelChanged only forgets them.
 */
using MelonLoader;
using UnityEngine;
using MavicDrone.Drone;
using S = MavicDrone.Settings.S;

namespace MavicDrone.FX
{
    /// <summary>
    /// Spawns a little practice range around the player: a utility truck, a sandbag infantry dummy, a steel
    /// plate and a supply crate. They are plain physics props (so they look the part), and a drone warhead
    /// that detonates near one of them knocks it over / blows it apart.
    ///
    /// In multiplayer it is host-only (<see cref="Net.Rules.Targets"/>).
    /// </summary>
    internal static class TargetRange
    {
        /// <summary>
        /// Holds live and destroyed targets alike; destroyed ones stay listed until Update rebuilds
        /// them in place, or Clear or OnLevelChanged empties the list.
        /// </summary>
        static readonly System.Collections.Generic.List<Target> _targets = new System.Collections.Generic.List<Target>();
        /// <summary>
        /// Keyed by a short name, so parts sharing a key share one material: both "post" calls on
        /// the plate get the same instance.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Material> _mats = new System.Collections.Generic.Dictionary<string, Material>();

        /// <summary>
        /// Cached material or a fresh one, rebuilt when the cached one was destroyed or its shader is no
        /// longer usable.
        /// </summary>
        static Material Mat(string key, Color c)
        {
            // A destroyed Unity object compares equal to null, so a material lost on a scene
            // change is rebuilt here instead of being handed out dead.
            if (_mats.TryGetValue(key, out var m) && m != null && m.shader != null && m.shader.isSupported)
            {
                return m;
            }

            m = Materials.Lit(c);
            _mats[key] = m;
            return m;
        }

        enum Kind { Truck, Dummy, Plate, Crate }

        public static int Count => _targets.Count;
        /// <summary>
        /// Unlike Count, skips destroyed targets still waiting to respawn.
        /// </summary>
        public static int Alive
        {
            get
            {
                var n = 0;
                foreach (var t in _targets)
                {
                    if (!t.Destroyed)
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        sealed class Target
        {
            public Kind Kind;
            public GameObject Go;
            public Rigidbody Rb;
            public bool Destroyed;
            /// <summary>
            /// Time.time at destruction; Update compares against it for the 20-second respawn
            /// delay.
            /// </summary>
            public float DestroyedAt;
            /// <summary>
            /// Ground hit point and yaw-only rotation from Spawn, reused when the target is
            /// rebuilt.
            /// </summary>
            public Vector3 SpawnPos;
            public Quaternion SpawnRot;
            /// <summary>
            /// Every visual part's renderer, so Destroy can swap all of them to the burnt material
            /// at once.
            /// </summary>
            public readonly System.Collections.Generic.List<Renderer> Renderers = new System.Collections.Generic.List<Renderer>();
        }

        public static void Spawn()
        {
            // Checked before Clear, so a host block leaves any existing targets standing; a
            // missing head, checked after, leaves the range empty.
            if (!Net.Rules.Targets)
            {
                DroneManager.Notify("Blocked by host", "The target range is off in this lobby.");
                return;
            }

            Clear();

            var head = DroneManager.Head;
            if (head == null)
            {
                DroneManager.Notify("Can't spawn targets", "The player isn't loaded yet.");
                return;
            }

            // Flattened view direction. Looking straight up or down leaves almost nothing, so
            // world forward is used instead.
            var f = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            if (f.sqrMagnitude < 0.0001f)
            {
                f = Vector3.forward;
            }

            f.Normalize();
            var center = head.position + f * S.TargetDistance;

            var list = new System.Collections.Generic.List<Kind>();
            for (var i = 0; i < S.TargetCount; i++)
            {
                // With both kinds on, the pattern repeats truck, dummy, dummy, crate. Plates only
                // appear when infantry targets are off; for example with vehicles only it is
                // truck, crate, plate, crate.
                var k = i % 4 == 0 && S.VehicleTargets
                    ? Kind.Truck
                    : (S.InfantryTargets && i % 4 != 3) ? Kind.Dummy : (i % 2 == 0 ? Kind.Plate : Kind.Crate);
                list.Add(k);
            }

            var placed = 0;
            for (var i = 0; i < list.Count; i++)
            {
                // Around the view axis, near the middle, so you can see them all from where you are.
                var ang = (i + Random.Range(-0.3f, 0.3f)) / list.Count * Mathf.PI * 2f;
                // The ring widens with the count: 5 targets land 3 to 8 m from the center. A
                // single target sits on the center itself.
                var rad = list.Count == 1 ? 0f : Random.Range(3f, 4f + list.Count * 0.8f);
                var p = center + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * rad;

                // Casts from 30 m above down 80 m, so ground between 30 m above and 50 m below the
                // ring point is found. Where nothing is hit, that target is skipped and the
                // reported count drops.
                if (!Physics.Raycast(p + Vector3.up * 30f, Vector3.down, out var hit, 80f, ~0, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                // Facing back at the player, like targets on a range.
                var away = Vector3.ProjectOnPlane(head.position - hit.point, Vector3.up).normalized + Random.insideUnitSphere * 0.3f;
                var rot = Quaternion.LookRotation(away, Vector3.up);

                var t = Build(list[i], hit.point, Quaternion.Euler(0f, rot.eulerAngles.y, 0f));
                if (t != null)
                {
                    _targets.Add(t);
                    placed++;
                }
            }

            DroneManager.Notify("Target range", $"{placed} targets about {S.TargetDistance.Value:0} m in front of you.");
            Log.Msg($"Spawned {placed} practice targets.");
        }

        static Target Build(Kind kind, Vector3 ground, Quaternion rot)
        {
            var t = new Target { Kind = kind, SpawnPos = ground, SpawnRot = rot };
            var go = new GameObject("Mavic Target " + kind);
            t.Go = go;

            // The collider is the destructible shell; the visuals are decoration children.
            var col = go.AddComponent<BoxCollider>();

            var rb = go.AddComponent<Rigidbody>();
            // Interpolation smooths the visual motion when a destroyed target tumbles between
            // physics steps.
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            t.Rb = rb;

            switch (kind)
            {
                case Kind.Truck:
                    {
                        var olive = Mat("olive", new Color(0.29f, 0.33f, 0.22f));
                        var tyre = Mat("tyre", new Color(0.05f, 0.05f, 0.05f));
                        var canvas = Mat("canvas", new Color(0.36f, 0.37f, 0.27f));

                        Part(t, PrimitiveType.Cube, new Vector3(0f, 0.95f, -0.6f), new Vector3(2.3f, 0.25f, 4.6f), olive, Vector3.zero);
                        Part(t, PrimitiveType.Cube, new Vector3(0f, 1.75f, -1.2f), new Vector3(2.3f, 1.4f, 3.4f), canvas, Vector3.zero);
                        Part(t, PrimitiveType.Cube, new Vector3(0f, 1.55f, 1.45f), new Vector3(2.2f, 1.5f, 1.6f), olive, Vector3.zero);
                        Part(t, PrimitiveType.Cube, new Vector3(0f, 1.85f, 2.26f), new Vector3(1.9f, 0.6f, 0.04f), Mat("glass", new Color(0.08f, 0.1f, 0.12f)), Vector3.zero);
                        Part(t, PrimitiveType.Cube, new Vector3(1.2f, 0.95f, 0.2f), new Vector3(0.25f, 0.5f, 0.9f), Mat("tank", new Color(0.22f, 0.24f, 0.18f)), Vector3.zero);
                        foreach (var z in new[] { 1.4f, -1.3f, -2.4f })
                        {
                            foreach (var x in new[] { -1.05f, 1.05f })
                            {
                                Part(t, PrimitiveType.Cylinder, new Vector3(x, 0.5f, z), new Vector3(1.0f, 0.15f, 1.0f), tyre, new Vector3(0f, 0f, 90f));
                            }
                        }

                        col.center = new Vector3(0f, 1.3f, -0.3f);
                        col.size = new Vector3(2.4f, 2.4f, 5.4f);
                        rb.mass = 4000f;
                        break;
                    }

                case Kind.Dummy:
                    {
                        var sand = Mat("dummy", new Color(0.55f, 0.48f, 0.35f));
                        var gear = Mat("gear", new Color(0.27f, 0.3f, 0.22f));
                        Part(t, PrimitiveType.Capsule, new Vector3(0f, 0.9f, 0f), new Vector3(0.42f, 0.9f, 0.3f), gear, Vector3.zero);
                        Part(t, PrimitiveType.Sphere, new Vector3(0f, 1.72f, 0f), new Vector3(0.24f, 0.26f, 0.26f), sand, Vector3.zero);
                        Part(t, PrimitiveType.Sphere, new Vector3(0f, 1.8f, 0f), new Vector3(0.27f, 0.16f, 0.29f), gear, Vector3.zero);

                        col.center = new Vector3(0f, 0.92f, 0f);
                        col.size = new Vector3(0.5f, 1.84f, 0.35f);
                        rb.mass = 70f;
                        // Keeps the dummy standing when bumped; Destroy removes the constraint so
                        // it can fall.
                        rb.constraints = RigidbodyConstraints.FreezeRotation;
                        break;
                    }

                case Kind.Plate:
                    {
                        var steel = Mat("steel", new Color(0.45f, 0.46f, 0.48f));
                        Part(t, PrimitiveType.Cube, new Vector3(0f, 0.5f, 0f), new Vector3(0.08f, 1.0f, 0.08f), Mat("post", new Color(0.3f, 0.22f, 0.14f)), Vector3.zero);
                        Part(t, PrimitiveType.Cube, new Vector3(0f, 1.25f, 0f), new Vector3(0.6f, 0.6f, 0.03f), steel, Vector3.zero);
                        Part(t, PrimitiveType.Cylinder, new Vector3(0f, 1.25f, 0.018f), new Vector3(0.22f, 0.002f, 0.22f), Mat("red", new Color(0.7f, 0.12f, 0.1f)), new Vector3(90f, 0f, 0f));
                        Part(t, PrimitiveType.Cube, new Vector3(0f, 0.02f, 0f), new Vector3(0.6f, 0.04f, 0.6f), Mat("post", new Color(0.3f, 0.22f, 0.14f)), Vector3.zero);

                        col.center = new Vector3(0f, 0.78f, 0f);
                        col.size = new Vector3(0.6f, 1.56f, 0.6f);
                        rb.mass = 25f;
                        break;
                    }

                default:
                    {
                        var wood = Mat("crate", new Color(0.42f, 0.33f, 0.2f));
                        Part(t, PrimitiveType.Cube, new Vector3(0f, 0.4f, 0f), new Vector3(1.1f, 0.8f, 0.8f), wood, Vector3.zero);
                        Part(t, PrimitiveType.Cube, new Vector3(0f, 0.4f, 0.401f), new Vector3(0.9f, 0.12f, 0.01f), Mat("crate_band", new Color(0.25f, 0.2f, 0.12f)), Vector3.zero);
                        col.center = new Vector3(0f, 0.4f, 0f);
                        col.size = new Vector3(1.1f, 0.8f, 0.8f);
                        rb.mass = 45f;
                        break;
                    }
            }

            // Placed 2 cm above the hit point so the box starts just clear of the ground surface
            // instead of sunk into it.
            go.transform.SetPositionAndRotation(ground + Vector3.up * 0.02f, rot);
            return t;
        }

        static void Part(Target t, PrimitiveType type, Vector3 pos, Vector3 scale, Material mat, Vector3 euler)
        {
            // Each part is parented under the target so it moves, tumbles and is destroyed with
            // it.
            var o = DroneModel.MeshPrimitive(type, type.ToString(), t.Go.transform);
            o.transform.localPosition = pos;
            o.transform.localRotation = Quaternion.Euler(euler);
            o.transform.localScale = scale;
            var r = o.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            t.Renderers.Add(r);
        }

        /// <summary>Called for any drone warhead that detonates: bowls over whatever it's near.</summary>
        public static void OnBlast(Vector3 pos, float heavy, float radius, int blastKind)
        {
            if (_targets.Count == 0)
            {
                return;
            }

            // The blast kind picks both the profile, used for its damage value below, and whether
            // the truck radius gets the larger factor.
            var ep = ExplosionProfile.Get(blastKind);
            var early = blastKind == (int)ExplosionKind.M433_HEDP;

            var hits = 0;
            string what = null;
            foreach (var t in _targets)
            {
                if (t.Destroyed || t.Go == null)
                {
                    continue;
                }

                var d = Vector3.Distance(pos, ClosestPoint(t, pos));

                // Reach in metres from the blast to the nearest point on the target's box. For
                // heavy 2, a truck is hit within 1.2 m, or 1.5 m for the M433 HEDP kind; a dummy
                // within 1.6 m and a crate within 1 m.
                var kill = t.Kind switch
                {
                    Kind.Truck => heavy * (early ? 0.45f : 0.3f) + 0.6f,
                    Kind.Dummy => heavy * 0.8f,
                    Kind.Plate => heavy * 0.6f,
                    _ => heavy * 0.5f,
                };
                // A low-damage profile gets a fixed 0.5 m reach on trucks, whatever heavy is.
                if (ep.Damage <= 0.35f && t.Kind == Kind.Truck)
                {
                    // A flashbang/stun has no business on a truck.
                    kill = 0.5f;
                }

                if (d > kill)
                {
                    continue;
                }

                // A single blast can destroy several targets; what keeps the name of the last one,
                // used only when exactly one is hit.
                Destroy(t);
                hits++;
                what = Name(t.Kind);
            }

            if (hits == 0)
            {
                return;
            }

            Stats.TargetsDestroyed += hits;
            if (S.HitMarkers)
            {
                DroneManager.Current?.Say(hits == 1 ? "TARGET DESTROYED: " + what : $"{hits} TARGETS DESTROYED", 2.5f);
            }
        }

        static string Name(Kind k)
        {
            return k switch { Kind.Truck => "TRUCK", Kind.Dummy => "INFANTRY", Kind.Plate => "STEEL PLATE", _ => "SUPPLY CRATE" };
        }

        static Vector3 ClosestPoint(Target t, Vector3 p)
        {
            var box = t.Go.GetComponent<BoxCollider>();
            // BoxCollider.ClosestPoint returns the query point itself when it lies inside the box,
            // so a blast inside a target measures zero.
            return box != null ? box.ClosestPoint(p) : t.Go.transform.position;
        }

        static void Destroy(Target t)
        {
            t.Destroyed = true;
            t.DestroyedAt = Time.time;
            // The shared burnt material goes on every part, so a destroyed target reads as dead at
            // a glance.
            var burnt = Mat("burnt", new Color(0.07f, 0.065f, 0.06f));
            foreach (var r in t.Renderers)
            {
                if (r != null)
                {
                    r.sharedMaterial = burnt;
                }
            }

            if (t.Rb != null)
            {
                // Free to tumble now.
                t.Rb.constraints = RigidbodyConstraints.None;
                // The impulse is scaled by mass, so a 4000 kg truck gets a push in proportion to
                // its weight rather than barely moving.
                t.Rb.AddTorque(Random.insideUnitSphere * t.Rb.mass * 2f, ForceMode.Impulse);
            }

            if (t.Kind == Kind.Truck)
            {
                // Vehicles pop and burn, which sells the kill.
                _pending.Add(new Pending { At = Time.time + Random.Range(0.5f, 1.8f), Pos = t.Go.transform.TransformPoint(new Vector3(1.2f, 1f, 0.2f)), Kind = (int)ExplosionKind.Fuel_Tank });
                if (Random.value < 0.5f)
                {
                    _pending.Add(new Pending { At = Time.time + Random.Range(2.5f, 5f), Pos = t.Go.transform.TransformPoint(new Vector3(0f, 1.5f, -1.2f)), Kind = (int)ExplosionKind.Ammo_Cookoff });
                }
            }
        }

        /// <summary>
        /// Delayed secondary explosions, drained by Update once their time comes.
        /// </summary>
        static readonly System.Collections.Generic.List<Pending> _pending = new System.Collections.Generic.List<Pending>();

        sealed class Pending
        {
            public float At;
            public Vector3 Pos;
            public int Kind;
        }

        public static void Update()
        {
            // Walks backwards so RemoveAt doesn't shift unvisited entries and skip one.
            for (var i = _pending.Count - 1; i >= 0; i--)
            {
                var p = _pending[i];
                if (Time.time < p.At)
                {
                    continue;
                }

                // Removed before exploding, so a throwing Explode can't make the same entry fire
                // again on the next call.
                _pending.RemoveAt(i);
                Log.Try("Target secondary explosion", () =>
                {
                    // The third argument is 1 for a fuel tank and -1 for anything else.
                    Explosion.Explode(p.Pos, 1f, p.Kind == (int)ExplosionKind.Fuel_Tank ? 1 : -1, true, p.Kind, false, -1);
                });
            }

            if (!S.TargetsRespawn)
            {
                return;
            }

            for (var i = 0; i < _targets.Count; i++)
            {
                var t = _targets[i];
                // Only targets destroyed at least 20 s ago are rebuilt; a fresh Build is not
                // destroyed, so it waits for the next blast.
                if (!t.Destroyed || Time.time - t.DestroyedAt < 20f)
                {
                    continue;
                }

                if (t.Go != null)
                {
                    UnityEngine.Object.Destroy(t.Go);
                }

                // Rebuilt at the stored spawn pose rather than where the wreck came to rest.
                _targets[i] = Build(t.Kind, t.SpawnPos, t.SpawnRot) ?? t;
            }
        }

        public static void Clear()
        {
            foreach (var t in _targets)
            {
                if (t.Go != null)
                {
                    UnityEngine.Object.Destroy(t.Go);
                }
            }

            _targets.Clear();
            // Dropping pending explosions too stops truck secondaries from going off after the
            // range is gone.
            _pending.Clear();
        }

        // A map change destroyed the GameObjects already; just forget them so nothing references dead
        // managed objects.
        public static void OnLevelChanged()
        {
            _targets.Clear();
            _pending.Clear();
        }

    }
}
