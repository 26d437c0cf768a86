/*
 * Spawns explosions from start to finish. Explode picks an effect profile and, when it is the
 * local authority, sends the blast to peers. It then plays visuals, sound, scorch, camera shake,
 * damage, shrapnel, fires, smoke and burning. Effects that outlast the call are ITicker objects in
 * a shared list; Update advances them every frame and drops and kills any whose Tick returns false
 * or throws. Only the authority damages NPCs and props, while every client hurts only its own
 * player. Previews reuse Explode in a harmless, unsent mode behind a 0.7 s cooldown, and
 * OnLevelChanged drops every live effect.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using MavicDrone.Drone;
using MavicDrone.Net;
using MavicDrone.Settings;

namespace MavicDrone.FX
{
    /// <summary>
    /// All state lives in static fields, so there is one shared set of live effects. The Physics
    /// and GameObject calls throughout need Unity's main thread.
    /// </summary>
    internal static class Explosion
    {
        /// <summary>
        /// Contract for effects that run over several frames. Tick advances by dt seconds and
        /// returns false when the effect is finished. Kill then releases any scene objects the
        /// effect created. Update calls Kill once when it removes a ticker, and OnLevelChanged
        /// calls it on every live one.
        /// </summary>
        private interface ITicker
        {
            bool Tick(float dt);
            void Kill();
        }

        /// <summary>
        /// Effects ticked every frame. Explode and Visuals add here directly. Code in this file
        /// that runs inside a Tick uses Add instead, which goes through _pendingTickers.
        /// </summary>
        private static readonly List<ITicker> _tickers = new List<ITicker>();
        /// <summary>
        /// Scorch decal material, built by Scorch on first use and then reused for every mark.
        /// </summary>
        private static Material _scorchMat;
        /// <summary>
        /// Kind of a preview asked for during the cooldown, or -1 when none is waiting. Update
        /// replays it once the cooldown has passed.
        /// </summary>
        private static int _previewPending = -1;
        /// <summary>
        /// Unscaled time before which a new preview is deferred. It is set 0.7 s ahead each time a
        /// preview actually fires.
        /// </summary>
        private static float _previewReady;
        /// <summary>
        /// Tickers created while Update is walking _tickers. They are appended after the sweep, so
        /// each first ticks on the following frame.
        /// </summary>
        private static readonly List<ITicker> _pendingTickers = new List<ITicker>();

        public static void Update(float dt)
        {
            // Walks backwards so that RemoveAt(i) only shifts entries already visited, and no
            // ticker is skipped.
            for (int i = _tickers.Count - 1; i >= 0; i--)
            {
                bool keep;
                // A Tick that throws counts as finished, so a broken effect is removed rather than
                // failing again every frame.
                try { keep = _tickers[i].Tick(dt); } catch { keep = false; }
                if (!keep)
                {
                    try { _tickers[i].Kill(); } catch { }
                    _tickers.RemoveAt(i);
                }
            }
            // Appended only after the sweep, so nothing spawned during a Tick changes the list
            // while it is being walked.
            if (_pendingTickers.Count > 0) { _tickers.AddRange(_pendingTickers); _pendingTickers.Clear(); }
            FxParticles.Update(dt);
            Burning.Update(dt);
            // Replays a deferred preview. Preview clears _previewPending before anything else, so
            // each parked request runs once.
            if (_previewPending >= 0 && Time.unscaledTime >= _previewReady) Preview(_previewPending);
        }

        /// <summary>
        /// Kills every live ticker so that its lights, audio and other objects are destroyed. It
        /// then forgets the pending tickers, the fire registry used by spread checks, and the
        /// burning state.
        /// </summary>
        public static void OnLevelChanged()
        {
            foreach (var t in _tickers) { try { t.Kill(); } catch { } }
            _tickers.Clear();
            _pendingTickers.Clear();
            GroundFire.ClearAll();
            Burning.Clear();
        }

        // ============================================================ entry

        private static float R(float a, float b) { return UnityEngine.Random.Range(a, b); }
        /// <summary>
        /// Horizontal unit direction of v. A nearly vertical v falls back to world forward, so
        /// callers never get a zero vector.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward; }

        /// <summary>
        /// For kind, fires and smoke, -1 means take the value from settings or roll it. authority
        /// marks a blast set off here: only then is it sent to peers, downgraded when big blasts
        /// are off, and allowed to damage NPCs and props. preview also makes the blast harmless and
        /// keeps it out of stats.
        /// </summary>
        public static void Explode(Vector3 pos, float scale = 1f, int fires = -1, bool authority = true,
            int kind = -1, bool preview = false, int smoke = -1)
        {
            if (kind < 0) kind = (int)S.ExplosionType.Value;
            // The host can switch the "big" explosions off for the whole lobby.
            if (authority && !preview && !Rules.BigExplosions && IsBig(kind)) kind = (int)ExplosionKind.TNT_Block;
            // Profile values act as multipliers on the settings. Size scales visuals and sound,
            // Radius and Damage the hurt zone, Loud the sound and the camera shake.
            var P = ExplosionProfile.Get(kind);
            if (fires < 0)
            {
                // Only some blasts start a fire; the profile can set its own chance.
                float chance = P.FireChance >= 0f ? P.FireChance : S.FireChance.Value;
                // One roll decides whether a fire starts, and a second picks two fires or one at
                // even odds. Example: chance 0.3 gives no fire 70 % of the time, one fire 15 % and
                // two fires 15 %.
                fires = UnityEngine.Random.value < chance ? (UnityEngine.Random.value < 0.5f ? 2 : 1) : 0;
            }
            if (!preview) Stats.Explosions++;
            // Sent before FireEnabled is applied, so peers get the rolled fire count and each
            // applies its own fire setting. A smoke of -1 goes out as 255, which the receiving
            // call maps back to -1 just below.
            if (authority && !preview) MavicNet.SendExplode(pos, kind, fires, smoke < 0 ? 255 : smoke);
            if (!S.FireEnabled.Value) fires = 0;
            if (smoke == 255) smoke = -1; // 255 means "the drone blast's own smoke look"

            // D is the blast scale used for damage, force and fire size. Q also includes the
            // profile's Size and drives visuals and sound. Example: scale 1, size setting 1.5 and
            // P.Size 2 give D 1.5 and Q 3. The 0.1 floor keeps later radii and square roots
            // positive.
            float D = Mathf.Max(0.1f, scale * S.ExplosionSize.Value);
            float Q = D * P.Size;
            // bombs that carry a fireball get one; everything else keeps its own flash
            bool drop = P.Video || (IsDropMunition(kind) && S.DropBlast.Value == DropBlastLook.FireballAndDust);
            // Drop munitions with the fireball look borrow the Fireball_Dust_Cloud profile for
            // visuals only; damage, sound and fires still use P. Their visual scale is D times
            // P.Size×1.6 held to 0.6–1.6, so a P.Size of 0.5 draws at 0.8 D.
            ExplosionProfile vis = drop && !P.Video ? ExplosionProfile.Get((int)ExplosionKind.Fireball_Dust_Cloud) : P;
            float vS = drop && !P.Video ? D * Mathf.Clamp(P.Size * 1.6f, 0.6f, 1.6f) : Q;
            float amount = S.SmokeAmount.Value;
            // Ambient level just above the blast. It is passed on to scale the smoke, dust and
            // debris colours.
            float amb = FxParticles.AmbientAt(pos + Vector3.up * 0.5f);
            // Looks for ground from 0.3 m above the blast down to 3Q. Without a hit, ground
            // effects use the blast point and world up.
            bool grounded = Physics.Raycast(pos + Vector3.up * 0.3f, Vector3.down, out var ground,
                3f * Q, ~0, QueryTriggerInteraction.Ignore);
            Vector3 gp = grounded ? ground.point : pos;
            Vector3 gn = grounded ? ground.normal : Vector3.up;
            // harmless skips ApplyDamage, the drone and target-range blast calls, and
            // Burning.TouchFire. Shrapnel still flies, but FragImpacts then deals no damage.
            bool harmless = preview || P.Harmless;

            try
            {
                // The fireball look draws the borrowed profile's regular visuals and adds a
                // FireballDustFx ticker for the timed fireball and billows.
                if (drop) { Visuals(pos, gp, gn, grounded, vS, amount, amb, vis, harmless); _tickers.Add(new FireballDustFx(pos, grounded ? gp : pos, gn, vS, amb, amount)); }
                else Visuals(pos, gp, gn, grounded, Q, amount, amb, P, harmless);
            }
            catch (Exception e) { Log.Warn("Explosion effects: " + e.Message); }
            // Each stage sits in its own try, so an exception in sound or visuals does not stop
            // the damage that follows.
            try { ExplosionSound(pos, Q, P); } catch (Exception e) { Log.Warn("Explosion sound: " + e.Message); }

            // A scorch mark is left only by flashing blasts that went off within 1.5Q of the
            // ground hit.
            if (grounded && S.ScorchMarks.Value && P.Flash > 0f && (pos - gp).magnitude < 1.5f * Q) Scorch(gp, gn, Q);
            try { ShakeFeed(pos, Q, P); } catch { }

            if (!harmless)
            {
                // D is passed on rather than Q, so damage reach follows the profile's Radius
                // rather than its visual Size.
                try { ApplyDamage(pos, D, authority, P); } catch (Exception e) { Log.Warn("Explosion damage: " + e.Message); }
            }
            // Runs even when harmless, so shrapnel streaks and impact puffs still show; the damage
            // is skipped inside FragImpacts.
            try { Shrapnel(pos, gn, D, authority, P, harmless); } catch (Exception e) { Log.Warn("Shrapnel: " + e.Message); }
            if (!harmless)
            {
                try
                {
                    // These are the same lethal and outer radii that ApplyDamage works out.
                    // Example: LethalRadius 3, DamageRadius 8, P.Radius 1 and D 4 give lethal 6
                    // and blast 16. The outer radius is always at least 0.5 m past the lethal one.
                    float lethal = S.LethalRadius.Value * P.Radius * Mathf.Sqrt(D);
                    float blast = Mathf.Max(lethal + 0.5f, S.DamageRadius.Value * P.Radius * Mathf.Sqrt(D));
                    DroneManager.Current?.OnBlast(pos, lethal, blast);
                    TargetRange.OnBlast(pos, lethal, blast, kind);
                }
                catch (Exception e) { Log.Warn("Blast on drone: " + e.Message); }
            }

            if (fires > 0)
            {
                // The main fire sits on the ground hit when there is one, with size factor 1,
                // scale D × FireSize and the full FireDuration.
                Vector3 at = grounded ? gp : pos;
                float fs = P.FireSize;
                _tickers.Add(new GroundFire(at, gn, D * fs, S.FireDuration.Value, 1f));
                if (fires > 1)
                {
                    // The second fire is thrown 0.8–1.6Q away across the ground plane and dropped
                    // onto whatever lies beneath. It gets 55 % size and 40–80 % of the duration,
                    // and it is skipped if the downward ray finds nothing.
                    Vector3 off = Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, gn).normalized * R(0.8f, 1.6f) * Q;
                    if (Physics.Raycast(at + off + gn * 0.5f, -gn, out var g2, 1.5f + Q, ~0, QueryTriggerInteraction.Ignore))
                        _tickers.Add(new GroundFire(g2.point, g2.normal, D * fs, S.FireDuration.Value * R(0.4f, 0.8f), 0.55f));
                }
            }
            // Profiles with Secondary pops schedule that many small follow-up bangs between 0.25
            // and 5 s after the blast.
            if (P.Secondary > 0) _tickers.Add(new SecondaryPops(pos, Q, P.Secondary, amb));
            if (P.SmokeTime > 0f)
            {
                // A smoke index from the caller takes priority over the smoke type setting. The
                // look's Duration scales the SmokeDuration setting.
                var look = SmokeProfile.Get(smoke >= 0 ? smoke : (int)S.SmokeType.Value);
                _tickers.Add(new SmokeScreen(grounded ? gp : pos, gn, S.SmokeDuration.Value * look.Duration, amb, look));
            }

            if (!harmless)
            {
                // Very fiery profiles call Burning.TouchFire with a 2.6Q radius: those with 8 or
                // more fireballs, white trails, or FireChance 0.9 and up. Otherwise a blast that
                // made fire does so with a 1.3Q radius 70 % of the time.
                if (P.Fireballs >= 8 || P.WhiteTrails || P.FireChance >= 0.9f) Burning.TouchFire(pos, 2.6f * Q);
                else if (fires > 0 && UnityEngine.Random.value < 0.7f) Burning.TouchFire(pos, 1.3f * Q);
            }
        }

        /// <summary>
        /// Sets off one harmless, unsent blast of the given kind where the drone aims or in front
        /// of the player. It is refused when host rules forbid previews or big blasts. A request
        /// within 0.7 s of the last one is parked and replayed from Update, and only the latest
        /// parked kind is kept.
        /// </summary>
        public static void Preview(int kind = -1)
        {
            if (kind < 0) kind = (int)S.ExplosionType.Value;
            // Cleared first, so a replayed request that is refused below is not replayed again.
            _previewPending = -1;
            if (!PreviewAllowed()) return;
            if (!Rules.BigExplosions && IsBig(kind))
            {
                DroneManager.Notify("Blocked by host", "Big explosions are off in this lobby.");
                return;
            }
            if (Time.unscaledTime < _previewReady) { _previewPending = kind; return; }
            _previewReady = Time.unscaledTime + 0.7f;
            Vector3 target;
            var rig = DroneManager.Current;
            // While piloting, the drone aims up to 400 m. The blast point is moved 0.25 m off the
            // hit surface along its normal.
            if (DroneManager.Piloting && rig != null && rig.AimPoint(400f, out var hit))
                target = hit.point + hit.normal * 0.25f;
            else if (!InFrontOfPlayer(S.PreviewDistance, out target)) return;
            // The non-authority, preview call is not sent to peers, not counted in stats, and
            // cannot harm anything. Fires are forced to zero, as they burn for real.
            Explode(target, 1f, 0, authority: false, kind: kind, preview: true);
            string name = ExplosionProfile.Get(kind).Name;
            rig?.Say("PREVIEW: " + name.ToUpperInvariant(), 2f);
            DroneManager.Notify("Explosion preview", name);
        }

        /// <summary>
        /// Kinds outside the profile table count as not big. Example: Size 1.2 with Damage 1.5 is
        /// big, because either value at 1.4 or above is enough.
        /// </summary>
        public static bool IsBig(int kind)
        {
            if (kind >= ExplosionProfile.All.Length || kind < 0) return false;
            var p = ExplosionProfile.Get(kind);
            return p.Size >= 1.4f || p.Damage >= 1.4f;
        }

        /// <summary>Smoke only: big smoke, no fireball.</summary>
        public static void PreviewSmoke(int smokeKind = -1)
        {
            // Unlike Preview, this has no cooldown and no big-explosion check. It sets off a
            // harmless Smoke_Grenade with smokeKind as the smoke index, so SmokeScreen uses that
            // look.
            if (smokeKind < 0) smokeKind = (int)S.SmokeType.Value;
            if (!PreviewAllowed()) return;
            Vector3 target;
            var rig = DroneManager.Current;
            if (DroneManager.Piloting && rig != null && rig.AimPoint(400f, out var hit))
                target = hit.point + hit.normal * 0.1f;
            else if (!InFrontOfPlayer(S.PreviewDistance, out target)) return;
            Explode(target, 1f, 0, false, (int)ExplosionKind.Smoke_Grenade, true, smokeKind);
            DroneManager.Notify("Smoke preview", SmokeProfile.Get(smokeKind).Name);
        }

        public static void PreviewSmokeLook()
        {
            // Goes through Preview, so its cooldown and host checks apply, then names the current
            // smoke look.
            Preview((int)ExplosionKind.VOG25_Grenade);
            DroneManager.Notify("Smoke look", SmokeLook.Def.Name + " - " + SmokeLook.Def.Info);
        }

        /// <summary>
        /// Checks the host rules in order: first whether previews are enabled, then whether this
        /// player may fly the drone. Each refusal tells the player why.
        /// </summary>
        private static bool PreviewAllowed()
        {
            if (!Rules.Previews)
            {
                DroneManager.Current?.Say("PREVIEWS ARE OFF (HOST)", 2f);
                DroneManager.Notify("Previews off", "The Fusion host has turned explosion previews off.");
                return false;
            }
            if (!Rules.CanFlyMavic)
            {
                DroneManager.Notify("Not allowed", "The Fusion host hasn't made you a drone pilot.");
                return false;
            }
            return true;
        }

        /// <summary>A surface in front of the player, wherever they're looking. The pedestrian version of an aim point.</summary>
        public static bool InFrontOfPlayer(float dist, out Vector3 target)
        {
            // Zero is only the value left behind for the false return when there is no head.
            target = Vector3.zero;
            var head = DroneManager.Head;
            if (head == null) return false;
            // Forward is flattened to the horizontal. Looking straight up or down falls back to
            // world forward.
            Vector3 fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
            fwd.Normalize();
            var eye = head.position;
            target = eye + fwd * dist;
            // A wall closer than the full distance pulls the point back to 0.6 m in front of it. A
            // hit within 2 m of the eye is ignored, and the point stays at the full distance.
            if (Physics.Raycast(eye, fwd, out var h, dist, ~0, QueryTriggerInteraction.Ignore) && h.distance > 2f)
                target = h.point - fwd * 0.6f;
            // Drop it onto whatever is underneath so it lands on a floor rather than hanging in the air.
            if (Physics.Raycast(target + Vector3.up * 2f, Vector3.down, out var down, 40f, ~0, QueryTriggerInteraction.Ignore))
                target = down.point + Vector3.up * 0.25f;
            // Returns true whenever a head exists, even when neither ray hits anything.
            return true;
        }

        /// <summary>
        /// Also clears particles already in flight, which OnLevelChanged leaves alone.
        /// </summary>
        public static void ClearEffects()
        {
            OnLevelChanged();
            FxParticles.ClearAll();
        }

        // ================================================================ visuals

        private static void Visuals(Vector3 pos, Vector3 gp, Vector3 gn, bool grounded, float S, float amount, float amb,
            ExplosionProfile P, bool harmless)
        {
            // The parameter S hides the settings class, so settings here are reached as
            // MavicDrone.Settings.S. Speeds scale with sq = √S while sizes scale with S, so a
            // blast four times as big throws particles twice as fast.
            float sq = Mathf.Sqrt(S);

            // flash
            if (P.Flash > 0f)
            {
                // Two flash sprites sized by √Flash, plus a point light that fades out over 0.6 s.
                for (int i = 0; i < 2; i++)
                    FxParticles.Emit(FxParticles.Kind.Flash, pos + UnityEngine.Random.insideUnitSphere * 0.2f * S,
                        Vector3.zero, R(2.4f, 3.4f) * S * Mathf.Sqrt(P.Flash), R(0.06f, 0.1f), new Color(1.0f, 0.9f, 0.7f, 1f));
                _tickers.Add(new FlashLight(pos, S * P.Flash));
            }

            // fireball
            for (int i = 0; i < P.Fireballs; i++)
            {
                // Each velocity is a random spread plus a push along the ground normal, so
                // fireballs rise off the surface. Size is divided by 0.7 × P.Size once that
                // exceeds 1, because S already carries P.Size; big profiles therefore grow their
                // fireballs less than linearly.
                Vector3 v = UnityEngine.Random.insideUnitSphere * R(2f, 5f) * sq + gn * R(1f, 3f);
                FxParticles.Emit(FxParticles.Kind.Fireball, pos + UnityEngine.Random.insideUnitSphere * 0.35f * S, v,
                    R(1.5f, 2.6f) * S * P.FireballSize / Mathf.Max(1f, P.Size * 0.7f),
                    R(0.9f, 1.6f) * Mathf.Sqrt(P.FireballSize), new Color(1f, 1f, 1f, 1f), R(-30f, 30f));
            }

            // sparks
            for (int i = 0; i < P.Sparks; i++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                // Sparks are forced upward: y becomes |y| × 0.8 + 0.1, so none head into the
                // ground. Their speed grows with √S but stops growing at 1.6×, reached at S 2.56.
                dir.y = Mathf.Abs(dir.y) * 0.8f + 0.1f;
                var col = P.WhiteTrails ? new Color(1f, 1f, 0.92f, 1f) : new Color(1f, R(0.6f, 0.85f), 0.35f, 1f);
                FxParticles.Emit(FxParticles.Kind.Spark, pos, dir.normalized * R(10f, 38f) * Mathf.Min(1.6f, sq),
                    R(0.035f, 0.07f), R(0.2f, 0.8f) * (P.WhiteTrails ? 2f : 1f), col);
            }

            // debris
            for (int i = 0; i < P.Debris; i++)
            {
                // Debris leaves in a cone around the ground normal, tinted grey by the ambient
                // level. Its size stops growing past S 2.2.
                Vector3 dir = Vector3.Slerp(gn, UnityEngine.Random.onUnitSphere, 0.55f).normalized;
                float g = R(0.12f, 0.3f) * amb;
                FxParticles.Emit(FxParticles.Kind.Debris, pos + dir * 0.1f, dir * R(4f, 16f) * sq,
                    R(0.03f, 0.12f) * Mathf.Min(S, 2.2f), R(2f, 4.5f), new Color(g * 1.1f, g, g * 0.85f, 1f), R(-720f, 720f));
            }

            // burning bits that keep burning for a couple of seconds
            {
                // The count is P.Burning ±30 %, rounded, and zero when fire is off. Example:
                // Burning 5 gives about 4 to 6 bits.
                int bits = P.Burning <= 0 || !MavicDrone.Settings.S.FireEnabled.Value ? 0 : Mathf.RoundToInt(P.Burning * R(0.7f, 1.3f));
                for (int i = 0; i < bits; i++)
                {
                    Vector3 dir = Vector3.Slerp(gn, UnityEngine.Random.onUnitSphere, 0.6f).normalized;
                    _tickers.Add(new BurningBit(pos + dir * 0.2f, dir * R(5f, 13f) * sq, R(5f, 11f), R(0.6f, 1.1f) * Mathf.Min(S, 2f), amb,
                        P.WhiteTrails, harmless));
                }
            }

            // the ground rolls over first: a low wall of dust and sand
            if (grounded && (pos - gp).magnitude < 2.5f * S)
            {
                // The dust ring forms only when the blast is within 2.5S of the ground. DustBoost
                // from the current smoke look scales the count, and above 1 it picks the heavier,
                // low-hugging variant.
                float dustBoost = SmokeLook.Def.DustBoost;
                int ground = Mathf.RoundToInt(32f * amount * P.Dust * dustBoost);
                // a and b are unit vectors spanning the ground plane. Crossing with forward
                // handles a normal along world right, where the first cross product is near zero.
                Vector3 a = Vector3.Cross(gn, Vector3.right);
                if (a.sqrMagnitude < 0.01f) a = Vector3.Cross(gn, Vector3.forward);
                a.Normalize();
                Vector3 b = Vector3.Cross(gn, a);
                for (int i = 0; i < ground; i++)
                {
                    // Angles are evenly spaced with ±0.3 of a slot of jitter, so the ring has no
                    // gaps. Example: 32 particles give 11.25° slots, each particle within about
                    // ±3.4° of its own slot.
                    float ang = (i + R(-0.3f, 0.3f)) / ground * Mathf.PI * 2f;
                    Vector3 dir = a * Mathf.Cos(ang) + b * Mathf.Sin(ang);
                    if (dustBoost > 1f)
                    {
                        // Big blast smoke hugs the ground and pours out along it.
                        FxParticles.Emit(FxParticles.Kind.Dust, gp + dir * 0.5f * S + gn * 0.25f * S,
                            dir * R(4f, 13f) * sq + gn * R(0.1f, 0.6f), R(1.1f, 2f) * S, R(6f, 11f), DustColor(amb * 0.95f, R(0.65f, 0.95f)), R(-20f, 20f));
                    }
                    else
                    {
                        FxParticles.Emit(FxParticles.Kind.Dust, gp + dir * 0.5f * S + gn * 0.4f * S,
                            dir * R(6f, 12f) * sq + gn * R(0.3f, 1.4f), R(1f, 1.8f) * S, R(4.5f, 8f), DustColor(amb, R(0.6f, 0.9f)), R(-20f, 20f));
                    }
                }
                // low roll streaming outward
                {
                    // A low column along the normal, with 12 × amount × Column particles. Upward
                    // speed grows with √Column, kept to at least √0.3 so thin columns still lift.
                    int low = Mathf.RoundToInt(12f * amount * P.Column);
                    for (int i = 0; i < low; i++)
                    {
                        Vector3 dir = gn * R(5f, 12f) * sq * Mathf.Sqrt(Mathf.Max(0.3f, P.Column)) + Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, gn) * R(1f, 3f);
                        FxParticles.Emit(FxParticles.Kind.Dust, gp + gn * 0.3f + UnityEngine.Random.insideUnitSphere * 0.4f * S,
                            dir, R(0.8f, 1.5f) * S, R(5f, 9f) * P.SmokeLife, DustColor(amb * 0.9f, R(0.65f, 0.95f)), R(-15f, 15f));
                    }
                }
            }

            // life stretches every smoke lifetime below by the profile's SmokeLife.
            float life = P.SmokeLife;
            // smoke towers up
            int rise = Mathf.RoundToInt(22f * amount * P.Smoke);
            for (int i = 0; i < rise; i++)
            {
                Vector3 dir = gn * R(4f, 10f) * sq + UnityEngine.Random.insideUnitSphere * 1.5f;
                FxParticles.Emit(FxParticles.Kind.Smoke, pos + UnityEngine.Random.insideUnitSphere * 0.4f * S, dir,
                    R(1f, 1.6f) * S, R(12f, 19f) * life, SmokeColor(amb, R(0.75f, 1f), P), R(-12f, 12f));
            }
            // and rolls outward
            int roll = Mathf.RoundToInt(48f * amount * P.Smoke);
            for (int i = 0; i < roll; i++)
            {
                Vector3 d = UnityEngine.Random.insideUnitSphere;
                Vector3 dir = gn * R(1.5f, 5f) * sq + d * R(2f, 6f) * sq;
                FxParticles.Emit(FxParticles.Kind.Smoke, pos + d * 0.6f * S, dir, R(1.2f, 2.2f) * S,
                    R(10f, 17f) * life, SmokeColor(amb, R(0.65f, 0.95f), P), R(-12f, 12f));
            }
            // and hangs there for a while (white or dark, depending on the profile)
            {
                // The hanging layer caps Smoke at 2 and uses a brighter, low-alpha colour, so it
                // reads as a thin haze.
                int stay = Mathf.RoundToInt(14f * amount * Mathf.Min(2f, P.Smoke));
                for (int i = 0; i < stay; i++)
                    FxParticles.Emit(FxParticles.Kind.Smoke,
                        pos + UnityEngine.Random.insideUnitSphere * 1.5f * S + gn * 0.8f * S,
                        gn * R(0.3f, 0.9f) + Flat(UnityEngine.Random.onUnitSphere) * R(0.2f, 0.6f),
                        R(4f, 7f) * S, R(20f, 32f) * life, SmokeColor(amb * 1.25f, R(0.22f, 0.36f), P), R(-4f, 4f));
            }

            // thick columns of smoke that keep feeding for several seconds
            if (P.Smoke > 0.3f)
                _tickers.Add(new SmokeColumn(pos, gn, S, amount * P.Smoke, amb, 3f * Mathf.Sqrt(life), 15f * life, P));

            // something is left smouldering on the ground
            if (P.Linger > 0f)
                _tickers.Add(new Smoulder(grounded ? gp : pos, gn, S, amount, amb, R(25f, 40f) * P.Linger, P));
        }

        /// <summary>
        /// Grey level is 0.26–0.42 times ambient and the profile's Bright, tinted per channel and
        /// capped at 1. Without a profile a warm default tint is used. Example: ambient 1 and grey
        /// 0.4 give about (0.44, 0.41, 0.36).
        /// </summary>
        public static Color SmokeColor(float amb, float alpha, ExplosionProfile p = null)
        {
            float g = R(0.26f, 0.42f) * amb * (p != null ? p.Bright : 1f);
            Color tint = p != null ? p.Tint : new Color(1.10f, 1.02f, 0.90f);
            return new Color(Mathf.Min(1f, g * tint.r), Mathf.Min(1f, g * tint.g), Mathf.Min(1f, g * tint.b), alpha);
        }

        /// <summary>
        /// A fixed sandy ratio of 0.66 : 0.58 : 0.46, scaled by ambient times 0.85–1.05.
        /// </summary>
        public static Color DustColor(float amb, float alpha)
        {
            float v = R(0.85f, 1.05f) * amb;
            return new Color(0.66f * v, 0.58f * v, 0.46f * v, alpha);
        }

        private static void Scorch(Vector3 p, Vector3 n, float S)
        {
            try
            {
                // The material is built once and cached. If building it fails the mark is skipped,
                // and the next call tries again.
                if (_scorchMat == null)
                {
                    _scorchMat = FxAssets.WorldMaterial(FxAssets.Texture("FX_Dust"), 2990);
                    Materials.SetColor(_scorchMat, new Color(0.03f, 0.028f, 0.025f, 0.8f));
                }
                if (_scorchMat == null) return;
                var m = GameObject.CreatePrimitive(PrimitiveType.Quad);
                m.name = "Mavic Scorch";
                // The quad's collider is removed, so the decal takes no part in physics or later
                // raycasts.
                var c = m.GetComponent<Collider>();
                if (c != null) UnityEngine.Object.Destroy(c);
                // Lifted 1.5 cm off the surface, with its forward axis pointing into it so the
                // quad lies flat. A random up vector in the surface plane spins each mark
                // differently.
                m.transform.position = p + n * 0.015f;
                m.transform.rotation = Quaternion.LookRotation(-n, Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, n).normalized
                    + Vector3.ProjectOnPlane(Vector3.forward, n) * 0.01f);
                // The mark is square, 1.6–2.4 times the visual scale across, and is destroyed
                // after three minutes.
                float w = R(1.6f, 2.4f) * S;
                m.transform.localScale = new Vector3(w, w, 1f);
                var mr = m.GetComponent<MeshRenderer>();
                mr.sharedMaterial = _scorchMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Object.Destroy(m, 180f);
            }
            catch { }
        }

        /// <summary>
        /// Shakes the drone camera only for blasts with Loud above 0.2. The amount is 6√(S·Loud)
        /// divided by distance, clamped to 1, and arrives after the sound delay. Example: S 1, Loud
        /// 1 and 30 m give 0.2 after 0.087 s; amounts below 0.03 do nothing.
        /// </summary>
        private static void ShakeFeed(Vector3 pos, float S, ExplosionProfile P)
        {
            var rig = DroneManager.Current;
            if (!MavicDrone.Settings.S.BlastShakesFeed.Value || rig?.Go == null || P.Loud <= 0.2f) return;
            float d = Vector3.Distance(rig.Go.transform.position, pos);
            float amt = Mathf.Clamp01(6f * Mathf.Sqrt(S * P.Loud) / Mathf.Max(1f, d));
            if (amt > 0.03f) rig.Camera.Shake(amt, d / 343f);
        }

        // ============================================================ sound

        public static Vector3 ListenerPos()
        {
            // Picks the listening point in order: the drone camera when onboard sound is on, then
            // the player's head, then the main camera, then the world origin. Each source is in
            // its own try, so a missing rig falls through to the next.
            try { if (MotorSound.Onboard) { var cam = DroneManager.Current.Camera.Cam; if (cam != null) return cam.transform.position; } } catch { }
            try
            {
                var head = Player.Head;
                if (head != null) return head.position;
            }
            catch { }
            try
            {
                var cam = Camera.main;
                if (cam != null) return cam.transform.position;
            }
            catch { }
            return Vector3.zero;
        }

        private static void ExplosionSound(Vector3 pos, float S, ExplosionProfile P)
        {
            // Volume above 1 is allowed; the part over 1 plays as a second, lower-pitched boom.
            float vol = MavicDrone.Settings.S.ExplosionVolume.Value * P.Loud;
            if (vol <= 0f || !MavicDrone.Settings.S.AudioEnabled.Value) return;

            // Sound travels at ~343 m/s.
            float dist = Vector3.Distance(ListenerPos(), pos);
            // Example at 100 m with S 1 and Loud 1: delay 0.29 s, falloff 0.12, low-pass about
            // 3970 Hz and crack weight 0.6.
            float delay = dist / 343f;
            float falloff = Mathf.Clamp01(12f * Mathf.Sqrt(S) / Mathf.Max(1f, dist));

            // Air absorption: close booms keep their crack, far ones lose the top end first.
            float lp = Mathf.Clamp(22000f / (1f + dist / (22f * Mathf.Sqrt(P.Loud))), 450f, 22000f);
            // The close crack fades out linearly with distance and is gone beyond 250 m.
            float inside = Mathf.Clamp01(1f - dist / 250f);
            float pitch = P.Pitch;
            var crack = FxAssets.CloseCrack();
            // Without a usable crack clip, the boom plays at full weight instead of 0.75.
            bool hasCrack = crack != null && FxAssets.Clip(crack) != null;

            float vn = Mathf.Min(1f, vol);
            // the high-frequency crack of a close explosion, which the boom does not have
            if (hasCrack && inside > 0.01f)
                FxAssets.PlayFar(crack, pos, vn * falloff * inside * 1.4f, delay, lp, pitch * R(0.97f, 1.03f));
            FxAssets.PlayFar("SND_Explosion", pos, vn * falloff * (hasCrack ? 0.75f : 1f), delay, lp * 0.8f, pitch * R(0.95f, 1.03f));
            if (vol > 1f) FxAssets.PlayFar("SND_Explosion", pos, Mathf.Min(1f, vol - 1f) * falloff, delay + 0.02f, lp * 0.8f, pitch * 0.92f);
            // the long tail of the rolling reverb
            if (dist > 40f || P.Loud > 1.3f)
                FxAssets.PlayFar("SND_Explosion", pos, vn * falloff * 0.4f, delay + R(0.25f, 0.8f), Mathf.Max(350f, lp * 0.45f), pitch * R(0.85f, 0.93f));
        }

        // ============================================================ shrapnel

        private struct Frag { public float T; public Vector3 Point; public Vector3 Normal; public Vector3 Dir; public Collider Col; public float Dist; }

        /// <summary>
        /// Casts one ray per fragment, mostly sideways, out to range. Each hit becomes a Frag timed
        /// by distance over speed, and FragImpacts plays the hits back in order. Example:
        /// ShrapnelCount 60 and P.Shrapnel 1.5 give 90 rays, capped at 240; a hit at 20 m at 200
        /// m/s lands after 0.1 s.
        /// </summary>
        private static void Shrapnel(Vector3 pos, Vector3 gn, float S, bool authority, ExplosionProfile P, bool harmless)
        {
            if (!MavicDrone.Settings.S.Shrapnel.Value || P.Shrapnel <= 0f) return;
            int count = Mathf.Clamp(Mathf.RoundToInt(MavicDrone.Settings.S.ShrapnelCount.Value * P.Shrapnel), 0, 240);
            float range = MavicDrone.Settings.S.ShrapnelRange.Value * Mathf.Sqrt(S * Mathf.Max(0.3f, P.Shrapnel));
            var frags = new List<Frag>();
            for (int i = 0; i < count; i++)
            {
                // mostly sideways, not straight up or down
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                // The vertical part is squashed to 55 % before normalising, which bunches
                // fragments towards the horizon.
                dir.y *= 0.55f;
                dir.Normalize();
                float speed = R(170f, 280f);
                // Rays start 0.35 m out from the blast, and that offset is added back to the
                // recorded distance.
                Vector3 from = pos + dir * 0.35f;
                bool hit = Physics.Raycast(from, dir, out var h, range, ~0, QueryTriggerInteraction.Ignore);
                float dist = hit ? h.distance + 0.35f : range;
                // Only every other fragment draws a streak. Each streak lives until its hit time,
                // but no longer than 0.3 s.
                if (i % 2 == 0)
                    FxParticles.Emit(FxParticles.Kind.Shrapnel, from, dir * speed, R(0.02f, 0.035f), Mathf.Min(dist / speed, 0.3f),
                        new Color(1f, R(0.75f, 0.92f), R(0.45f, 0.65f), 0.95f), 0f);
                if (hit)
                    frags.Add(new Frag { T = dist / speed, Point = h.point, Normal = h.normal, Dir = dir, Col = h.collider, Dist = dist });
            }
            if (frags.Count > 0) _tickers.Add(new FragImpacts(frags, pos, range, authority, harmless));
        }

        /// <summary>
        /// Plays shrapnel hits back at their arrival times. The list is sorted by T once in the
        /// constructor, so Tick only pops due hits from the front. The ticker finishes when every
        /// hit has played.
        /// </summary>
        private sealed class FragImpacts : ITicker
        {
            private readonly List<Frag> _frags;
            private readonly Vector3 _origin;
            private readonly float _range;
            private readonly bool _authority;
            private readonly bool _harmless;
            private float _t;

            public FragImpacts(List<Frag> frags, Vector3 origin, float range, bool authority, bool harmless)
            {
                _frags = frags;
                _origin = origin;
                _range = range;
                _authority = authority;
                _harmless = harmless;
                _frags.Sort((a, b) => a.T.CompareTo(b.T));
            }

            public bool Tick(float dt)
            {
                _t += dt;
                while (_frags.Count > 0 && _frags[0].T <= _t)
                {
                    var f = _frags[0];
                    _frags.RemoveAt(0);
                    try { Impact(f); } catch { }
                }
                return _frags.Count > 0;
            }

            private void Impact(Frag f)
            {
                // Impact puffs use a fixed ambient of 0.9 rather than sampling the light at the
                // hit point.
                float amb = 0.9f;
                FxParticles.Emit(FxParticles.Kind.Dust, f.Point + f.Normal * 0.12f,
                    f.Normal * R(0.6f, 1.6f) + Vector3.Reflect(f.Dir, f.Normal) * R(0.5f, 1.5f),
                    R(0.22f, 0.45f), R(1.2f, 2.4f), DustColor(amb, R(0.55f, 0.85f)), R(-30f, 30f));
                int sparks = UnityEngine.Random.Range(1, 4);
                for (int i = 0; i < sparks; i++)
                    FxParticles.Emit(FxParticles.Kind.Spark, f.Point + f.Normal * 0.03f,
                        (Vector3.Reflect(f.Dir, f.Normal) + UnityEngine.Random.insideUnitSphere * 0.6f) * R(4f, 12f),
                        R(0.02f, 0.04f), R(0.1f, 0.35f), new Color(1f, 0.8f, 0.5f, 1f));
                if (UnityEngine.Random.value < 0.4f)
                    FxParticles.Emit(FxParticles.Kind.Debris, f.Point + f.Normal * 0.05f,
                        (f.Normal + UnityEngine.Random.insideUnitSphere * 0.5f) * R(1.5f, 4f),
                        R(0.015f, 0.04f), R(1f, 2f), new Color(0.25f, 0.23f, 0.2f, 1f), R(-500f, 500f));

                var col = f.Col;
                if (col == null || _harmless) return;
                // The damage share is 1.15 minus distance over range, clamped to 0–1. It is
                // therefore full up to 15 % of range, then falls linearly to 0.15 at the edge.
                // Example: range 20 and a hit at 10 m give 0.65 before the setting and host
                // multipliers.
                float u = Mathf.Clamp01(1.15f - f.Dist / Mathf.Max(1f, _range)) * S.ShrapnelDamage.Value * Rules.DamageMultiplier;
                if (u <= 0f) return;
                RigManager local = null;
                try { local = Player.RigManager; } catch { }
                RigManager rm = null;
                try { rm = col.GetComponentInParent<RigManager>(); } catch { }
                // A hit on a rig always ends the impact. Only the local player's rig takes damage,
                // 14 % of max health times u, and only when the host allows hurting players. This
                // check comes before the authority test, so every client damages its own player.
                if (rm != null)
                {
                    if (Rules.HurtPlayers && local != null && rm.Pointer == local.Pointer && rm.health != null)
                        rm.health.TAKEDAMAGE(Mathf.Max(1f, rm.health.max_Health) * 0.14f * u);
                    return;
                }
                // NPCs, props and physics pushes are handled only by the client that set off the
                // blast.
                if (!_authority) return;
                Il2CppSLZ.Marrow.AI.AIBrain brain = null;
                try { brain = col.GetComponentInParent<Il2CppSLZ.Marrow.AI.AIBrain>(); } catch { }
                // NPCs take a piercing hit of 22 % of max hit points times u.
                if (brain != null && S.DamageNpcs.Value)
                {
                    var h = brain.behaviour != null ? brain.behaviour.health : null;
                    if (h != null)
                        h.TakeDamage(0, new Il2CppSLZ.Marrow.Combat.Attack
                        {
                            damage = Mathf.Max(1f, h.maxHitPoints) * 0.22f * u,
                            attackType = Il2CppSLZ.Marrow.Data.AttackType.Piercing,
                            origin = _origin,
                            direction = f.Dir,
                            normal = f.Normal
                        });
                }
                ObjectDestructible od = null;
                try { od = col.GetComponentInParent<ObjectDestructible>(); } catch { }
                // Props take 15 % of their max health, counted as at least 5, times u.
                if (od != null)
                    od.TakeDamage(f.Dir, Mathf.Max(5f, od.maxHealth) * 0.15f * u, false, Il2CppSLZ.Marrow.Data.AttackType.Piercing);
                var body = col.attachedRigidbody;
                // The impulse is scaled by mass up to 1. Bodies under mass 1 therefore all gain
                // the same speed, and heavier ones move less as mass grows.
                if (body != null && !body.isKinematic && S.BlastForce.Value > 0f)
                    body.AddForceAtPosition(f.Dir * R(1.5f, 4f) * S.BlastForce.Value * Mathf.Min(1f, body.mass),
                        f.Point, ForceMode.Impulse);
            }

            public void Kill() { }
        }

        // ============================================================ damage

        private sealed class Target { public Vector3 Point; public float Dist = float.MaxValue; public Transform Root; }

        /// <summary>Full damage inside the heavy radius, then tapering off to nothing at the edge.</summary>
        public static float Falloff(float dist, float heavy, float radius)
        {
            // Example with heavy 2 and radius 6: at 4 m, k is 0.5 and the result is 0.6 × 0.5^1.2
            // ≈ 0.26. Just past the heavy radius the value is 0.6, not 1.
            if (dist <= heavy) return 1f;
            if (dist >= radius) return 0f;
            float k = (dist - heavy) / Mathf.Max(0.01f, radius - heavy);
            return 0.6f * Mathf.Pow(1f - k, 1.2f);
        }

        /// <summary>
        /// Gathers every collider in the blast sphere into one entry per local player, NPC and
        /// destructible prop, each at its nearest point. It then applies falloff, cover and the
        /// multipliers. The local player is hurt on every client; NPCs, props, hit markers and
        /// force run only on the authority, and other clients just push their own player.
        /// </summary>
        private static void ApplyDamage(Vector3 pos, float S, bool authority, ExplosionProfile P)
        {
            RigManager local = null;
            try { local = Player.RigManager; } catch { }
            // mult combines the host damage multiplier with the profile's Damage. Radii scale with
            // √S, so four times the scale doubles the reach.
            float mult = Rules.DamageMultiplier * P.Damage;
            float lethal = MavicDrone.Settings.S.LethalRadius.Value * P.Radius * Mathf.Sqrt(S);
            float radius = Mathf.Max(lethal + 0.5f, MavicDrone.Settings.S.DamageRadius.Value * P.Radius * Mathf.Sqrt(S));
            var hits = Physics.OverlapSphere(pos, radius, ~0, QueryTriggerInteraction.Ignore);
            if (hits == null) return;

            // Keyed by the native object pointer, so colliders belonging to the same rig, NPC or
            // prop merge into one entry.
            var players = new Dictionary<IntPtr, (RigManager, Target)>();
            var npcs = new Dictionary<IntPtr, (Il2CppSLZ.Marrow.AI.AIBrain, Target)>();
            var props = new Dictionary<IntPtr, (ObjectDestructible, Target)>();
            var bodies = new Dictionary<IntPtr, Rigidbody>();

            // one entry per player, NPC or prop, at its closest point to the blast
            foreach (var col in hits)
            {
                if (col == null) continue;
                Vector3 point = Closest(col, pos);
                float dist = Vector3.Distance(pos, point);
                var body = col.attachedRigidbody;
                // Every non-kinematic body is remembered once for the force pass, whatever it
                // belongs to.
                if (body != null && !body.isKinematic && !bodies.ContainsKey(body.Pointer)) bodies[body.Pointer] = body;

                RigManager rm = null;
                try { rm = col.GetComponentInParent<RigManager>(); } catch { }
                if (rm != null)
                {
                    // Only the local player's rig is recorded; any other rig is dropped here.
                    if (local != null && rm.Pointer == local.Pointer) Keep(players, rm.Pointer, rm, dist, point, rm.transform);
                    continue;
                }
                Il2CppSLZ.Marrow.AI.AIBrain brain = null;
                try { brain = col.GetComponentInParent<Il2CppSLZ.Marrow.AI.AIBrain>(); } catch { }
                if (brain != null)
                {
                    Keep(npcs, brain.Pointer, brain, dist, point, brain.transform);
                    continue;
                }
                ObjectDestructible od = null;
                try { od = col.GetComponentInParent<ObjectDestructible>(); } catch { }
                if (od != null) Keep(props, od.Pointer, od, dist, point, od.transform);
            }

            if (Rules.HurtPlayers)
            {
                foreach (var (rm, t) in players.Values)
                {
                    // Player damage is amt × 1.3 × max health. Inside the heavy radius, with no
                    // cover and multiplier 1, it exceeds the whole health pool.
                    float amt = Falloff(t.Dist, lethal, radius) * Cover(pos, t) * mult;
                    if (amt <= 0.001f) continue;
                    try
                    {
                        var health = rm.health;
                        if (health != null) health.TAKEDAMAGE(amt * Mathf.Max(1f, health.max_Health) * 1.3f);
                    }
                    catch (Exception e) { Log.Warn("Player damage failed: " + e.Message); }
                }
            }

            // Only the one who set it off damages NPCs and props; everyone else just feels the push.
            if (!authority)
            {
                PushLocalPlayer(bodies.Values, local, pos, radius, S * P.Force);
                return;
            }

            // hitCount counts only NPCs hit for more than 5 %. It feeds the hit marker alongside
            // the stats counter.
            int hitCount = 0;
            if (MavicDrone.Settings.S.DamageNpcs.Value)
            {
                foreach (var (brain, t) in npcs.Values)
                {
                    float amt = Falloff(t.Dist, lethal, radius) * Cover(pos, t) * mult;
                    if (amt <= 0.001f) continue;
                    try
                    {
                        var behaviour = brain.behaviour;
                        var health = behaviour != null ? behaviour.health : null;
                        if (health == null) continue;
                        var attack = new Il2CppSLZ.Marrow.Combat.Attack
                        {
                            damage = amt * Mathf.Max(1f, health.maxHitPoints) * 1.5f,
                            attackType = Il2CppSLZ.Marrow.Data.AttackType.Blunt,
                            origin = pos,
                            direction = (t.Point - pos).normalized,
                            normal = (pos - t.Point).normalized
                        };
                        health.TakeDamage(0, attack);
                        if (amt > 0.05f)
                        {
                            Stats.NpcHits++;
                            hitCount++;
                        }
                    }
                    catch (Exception e) { Log.Warn("NPC damage failed: " + e.Message); }
                }
            }

            foreach (var (od, t) in props.Values)
            {
                float amt = Falloff(t.Dist, lethal, radius) * Cover(pos, t) * mult;
                if (amt <= 0.001f) continue;
                // Props take amt × 1.5 × max health, counted as at least 10. The third argument is
                // true only when amt is above 0.7.
                try { od.TakeDamage((t.Point - pos).normalized, amt * Mathf.Max(10f, od.maxHealth) * 1.5f, amt > 0.7f, Il2CppSLZ.Marrow.Data.AttackType.Blunt); }
                catch { }
            }

            if (hitCount > 0 && MavicDrone.Settings.S.HitMarkers.Value)
                DroneManager.Current?.Say(hitCount == 1 ? "HIT: 1 ENEMY" : $"HIT: {hitCount} ENEMIES", 2.5f);

            // Force is 9 × BlastForce × √S × P.Force, applied as a velocity change with a 0.6
            // upward modifier. The drone's own body is skipped, and only the local player is
            // pushed, at 30 %. Bodies over mass 60 are scaled by 60/mass, so mass 120 gets half.
            float force = 9f * MavicDrone.Settings.S.BlastForce.Value * Mathf.Sqrt(S) * P.Force;
            if (force > 0f)
            {
                foreach (var body in bodies.Values)
                {
                    try
                    {
                        if (body == null) continue;
                        if (DroneManager.Current != null && body == DroneManager.Current.Body) continue;
                        var rm = body.GetComponentInParent<RigManager>();
                        bool isPlayer = rm != null;
                        if (isPlayer && (!Rules.HurtPlayers || local == null || rm.Pointer != local.Pointer)) continue;
                        float k = isPlayer ? 0.3f : 1f;
                        if (body.mass > 60f) k *= 60f / body.mass;
                        body.AddExplosionForce(force * k, pos, radius, 0.6f, ForceMode.VelocityChange);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The non-authority push for the local player only. It matches the 30 % player share of
        /// the authority force; S here already includes P.Force.
        /// </summary>
        private static void PushLocalPlayer(IEnumerable<Rigidbody> bodies, RigManager local, Vector3 pos, float radius, float S)
        {
            float force = 9f * MavicDrone.Settings.S.BlastForce.Value * Mathf.Sqrt(S) * 0.3f;
            if (force <= 0f || local == null || !Rules.HurtPlayers) return;
            foreach (var body in bodies)
            {
                try
                {
                    if (body == null) continue;
                    var rm = body.GetComponentInParent<RigManager>();
                    if (rm == null || rm.Pointer != local.Pointer) continue;
                    body.AddExplosionForce(force, pos, radius, 0.6f, ForceMode.VelocityChange);
                }
                catch { }
            }
        }

        /// <summary>
        /// Creates the entry on first sight with Dist at float.MaxValue, then keeps the nearest
        /// point. Target is a class, so writes through entry.Item2 reach the stored object even
        /// though the tuple is a copy.
        /// </summary>
        private static void Keep<T>(Dictionary<IntPtr, (T, Target)> map, IntPtr key, T obj, float d, Vector3 p, Transform root)
        {
            if (!map.TryGetValue(key, out var entry))
            {
                entry = (obj, new Target { Root = root });
                map[key] = entry;
            }
            if (d < entry.Item2.Dist)
            {
                entry.Item2.Dist = d;
                entry.Item2.Point = p;
            }
        }

        /// <summary>
        /// Gives the exact closest point for box, sphere and capsule colliders, found with TryCast.
        /// Any other collider, or a failed cast, falls back to its bounding box, whose closest
        /// point can lie nearer than the real surface.
        /// </summary>
        private static Vector3 Closest(Collider c, Vector3 p)
        {
            try
            {
                if (c.TryCast<BoxCollider>() != null || c.TryCast<SphereCollider>() != null || c.TryCast<CapsuleCollider>() != null)
                    return c.ClosestPoint(p);
            }
            catch { }
            return c.bounds.ClosestPoint(p);
        }

        /// <summary>Each solid thing between the blast and the target takes a share of the damage.</summary>
        private static float Cover(Vector3 pos, Target t)
        {
            // Cover is skipped when it is turned off or when the target touches the blast, under
            // 0.4 m away.
            if (!S.CoverProtects.Value || t.Dist < 0.4f) return 1f;
            Vector3 to = t.Point - pos;
            float len = to.magnitude;
            if (len < 0.05f) return 1f;
            // The ray stops 5 cm short, so the target's surface at the end point is not counted.
            var hits = Physics.RaycastAll(pos, to / len, len - 0.05f, ~0, QueryTriggerInteraction.Ignore);
            float k = 1f;
            if (hits == null) return k;
            foreach (var h in hits)
            {
                var col = h.collider;
                if (col == null) continue;
                // The target's own parts and loose bodies under mass 20 give no cover. Every other
                // collider cuts the damage to 45 %. Example: a wall plus a crate of mass 50 leave
                // 0.45 × 0.45 ≈ 0.2.
                if (t.Root != null && col.transform.IsChildOf(t.Root)) continue;
                var body = col.attachedRigidbody;
                if (body != null && !body.isKinematic && body.mass < 20f) continue;
                k *= 0.45f;
            }
            return k;
        }

        /// <summary>
        /// The six grenade-type kinds that take the fireball-and-dust look when the DropBlast
        /// setting asks for it.
        /// </summary>
        public static bool IsDropMunition(int kind)
        {
            return kind == (int)ExplosionKind.VOG17_Grenade || kind == (int)ExplosionKind.F1_Grenade
                || kind == (int)ExplosionKind.RGD5_Grenade || kind == (int)ExplosionKind.VOG25_Grenade
                || kind == (int)ExplosionKind.VOG25_TBG || kind == (int)ExplosionKind.M433_HEDP;
        }

        // ============================================================ fireball + dust

        /// <summary>
        /// The big low boom: a quick pop, then a fireball that rises up off the ground, with
        /// dusty billows rolling up and out around it.
        /// </summary>
        private sealed class FireballDustFx : ITicker
        {
            /// <summary>
            /// _t1 and _t2 span the ground plane. _c is the fireball centre, one scale unit above
            /// the ground point.
            /// </summary>
            private readonly Vector3 _pos, _gp, _n, _t1, _t2, _c;
            private readonly float _s, _sq, _amb, _amount;
            private readonly GameObject _go;
            private readonly Light _light;
            /// <summary>
            /// Accumulators carry fractional particle counts between frames, so emission rates hold
            /// at any frame rate.
            /// </summary>
            private float _t, _accF, _accB, _accD, _accL;
            private bool _started;

            /// <summary>
            /// Scale and amount are floored at 0.2. The light starts at zero and is driven by Tick;
            /// if creating it fails, the effect runs without a light.
            /// </summary>
            public FireballDustFx(Vector3 pos, Vector3 gp, Vector3 n, float S, float amb, float amount)
            {
                _pos = pos; _gp = gp; _n = n;
                _s = Mathf.Max(0.2f, S); _sq = Mathf.Sqrt(_s);
                _amb = amb; _amount = Mathf.Max(0.2f, amount);
                _t1 = Vector3.Cross(n, Vector3.right);
                if (_t1.sqrMagnitude < 0.01f) _t1 = Vector3.Cross(n, Vector3.forward);
                _t1.Normalize();
                _t2 = Vector3.Cross(n, _t1);
                _c = gp + n * (1.0f * _s);
                try
                {
                    _go = new GameObject("VELMENIX Fireball light");
                    _go.transform.position = _c;
                    _light = _go.AddComponent<Light>();
                    _light.type = LightType.Point;
                    _light.color = new Color(1f, 0.72f, 0.38f);
                    _light.range = 14f * _s;
                    _light.shadows = LightShadows.None;
                    _light.intensity = 0f;
                }
                catch { _go = null; _light = null; }
            }

            /// <summary>
            /// Returns a random direction within the ground plane, scaled to length r.
            /// </summary>
            private Vector3 Around(float r) { return (_t1 * R(-1f, 1f) + _t2 * R(-1f, 1f)).normalized * r; }

            public bool Tick(float dt)
            {
                _t += dt;
                // The opening bang is emitted on the first Tick, not in the constructor.
                if (!_started)
                {
                    _started = true;
                    // the bang itself
                    for (int i = 0; i < 4; i++)
                        FxParticles.Emit(FxParticles.Kind.Fireball, _gp + _n * 0.3f * _s, _n * R(9f, 15f) * _sq
                            + UnityEngine.Random.insideUnitSphere * 1.5f, R(0.8f, 1.2f) * _s, R(0.25f, 0.4f), new Color(1f, 0.97f, 0.86f, 1f), R(-30f, 30f));
                    for (int i = 0; i < 14; i++)
                    {
                        // Offsets that point below the ground plane are mirrored above it, so the
                        // burst stays on the open side.
                        Vector3 v = UnityEngine.Random.insideUnitSphere * 0.8f * _s; if (Vector3.Dot(v, _n) < 0f) v -= _n * Vector3.Dot(v, _n) * 2f;
                        Vector3 p = _c + v;
                        Vector3 dir = (p - _gp).normalized;
                        FxParticles.Emit(FxParticles.Kind.Fireball, p, dir * R(2f, 4.5f) * _sq + _n * R(0.5f, 1.5f),
                            R(1.3f, 2.1f) * _s, R(0.6f, 1.05f), Color.Lerp(new Color(1f, 0.96f, 0.72f, 1f), new Color(1f, 0.66f, 0.34f, 1f), R(0f, 0.7f)), R(-40f, 40f));
                    }
                }
                // the flash of the bang
                if (_light != null) _light.intensity = 7f * Mathf.Clamp01(1f - _t / 0.95f) * (0.85f + 0.3f * Mathf.PerlinNoise(_t * 14f, 0.4f));
                // the fireball keeps rising off the ground for the first half second
                if (_t < 0.45f)
                {
                    // Phase timeline: rising fireball at 30 a second from 0 to 0.45 s, its centre
                    // climbing 2 × scale per second. Billows run 0.28–1.1 s, dark smoke 0.35–1.6
                    // s, ground haze 0.7–1.6 s, and the effect ends at 1.7 s. Example: at 60 fps,
                    // 30 a second adds 0.5 per frame, one fireball every other frame.
                    _accF += 30f * dt;
                    while (_accF >= 1f)
                    {
                        _accF -= 1f;
                        Vector3 dir = UnityEngine.Random.onUnitSphere;
                        if (Vector3.Dot(dir, _n) < 0.1f) dir = (dir + _n * 1.2f).normalized;
                        Vector3 at = _c + _n * (_t * 2f * _s) + dir * R(0.6f, 1.4f) * _s;
                        // hot falls from 1 to 0 over the phase, shifting the colour from pale
                        // yellow towards orange.
                        float hot = 1f - _t / 0.45f;
                        FxParticles.Emit(FxParticles.Kind.Fireball, at, dir * R(1f, 2.5f) * _sq + _n * R(1f, 2.5f),
                            R(1.1f, 1.8f) * _s, R(0.45f, 0.8f),
                            Color.Lerp(new Color(1f, 0.55f, 0.28f, 1f), new Color(1f, 0.92f, 0.64f, 1f), hot * R(0.5f, 1f)), R(-40f, 40f));
                    }
                }
                // dusty billows that roll up while the cloud is young
                if (_t > 0.28f && _t < 1.1f)
                {
                    _accB += 34f * _amount * dt;
                    while (_accB >= 1f)
                    {
                        _accB -= 1f;
                        Vector3 at = _c + _n * (R(0.6f, 1.6f) * _s * (1f + _t)) + Around(R(0f, 1.1f) * _s);
                        Vector3 v = _n * R(1.2f, 2.6f) * _sq + Around(R(0.5f, 1.5f));
                        // Billows start warm and cool to pale dust over half a second.
                        float cool = Mathf.Clamp01(1f - (_t - 0.28f) / 0.5f);
                        var c = Color.Lerp(new Color(0.93f, 0.88f, 0.78f), new Color(0.98f, 0.78f, 0.6f), cool) * _amb;
                        c.a = 0.95f;
                        FxParticles.Emit(FxParticles.Kind.Billow, at, v, R(1.3f, 2f) * _s, R(9f, 14f), c, R(-10f, 10f));
                    }
                }
                // smaller dark blast smoke as it climbs
                if (_t > 0.35f && _t < 1.6f)
                {
                    _accD += 9f * _amount * dt;
                    while (_accD >= 1f)
                    {
                        _accD -= 1f;
                        Vector3 dir = Around(1f);
                        Vector3 at = _gp + _n * R(0.2f, 0.8f) * _s + dir * R(0.9f, 2f) * _s;
                        var c = new Color(0.30f, 0.27f, 0.23f) * _amb; c.a = 0.9f;
                        FxParticles.Emit(FxParticles.Kind.Billow, at, dir * R(0.8f, 2f) * _sq + _n * R(0.2f, 0.8f),
                            R(1.2f, 1.9f) * _s, R(7f, 11f), c, R(-8f, 8f));
                    }
                }
                // outer dust haze near the ground
                if (_t > 0.7f && _t < 1.6f)
                {
                    _accL += 12f * _amount * dt;
                    while (_accL >= 1f)
                    {
                        _accL -= 1f;
                        Vector3 at = _gp + _n * R(0.5f, 1f) * _s + _t1 * 0.8f * _s + Around(R(0.3f, 1.2f) * _s);
                        var c = new Color(0.82f, 0.8f, 0.76f) * _amb; c.a = 0.92f;
                        FxParticles.Emit(FxParticles.Kind.Billow, at, _n * R(0.4f, 1f) + Around(R(0.2f, 0.6f)),
                            R(0.9f, 1.4f) * _s, R(8f, 12f), c, R(-8f, 8f));
                    }
                }
                // Returning false at 1.7 s lets Update call Kill, which destroys the light object.
                return _t < 1.7f;
            }

            public void Kill() { if (_go != null) UnityEngine.Object.Destroy(_go); }
        }

        // ============================================================ tickers

        private sealed class FlashLight : ITicker
        {
            private readonly GameObject _go;
            private readonly Light _light;
            private float _t;
            private readonly float _base;

            /// <summary>
            /// Range is 24 × S. Intensity starts at 12 and decays as e^(−9t), about 0.05 by the 0.6
            /// s cutoff.
            /// </summary>
            public FlashLight(Vector3 pos, float S)
            {
                _go = new GameObject("FPV Explosion Light");
                _go.transform.position = pos + Vector3.up * 0.3f;
                _light = _go.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.range = 24f * S;
                _base = 12f;
                _light.intensity = _base;
                _light.color = new Color(1f, 0.72f, 0.42f);
                _light.shadows = LightShadows.None;
            }

            public bool Tick(float dt)
            {
                _t += dt;
                // Unity's null check is also true for a destroyed light, and that ends the ticker.
                if (_light == null) return false;
                _light.intensity = _base * Mathf.Exp(-_t * 9f);
                return _t < 0.6f;
            }

            public void Kill() { if (_go != null) UnityEngine.Object.Destroy(_go); }
        }

        private sealed class SmokeColumn : ITicker
        {
            private readonly Vector3 _pos, _up;
            private readonly float _s, _amount, _amb, _dur;
            private readonly float _life;
            private readonly ExplosionProfile _p;
            private float _t, _acc;

            public SmokeColumn(Vector3 pos, Vector3 up, float S, float amount, float amb, float duration, float life, ExplosionProfile p = null)
            { _pos = pos; _up = up; _s = S; _amount = amount; _amb = amb; _dur = duration; _life = life; _p = p; }

            public bool Tick(float dt)
            {
                _t += dt;
                // The rate falls linearly from 12 × amount to zero at the end of the duration.
                // Example: amount 1.5 and 6 s give 18 a second at first and 9 at 3 s.
                float rate = 12f * _amount * (1f - _t / _dur);
                _acc += rate * dt;
                while (_acc >= 1f)
                {
                    _acc -= 1f;
                    Vector3 dir = _up * R(2.5f, 5.5f) * Mathf.Sqrt(_s) + UnityEngine.Random.insideUnitSphere * 0.8f;
                    FxParticles.Emit(FxParticles.Kind.Smoke, _pos + UnityEngine.Random.insideUnitSphere * 0.35f * _s, dir,
                        R(0.9f, 1.5f) * _s, R(_life * 0.7f, _life * 1.15f), SmokeColor(_amb, R(0.6f, 0.9f), _p), R(-10f, 10f));
                }
                return _t < _dur;
            }

            public void Kill() { }
        }

        /// <summary>
        /// Fire that stays put: flames, light, smoke and crackle on one spot. It can spread to
        /// nearby ground, hurts the player standing in it and sets NPCs alight.
        /// </summary>
        private sealed class GroundFire : ITicker
        {
            private readonly Vector3 _pos, _n;
            private readonly float _s, _dur, _size;
            private readonly int _gen;
            private readonly GameObject _go;
            private readonly Light _light;
            private readonly AudioSource _audio;
            private float _t, _accF, _accT, _accS, _accE, _hurt, _spread, _npcScan;
            private readonly float _seed = UnityEngine.Random.value * 100f;
            private readonly float _amb;

            /// <summary>
            /// Registry of live fires shared by all instances. Spread uses it to avoid stacking
            /// fires and to cap their number. Fires join in the constructor and leave in Kill.
            /// </summary>
            private static readonly List<GroundFire> _all = new List<GroundFire>();
            public static int Count { get { return _all.Count; } }
            /// <summary>
            /// Only empties the registry; the fires themselves are killed through the ticker list.
            /// </summary>
            public static void ClearAll() { _all.Clear(); }

            public GroundFire(Vector3 pos, Vector3 n, float S, float duration, float size, int gen = 0)
            {
                _pos = pos; _n = n; _s = S; _dur = duration; _size = size; _gen = gen;
                _amb = FxParticles.AmbientAt(pos + n);
                _go = new GameObject("VELMENIX Fire");
                _go.transform.position = pos + n * 0.5f;
                _light = _go.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.range = 8f * size * S;
                _light.color = new Color(1f, 0.52f, 0.2f);
                _light.shadows = LightShadows.None;
                _light.intensity = 0f;
                // Only the first three generations get a looping crackle, which limits audio
                // sources as fire spreads.
                if (gen < 3)
                    _audio = FxAssets.PlayAt("SND_Fire", pos, MavicDrone.Settings.S.ExplosionVolume.Value * 0.55f * size, 2f, 40f, true, R(0.9f, 1.1f));
                _spread = R(2f, 4f);
                _all.Add(this);
            }

            public bool Tick(float dt)
            {
                // Turning fire off in settings ends every fire on its next Tick.
                if (!S.FireEnabled.Value) return false;
                _t += dt;
                float left = _dur - _t;
                // grow ramps in over 0.8 s, fades over the last 6 s and is scaled by size.
                // Example: a 20 s fire at 16 s has 4 s left, giving 0.67 × size.
                float grow = Mathf.Clamp01(_t / 0.8f) * Mathf.Clamp01(left / 6f) * _size;
                // Two Perlin noise layers at different speeds, offset by this fire's seed, so
                // neighbouring fires flicker independently.
                float flick = 0.65f + 0.45f * Mathf.PerlinNoise(_seed, _t * 9f) + 0.25f * Mathf.PerlinNoise(_seed * 2f, _t * 23f);
                if (_light != null) _light.intensity = 3.2f * grow * flick;
                if (_audio != null) _audio.volume = Mathf.Clamp01(S.ExplosionVolume.Value * 0.55f * grow);
                // Flame area radius is 0.6 × size × scale. Flames near the middle are larger,
                // falling to half size at the edge.
                float r = 0.6f * _size * _s;

                // flames lean in the wind and rise from every square metre
                Vector3 wind = FxParticles.Drift;
                _accF += 46f * grow * dt;
                while (_accF >= 1f)
                {
                    _accF -= 1f;
                    Vector3 p = Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, _n) * r;
                    float nearness = 1f - p.magnitude / Mathf.Max(0.01f, r) * 0.5f;
                    float sz = R(0.45f, 1.05f) * _size * _s * nearness;
                    FxParticles.Emit(FxParticles.Kind.Fire, _pos + p + _n * (sz * 0.3f),
                        _n * R(0.7f, 1.6f) + wind * 0.25f + UnityEngine.Random.insideUnitSphere * 0.3f, sz, R(0.45f, 0.9f),
                        new Color(1f, R(0.85f, 1f), R(0.75f, 1f), 1f), R(-12f, 12f));
                }
                _accT += 9f * grow * dt * flick;
                while (_accT >= 1f)
                {
                    _accT -= 1f;
                    Vector3 p = Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, _n) * r * 0.6f;
                    float sz = R(0.9f, 1.6f) * _size * _s;
                    FxParticles.Emit(FxParticles.Kind.Fire, _pos + p + _n * (sz * 0.55f),
                        _n * R(1.8f, 3.2f) + wind * 0.35f, sz, R(0.55f, 0.85f), new Color(1f, R(0.7f, 0.9f), R(0.5f, 0.75f), 0.95f), R(-8f, 8f));
                }
                // thick black smoke rising from the fire
                _accS += 4.2f * grow * dt * S.SmokeAmount.Value;
                while (_accS >= 1f)
                {
                    _accS -= 1f;
                    var dark = SmokeColor(_amb * 0.42f, R(0.55f, 0.85f));
                    FxParticles.Emit(FxParticles.Kind.Smoke, _pos + _n * (1.3f * _size * _s) + UnityEngine.Random.insideUnitSphere * 0.3f,
                        _n * R(2f, 3.6f) + wind * 0.3f, R(0.8f, 1.4f) * _size * _s, R(10f, 16f), dark, R(-8f, 8f));
                }
                _accE += 7f * grow * dt;
                while (_accE >= 1f)
                {
                    _accE -= 1f;
                    FxParticles.Emit(FxParticles.Kind.Spark, _pos + Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, _n) * r,
                        _n * R(1.5f, 5f) + wind * 0.5f + UnityEngine.Random.insideUnitSphere * 0.9f, R(0.015f, 0.03f), R(0.8f, 2.2f),
                        new Color(1f, R(0.45f, 0.65f), 0.15f, 1f), 0f);
                }

                // Fire spreads on its own, if the host allows it.
                _spread -= dt * S.FireSpreadRate.Value;
                // The spread timer runs faster with a higher FireSpreadRate. On expiry it resets
                // to 2.5–5 s and tries to spread with 55 % odds, if all hold: the host allows it,
                // the generation is under 8, the fire is above half strength with over 8 s left,
                // and fewer than MaxFires burn.
                if (_spread <= 0f)
                {
                    _spread = R(2.5f, 5f);
                    if (Rules.FireSpread && _gen < 8 && grow > 0.5f && left > 8f
                        && Count < S.MaxFires.Value && UnityEngine.Random.value < 0.55f)
                        TrySpread();
                }

                _hurt -= dt;
                if (_hurt <= 0f && grow > 0.2f)
                {
                    // Player check every 0.4 s. A body within the flame radius plus 0.45 m takes 2
                    // % of max health per check at setting and multiplier 1, about 5 % a second,
                    // and is set burning.
                    _hurt = 0.4f;
                    try
                    {
                        var head = Player.Head;
                        var rm = Player.RigManager;
                        if (head != null && rm != null && rm.health != null)
                        {
                            float hitR = 1.1f * _size * _s;
                            if (Burning.DistanceToBody(_pos + _n * Mathf.Min(0.5f, hitR * 0.4f)) < r + 0.45f
                                && Rules.HurtPlayers)
                            {
                                rm.health.TAKEDAMAGE(Mathf.Max(1f, rm.health.max_Health) * 0.05f * S.FireDamage.Value * Rules.DamageMultiplier / 2.5f);
                                Burning.Ignite();
                            }
                        }
                    }
                    catch { }
                }
                _npcScan -= dt;
                if (_npcScan <= 0f && grow > 0.3f && S.BurnNpcs.Value)
                {
                    // NPC scan once a second while the fire is above 30 % strength. Every AI brain
                    // in reach is passed to Burning.IgniteNpc.
                    _npcScan = 1f;
                    try
                    {
                        var overlap = Physics.OverlapSphere(_pos + _n * 0.6f, r + 0.6f, ~0, QueryTriggerInteraction.Ignore);
                        if (overlap != null)
                        {
                            foreach (var col in overlap)
                            {
                                if (col == null) continue;
                                Il2CppSLZ.Marrow.AI.AIBrain brain = null;
                                try { brain = col.GetComponentInParent<Il2CppSLZ.Marrow.AI.AIBrain>(); } catch { }
                                if (brain != null) Burning.IgniteNpc(brain);
                            }
                        }
                    }
                    catch { }
                }

                return left > 0f;
            }

            /// <summary>
            /// Up to three tries: a random ground-plane direction, biased downwind, 0.9–1.7 × size
            /// × scale out, dropped from 1 m above. The ground must face up enough (normal y at
            /// least 0.45) and have no fire within 0.8 m. The child fire is shorter, smaller and
            /// one generation older, and goes through Add because this runs inside Tick.
            /// </summary>
            private void TrySpread()
            {
                for (int tries = 0; tries < 3; tries++)
                {
                    Vector3 dir = UnityEngine.Random.insideUnitSphere;
                    var wind = FxParticles.Drift;
                    dir = Vector3.ProjectOnPlane(dir + wind.normalized * 0.4f, _n);
                    dir = dir.normalized;
                    if (Physics.Raycast(_pos + dir * R(0.9f, 1.7f) * _size * _s + _n * 1f, -_n,
                        out var hit, 2.5f, ~0, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.45f)
                    {
                        bool near = false;
                        foreach (var f in _all) if ((f._pos - hit.point).sqrMagnitude < 0.64f) { near = true; break; }
                        if (!near)
                        {
                            Add(new GroundFire(hit.point, hit.normal, _s, _dur * R(0.6f, 0.9f), _size * R(0.75f, 0.95f), _gen + 1));
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// Leaves the registry, then destroys the light object and the crackle's object.
            /// </summary>
            public void Kill()
            {
                _all.Remove(this);
                if (_go != null) UnityEngine.Object.Destroy(_go);
                if (_audio != null) UnityEngine.Object.Destroy(_audio.gameObject);
            }
        }

        /// <summary>A small piece of the blast that keeps burning on the ground for a few seconds.</summary>
        private sealed class BurningBit : ITicker
        {
            private Vector3 _p, _v;
            private readonly float _life, _size, _amb;
            private readonly bool _white, _harmless;
            private float _t, _accF, _accS, _touch;
            private bool _landed;

            public BurningBit(Vector3 p, Vector3 v, float life, float size, float amb, bool white = false, bool harmless = false)
            { _p = p; _v = v; _life = life; _size = size; _amb = amb; _white = white; _harmless = harmless; }

            public bool Tick(float dt)
            {
                _t += dt;
                if (!_landed)
                {
                    // Flies under gravity with light drag until its next step would hit something.
                    // It then sits 4 cm off that surface for the rest of its life.
                    _v.y -= 9.81f * dt;
                    _v *= Mathf.Exp(-0.25f * dt);
                    Vector3 move = _v * dt;
                    float ml = move.magnitude;
                    if (ml > 0.0001f && Physics.Raycast(_p, move / ml, out var h, ml + 0.02f, ~0, QueryTriggerInteraction.Ignore))
                    { _p = h.point + h.normal * 0.04f; _landed = true; }
                    else _p += move;
                }
                // g fades linearly from 1 to 0. Touching fire stops below 0.25, and flames and
                // smoke thin out with it.
                float g = Mathf.Clamp01(1f - _t / _life);
                _touch -= dt;
                // Every 0.25 s while strong enough, touches fire in a radius of 0.25 + 0.3 × size,
                // unless harmless.
                if (!_harmless && _touch <= 0f && g > 0.25f) { _touch = 0.25f; Burning.TouchFire(_p, 0.25f + 0.3f * _size); }

                // At full strength, flying bits emit 26 flames a second and landed ones 14.
                _accF += (_landed ? 14f : 26f) * g * dt;
                while (_accF >= 1f)
                {
                    _accF -= 1f;
                    float sz = R(0.22f, 0.42f) * _size * (0.4f + 0.6f * g);
                    FxParticles.Emit(FxParticles.Kind.Fire, _p + Vector3.up * sz * 0.3f,
                        Vector3.up * R(0.4f, 1f) - _v * 0.04f, sz, R(0.3f, 0.55f), new Color(1, 1, 1, 1));
                }
                // White-trail bits give near-white smoke that lives twice as long; the others give
                // dark smoke.
                _accS += 6f * (0.3f + g) * dt;
                while (_accS >= 1f)
                {
                    _accS -= 1f;
                    FxParticles.Emit(FxParticles.Kind.Smoke, _p + Vector3.up * 0.1f,
                        Vector3.up * R(0.3f, 0.9f) - _v * 0.05f, R(0.25f, 0.5f) * _size, R(3.5f, 6.5f) * (_white ? 2f : 1f),
                        _white ? WhiteSmoke(_amb, R(0.55f, 0.85f)) : SmokeColor(_amb * 0.55f, R(0.45f, 0.75f)), R(-10f, 10f));
                }
                return _t < _life;
            }

            public void Kill() { }
        }

        /// <summary>Something that was left smouldering on the ground: a trickle of smoke for a while.</summary>
        private sealed class Smoulder : ITicker
        {
            private readonly Vector3 _pos, _n;
            private readonly float _s, _amount, _amb, _dur;
            private readonly ExplosionProfile _p;
            private float _t, _acc;

            public Smoulder(Vector3 pos, Vector3 n, float S, float amount, float amb, float duration, ExplosionProfile p = null)
            { _pos = pos; _n = n; _s = S; _amount = amount; _amb = amb; _dur = duration; _p = p; }

            public bool Tick(float dt)
            {
                _t += dt;
                if (_t < 3f) return true; // the hot burning already makes smoke; wait for it to die down
                // After the wait, the rate starts at 1.6 × amount a second and falls linearly to
                // zero at the duration.
                float k = 1f - _t / _dur;
                _acc += 1.6f * _amount * k * dt;
                while (_acc >= 1f)
                {
                    _acc -= 1f;
                    Vector3 at = Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, _n) * 0.9f * _s;
                    FxParticles.Emit(FxParticles.Kind.Smoke, _pos + at + _n * 0.3f, _n * R(0.5f, 1.2f), R(0.5f, 0.9f) * _s,
                        R(8f, 13f), SmokeColor(_amb * 1.3f, R(0.25f, 0.45f), _p), R(-6f, 6f));
                }
                return _t < _dur;
            }

            public void Kill() { }
        }

        /// <summary>Little secondary pops around the blast over the next few seconds.</summary>
        private sealed class SecondaryPops : ITicker
        {
            private readonly Vector3 _pos;
            private readonly float _s, _amb;
            private readonly float[] _at;
            private int _next;
            private float _t;

            public SecondaryPops(Vector3 pos, float S, int count, float amb)
            {
                // Pop times are drawn between 0.25 and 5 s and sorted, so Tick fires them in order
                // by moving _next forward.
                _pos = pos; _s = S; _amb = amb;
                _at = new float[count];
                for (int i = 0; i < count; i++) _at[i] = R(0.25f, 5f);
                Array.Sort(_at);
            }

            public bool Tick(float dt)
            {
                _t += dt;
                while (_next < _at.Length && _at[_next] <= _t)
                {
                    _next++;
                    Vector3 p = _pos + UnityEngine.Random.insideUnitSphere * 1.6f * _s + Vector3.up * R(0.2f, 1.2f);
                    FxParticles.Emit(FxParticles.Kind.Flash, p, Vector3.zero, R(0.8f, 1.4f), R(0.05f, 0.09f), new Color(1f, 0.9f, 0.7f, 1f));
                    FxParticles.Emit(FxParticles.Kind.Fireball, p, UnityEngine.Random.insideUnitSphere * 2f + Vector3.up, R(0.5f, 0.9f), R(0.6f, 1f), Color.white);
                    for (int j = 0; j < 14; j++)
                        FxParticles.Emit(FxParticles.Kind.Spark, p, UnityEngine.Random.onUnitSphere * R(6f, 22f) + Vector3.up * 3f, R(0.03f, 0.06f), R(0.3f, 0.9f), new Color(1f, R(0.6f, 0.85f), 0.35f, 1f));
                    FxParticles.Emit(FxParticles.Kind.Smoke, p, Vector3.up * R(1f, 2f), R(0.6f, 1f), R(6f, 10f), SmokeColor(_amb * 0.7f, R(0.5f, 0.8f)), R(-10f, 10f));
                    try
                    {
                        // Each pop plays the close crack with the same 343 m/s delay and low-pass
                        // curve as the main blast, at a volume falling as 6 over distance.
                        float dist = Vector3.Distance(ListenerPos(), p);
                        float d = Mathf.Clamp01(6f / Mathf.Max(1f, dist));
                        FxAssets.PlayFar(FxAssets.CloseCrack(), p, S.ExplosionVolume.Value * d * R(0.35f, 0.7f), dist / 343f,
                            Mathf.Clamp(22000f / (1f + dist / 22f), 450f, 22000f), R(1.15f, 1.5f));
                    }
                    catch { }
                }
                return _next < _at.Length;
            }

            public void Kill() { }
        }

        /// <summary>
        /// A smoke screen: a first burst, then sustained smoke rolling up and out along the
        /// ground, tinted by the chosen look.
        /// </summary>
        private sealed class SmokeScreen : ITicker
        {
            private readonly Vector3 _pos, _n;
            private readonly float _dur, _amb;
            private readonly SmokeProfile _p;
            private float _t, _acc;
            private bool _burst;

            public SmokeScreen(Vector3 pos, Vector3 n, float duration, float amb, SmokeProfile p)
            { _pos = pos; _n = n; _dur = Mathf.Max(3f, duration); _amb = amb; _p = p; }

            private Color Col(float alpha)
            {
                // Ambient is held to 0.45–1.1, so the screen never goes below 45 % or above 110 %
                // of its look's colour.
                float amb = Mathf.Clamp(_amb, 0.45f, 1.1f);
                var c = _p.Color * amb * R(0.92f, 1.06f);
                return new Color(Mathf.Min(1f, c.r), Mathf.Min(1f, c.g), Mathf.Min(1f, c.b), Mathf.Clamp01(alpha));
            }

            public bool Tick(float dt)
            {
                _t += dt;
                // Read on every tick, so the density and amount settings also apply to screens
                // already running.
                float amount = S.SmokeDensity.Value * S.SmokeAmount.Value;
                if (!_burst)
                {
                    _burst = true;
                    // The opening burst runs once, on the first Tick.
                    int n = Mathf.RoundToInt(_p.Burst * amount);
                    for (int i = 0; i < n; i++)
                    {
                        Vector3 dir = Flat(UnityEngine.Random.onUnitSphere) * R(1.5f, 6f) * _p.Spread + _n * R(0.5f, 2.5f) * _p.Rise;
                        FxParticles.Emit(FxParticles.Kind.Smoke, _pos + _n * 0.3f + UnityEngine.Random.insideUnitSphere * 0.4f, dir,
                            R(1.2f, 2.4f) * _p.Size, R(0.7f, 1.1f) * _p.Life, Col(R(0.75f, 0.95f)), R(-8f, 8f));
                    }
                }
                // feed it: strong at first, tailing off over the last few seconds
                float feed = Mathf.Clamp01(_t / 1.2f) * Mathf.Clamp01((_dur - _t) / 6f) * (1f + 0.6f * Mathf.Exp(-_t / 3f));
                // Example: 3 s into a 30 s screen, feed is 1 × 1 × 1.22. The start boost 1 +
                // 0.6e^(−t/3) is 1.6 at zero and fades from there.
                _acc += _p.Rate * feed * amount * dt;
                while (_acc >= 1f)
                {
                    _acc -= 1f;
                    Vector3 dir = _n * R(0.8f, 2.2f) * _p.Rise + Flat(UnityEngine.Random.onUnitSphere) * R(0.4f, 1.6f) * _p.Spread;
                    FxParticles.Emit(FxParticles.Kind.Smoke, _pos + _n * 0.12f, dir,
                        R(0.45f, 0.85f) * _p.Size, R(0.75f, 1.15f) * _p.Life, Col(R(0.7f, 0.95f) * _p.Opacity), R(-10f, 10f));
                }
                return _t < _dur;
            }

            public void Kill() { }
        }

        // ============================================================ misc

        private static void Add(ITicker t) { _pendingTickers.Add(t); }

        private static Color WhiteSmoke(float amb, float alpha)
        {
            // Near-white grey with ambient held to 0.5–1.1, so white smoke stays light even in
            // dark areas.
            float v = R(0.85f, 1f) * Mathf.Clamp(amb, 0.5f, 1.1f);
            return new Color(v, v, v * 0.98f, alpha);
        }

        /// <summary>Feed a smoke emitter while whatever it is attached to moves.</summary>
        public static void TrailSmoke(Vector3 pos, Vector3 vel, float perSecond, float dt, ref float acc, bool black)
        {
            // acc belongs to the caller and carries fractions between frames, so each emitter
            // keeps a steady rate. Black smoke is darker and denser; otherwise the smoke is pale
            // and thin.
            acc += perSecond * dt;
            while (acc >= 1f)
            {
                acc -= 1f;
                float amb = 0.9f;
                var c = black ? SmokeColor(amb * 0.6f, R(0.5f, 0.8f)) : SmokeColor(amb * 1.5f, R(0.3f, 0.55f));
                FxParticles.Emit(FxParticles.Kind.Smoke, pos + UnityEngine.Random.insideUnitSphere * 0.05f,
                    vel * 0.3f + Vector3.up * R(0.3f, 0.9f), R(0.15f, 0.3f), R(3f, 6f), c, R(-30f, 30f));
            }
        }
    }
}
