/*
 * Tracks one burning state for the local player and a list of burning NPCs, spawning fire, spark
 * and smoke particles and dealing damage every half second. TouchFire or Ignite start the player's
 * burn and attach a sound and an orange point light under the chest, which Extinguish destroys.
 * Update must run every frame: it advances the player's burn, which ends when the burn time runs
 * out, when the chest or head is lost, or after enough rolling on the ground. It then walks the
 * NPC list backwards so entries can be removed in place, and Clear resets both.
 */
using MavicDrone.Net;
using UnityEngine;

namespace MavicDrone.FX
{
    // "You're on fire": player ignites an NPC, or flies through an explosion near them.
    internal static class Burning
    {
        public static bool OnFire { get; private set; }

        /// <summary>
        /// _t counts seconds since ignition and _hurt counts down to the next damage tick. _acc and
        /// _smokeAcc keep fractional particle counts between frames, so emission follows time
        /// rather than frame rate.
        /// </summary>
        private static float _t, _hurt, _roll, _acc, _smokeAcc;
        private static AudioSource _sound;
        private static Light _light;
        /// <summary>
        /// Chest pose from the previous frame, used for motion drift and for detecting rolling.
        /// </summary>
        private static Quaternion _lastRot;
        private static Vector3 _lastPos;
        /// <summary>
        /// False until the first frame of a burn has stored a pose, so no speed is measured against
        /// a pose from an earlier burn.
        /// </summary>
        private static bool _haveLast;

        private static float R(float a, float b) => Random.Range(a, b);

        // Approximate distance from a point to the player's body, tested against a capsule
        // spanning Head -> feet.
        public static float DistanceToBody(Vector3 p)
        {
            try
            {
                Transform head = BoneLib.Player.Head;
                // 999 is far beyond any fire radius, so a missing head or a thrown exception never
                // ignites anything.
                if (!head) return 999f;
                Vector3 a = head.position, b = a - Vector3.up * 1.6f;  // feet ~1.6 m below eyes
                // A ground hit replaces the default feet point only when it lies more than 0.4 m
                // below the head.
                if (Physics.Raycast(a, Vector3.down, out RaycastHit hit, 2.2f, ~0, QueryTriggerInteraction.Ignore)
                    && hit.distance > 0.4f) b = hit.point;
                Vector3 ab = b - a;
                // Projects p onto the head-to-feet segment and clamps it to the ends; the 1e-4
                // floor avoids dividing by zero. For example, a point 0.8 m straight below the
                // head on a 1.6 m segment gives t = 0.5.
                float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
                // Subtracts the 0.22 m radius and floors the result at zero, so points inside the
                // capsule report 0.
                return Mathf.Max(0f, Vector3.Distance(p, a + ab * t) - 0.22f);   // capsule radius
            }
            catch { return 999f; }
        }

        public static bool TouchFire(Vector3 p, float radius)
        {
            // Unlike Ignite, this also requires FireEnabled.
            if (OnFire || !Settings.S.BurnPlayer.Value || !Settings.S.FireEnabled.Value) return false;
            if (DistanceToBody(p) > radius) return false;
            Ignite();
            // Returns OnFire, not true, because Ignite still refuses when Rules.HurtPlayers is
            // false.
            return OnFire;
        }

        public static void Ignite()
        {
            if (OnFire || !Settings.S.BurnPlayer.Value || !Rules.HurtPlayers) return;
            OnFire = true;
            // _hurt is not reset here, so the first damage tick falls on whatever countdown the
            // last burn left.
            _t = 0f; _roll = 0f; _haveLast = false;
            try
            {
                Transform chest = BoneLib.Player.Chest;
                if (chest)
                {
                    _sound = FxAssets.PlayAt("SND_Fire", chest.position, Settings.S.ExplosionVolume.Value * 0.8f, 1f, 25f, true, 1.1f);
                    var go = new GameObject("BWS You burning");
                    // Passing false keeps a zero local position, so the light sits exactly at the
                    // chest and follows it.
                    go.transform.SetParent(chest, false);
                    _light = go.AddComponent<Light>();
                    _light.type = LightType.Point;
                    _light.color = new Color(1f, 0.55f, 0.2f);
                    _light.range = 7f;
                    _light.shadows = LightShadows.None;
                }
            }
            catch { }
            Drone.DroneManager.Notify("You're on fire!", "Drop to the ground and roll (Ragdoll mod) to put it out.");
            Log.Msg("Player caught fire.");
        }

        public static void Extinguish(string why)
        {
            if (!OnFire) return;
            OnFire = false;
            if (_sound) Object.Destroy(_sound.gameObject);
            if (_light) Object.Destroy(_light.gameObject);
            _sound = null; _light = null;
            // A null reason ends the burn silently, as Clear and the lost-body case do.
            if (why != null) Drone.DroneManager.Notify("Fire out", why);
        }

        // ---------- NPCs ----------
        sealed class Npc { public Il2CppSLZ.Marrow.AI.AIBrain Ai; public float T, Hurt, Acc; }
        private static readonly System.Collections.Generic.List<Npc> _npcs = new System.Collections.Generic.List<Npc>();

        public static void IgniteNpc(Il2CppSLZ.Marrow.AI.AIBrain ai)
        {
            if (!ai || !Settings.S.BurnNpcs.Value) return;
            // Matches NPCs by native pointer. Igniting one that is already burning caps its timer
            // at 2 s, so one burning for 9 s gets about 10 more seconds.
            foreach (Npc n in _npcs) if (n.Ai && n.Ai.Pointer == ai.Pointer) { n.T = Mathf.Min(n.T, 2f); return; }
            _npcs.Add(new Npc { Ai = ai });
        }

        // ---------- update ----------
        public static void Clear() { Extinguish(null); _npcs.Clear(); }

        public static void Update(float dt)
        {
            if (OnFire) UpdatePlayer(dt);
            for (int i = _npcs.Count - 1; i >= 0; i--)
            {
                Npc n = _npcs[i];
                try
                {
                    // Entries are dropped once the AI is gone or after 12 s of burning.
                    if (!n.Ai || n.T > 12f) { _npcs.RemoveAt(i); continue; }
                    n.T += dt;
                    Vector3 p = n.Ai.transform.position;
                    // Emits 26 particles per second. At dt = 0.016 this adds 0.416 per frame,
                    // giving one particle every two or three frames.
                    n.Acc += 26f * dt;
                    while (n.Acc >= 1f)
                    {
                        n.Acc -= 1f;
                        Vector3 sp = p + Vector3.up * R(0.2f, 1.7f) + Flat(Random.insideUnitSphere) * 0.25f;
                        FxParticles.Emit(FxParticles.Kind.Fire, sp, Vector3.up * R(0.8f, 1.8f), R(0.25f, 0.55f), R(0.35f, 0.6f), Color.white, R(-10, 10));
                        if (Random.value < 0.15f) FxParticles.Emit(FxParticles.Kind.Smoke, sp + Vector3.up * 0.5f, Vector3.up * R(1.5f, 2.5f), R(0.3f, 0.6f), R(5f, 8f), Explosion.SmokeColor(0.35f, 0.7f), R(-8, 8));
                    }
                    n.Hurt -= dt;
                    if (n.Hurt <= 0f)
                    {
                        // Hurt starts at zero, so the first tick lands on the first update and the
                        // rest follow every 0.5 s.
                        n.Hurt = 0.5f;
                        Il2CppSLZ.Marrow.PuppetMasta.SubBehaviourHealth h = n.Ai.behaviour ? n.Ai.behaviour.health : null;
                        if (h != null)
                        {
                            Il2CppSLZ.Marrow.Combat.Attack a = new Il2CppSLZ.Marrow.Combat.Attack();
                            // Each tick deals 5% of max hit points times FireDamage. At 100 HP and
                            // FireDamage 1 that is 5 per tick, or 10 per second.
                            a.damage = Mathf.Max(1f, h.maxHitPoints) * 0.05f * Settings.S.FireDamage.Value;
                            a.attackType = Il2CppSLZ.Marrow.Data.AttackType.Blunt;
                            a.origin = p; a.direction = Vector3.up; a.normal = Vector3.down;
                            h.TakeDamage(0, a);
                        }
                    }
                }
                catch { _npcs.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Drops the vertical part so spawn jitter spreads only sideways.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        private static void UpdatePlayer(float dt)
        {
            _t += dt;
            Transform chest = null, head = null;
            try { chest = BoneLib.Player.Chest; head = BoneLib.Player.Head; } catch { }
            if (!chest || !head) { Extinguish(null); return; }

            // Default feet point is 1.25 m below the chest. Ground found within 1.8 m replaces it
            // with a point 8 cm above the hit.
            Vector3 feet = chest.position + Vector3.down * 1.25f;
            if (Physics.Raycast(chest.position, Vector3.down, out RaycastHit gh, 1.8f, ~0, QueryTriggerInteraction.Ignore))
                feet = gh.point + Vector3.up * 0.08f;
            // The chest appears twice, doubling its chance of being picked as a spawn point.
            var pts = new System.Collections.Generic.List<Vector3>
            {
                chest.position, chest.position,
                head.position + Vector3.down * 0.12f, head.position + Vector3.up * 0.05f,
            };
            // Adds four evenly spaced points from the chest down to the feet, the last being the
            // feet.
            for (int i = 1; i <= 4; i++) pts.Add(Vector3.Lerp(chest.position, feet, i / 4f));
            try
            {
                if (BoneLib.Player.LeftHand) pts.Add(BoneLib.Player.LeftHand.transform.position);
                if (BoneLib.Player.RightHand) pts.Add(BoneLib.Player.RightHand.transform.position);
            }
            catch { }

            // The fire really gives you a good go of it before it peters out.
            float tailOff = Mathf.Clamp01(1.2f - _t / Mathf.Max(5f, Settings.S.BurnTime.Value) * 0.5f);
            // Chest velocity; subtracting 35% of it below makes the flames trail behind movement.
            Vector3 drift = _haveLast ? (chest.position - _lastPos) / Mathf.Max(1e-3f, dt) : Vector3.zero;
            // Up to 85 flames per second, scaled by tailOff. With BurnTime 10, tailOff stays 1
            // until t = 4 and falls to 0.7 at t = 10. BurnTime below 5 is treated as 5 here.
            _acc += 85f * tailOff * dt;
            while (_acc >= 1f)
            {
                _acc -= 1f;
                Vector3 sp = pts[Random.Range(0, pts.Count)] + Random.insideUnitSphere * 0.14f;
                bool big = Random.value < 0.3f;
                float life = big ? R(0.35f, 0.7f) : R(0.22f, 0.5f);
                FxParticles.Emit(FxParticles.Kind.Fire, sp,
                    Vector3.up * R(big ? 1.6f : 0.8f, big ? 2.8f : 1.8f) + FxParticles.Drift * 0.2f - drift * 0.35f,
                    life * Mathf.Lerp(0.6f, 1f, tailOff), R(0.3f, big ? 0.75f : 0.55f), Color.white, R(-12, 12));
                if (Random.value < 0.12f)
                    FxParticles.Emit(FxParticles.Kind.Spark, sp, Vector3.up * R(1.5f, 3.5f) + Random.insideUnitSphere * 0.8f,
                        R(0.012f, 0.025f), R(0.6f, 1.4f), new Color(1f, R(0.5f, 0.7f), 0.2f, 1f), 0f);
            }
            // Three smoke puffs per second rise above the head, and tailOff does not reduce them.
            _smokeAcc += 3f * dt;
            while (_smokeAcc >= 1f)
            {
                _smokeAcc -= 1f;
                FxParticles.Emit(FxParticles.Kind.Smoke, head.position + Vector3.up * 0.3f, Vector3.up * R(1.4f, 2.4f),
                    R(0.3f, 0.55f), R(5f, 8f), Explosion.SmokeColor(0.3f, 0.7f), R(-8, 8));
            }
            if (_sound) _sound.transform.position = chest.position;
            // Perlin noise makes the light flicker between about 0.7 and 1.2 times a base that
            // fades with tailOff.
            if (_light) _light.intensity = 3.2f * tailOff * (0.7f + 0.5f * Mathf.PerlinNoise(_t * 8f, 0.3f));

            _hurt -= dt;
            if (_hurt <= 0f)
            {
                // Every 0.5 s the player loses half of BurnDamage percent of max health. At 100
                // health and BurnDamage 10 that is 5 per tick.
                _hurt = 0.5f;
                try
                {
                    var rig = BoneLib.Player.RigManager;
                    if (rig && rig.health && Rules.HurtPlayers)
                        rig.health.TAKEDAMAGE(Mathf.Max(1f, rig.health.max_Health) * Settings.S.BurnDamage.Value / 100f * 0.5f);
                }
                catch { }
            }

            // Rolling: close to the ground and turning on the spot or moving across it.
            bool grounded = false;
            // Counts as grounded when the chest is within 0.6 m of the ground and the head is less
            // than 0.8 m above it.
            if (Physics.Raycast(chest.position + Vector3.up * 0.05f, Vector3.down, out RaycastHit gnd, 3f, ~0, QueryTriggerInteraction.Ignore))
                grounded = gnd.distance < 0.6f && head.position.y - gnd.point.y < 0.8f;
            float ang = 0f, spd = 0f;
            if (_haveLast) { ang = Quaternion.Angle(_lastRot, chest.rotation) / Mathf.Max(1e-3f, dt); spd = (chest.position - _lastPos).magnitude / Mathf.Max(1e-3f, dt); }
            _lastRot = chest.rotation; _lastPos = chest.position; _haveLast = true;
            // Turning faster than 60°/s or moving faster than 0.8 m/s on the ground builds roll
            // time at full rate, and lying still builds it at a quarter, taking 7.2 s to reach 1.8
            // s. Roll time decays at half rate off the ground.
            if (grounded && (ang > 60f || spd > 0.8f)) _roll += dt;
            else if (grounded) _roll += dt * 0.25f;
            else _roll = Mathf.Max(0f, _roll - dt * 0.5f);
            // Returning here stops a rolled-out burn from also reporting that it burned out.
            if (_roll >= 1.8f) { Extinguish("You rolled the flames out."); return; }

            // Uses the raw BurnTime, while the tail-off divisor is at least 5.
            if (_t >= Settings.S.BurnTime.Value) Extinguish("The flames burned out.");
        }
    }
}
