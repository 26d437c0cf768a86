/*
 * Hook subscribes OnFire to the pre-fire gun event once. On each shot OnFire works out who holds
 * the gun through Holder, then uses Near to size one RaycastAll that reaches the farthest
 * candidate drone. It takes the nearest collider that is neither the gun nor the shooter's own
 * rig. A hit on the local drone goes to its OnShot; a hit on another player's drone plays impact
 * effects here and is sent to that drone's owner. Any exception during a check is logged once and
 * that shot changes nothing.
 */
#nullable enable
// Guns can shoot the drone down. Each shot is checked along the gun's fire direction against
// your own drone and, in a shared session, against the other players' drones. In a shared
// session only shots from your own rig count. Until a drone exists, nothing changes.
namespace MavicDrone.FX
{
    using System;
    using BoneLib;
    using Il2CppInterop.Runtime.InteropTypes.Arrays;
    using MavicDrone.Drone;
    using MavicDrone.Net;
    using Il2CppSLZ.Marrow;
    using UnityEngine;

    internal static class ShootDown
    {
        /// <summary>
        /// Set only after the subscription succeeds, so repeated Hook calls add no second handler,
        /// and a failed attempt can be retried.
        /// </summary>
        private static bool _hooked;

        public static void Hook()
        {
            if (_hooked) return;
            try { Hooking.OnPreFireGun += OnFire; _hooked = true; }
            catch (Exception e) { Log.Warn("Gun hook unavailable - drones can't be shot down: " + e.Message); }
        }

        private static RigManager? Holder(Gun gun)
        {
            try
            {
                var grip = gun.triggerGrip;
                var hands = grip != null ? grip.attachedHands : null;
                // A gun nobody grips on its trigger grip has no holder; only the first attached
                // hand is asked for its rig.
                if (hands == null || hands.Count == 0) return null;
                var hand = hands[0];
                return hand != null ? hand.manager : null;
            }
            catch { return null; }
        }

        private static void OnFire(Gun gun)
        {
            try
            {
                // Rules.Shootable switches the whole feature off before any physics work is done.
                if (gun == null || !Rules.Shootable) return;
                var fire = gun.firePointTransform;
                if (fire == null) return;
                bool inServer = MavicNet.InServer;
                var holder = Holder(gun);
                RigManager? mine = null;
                try { mine = Player.RigManager; } catch { }
                // Il2Cpp wrappers are compared by their native Pointer, so two wrapper objects for
                // the same rig still count as the same holder.
                bool heldByMe = holder != null && mine != null
                    && holder.Pointer == mine.Pointer;
                // In a shared session a gun held by anyone other than us is ignored.
                if (inServer && holder != null && !heldByMe) return;

                var o = fire.position;
                var dir = fire.forward;
                var rig = DroneManager.Current;
                // A downed drone is no longer a target, so shots fall through to the remote check
                // or end here.
                bool ourDrone = rig?.Go != null && !rig.Downed;
                // A gun with no holder in a shared session still reaches this line, but heldByMe
                // is false, so it can only hit our own drone.
                bool remote = inServer && heldByMe; // my own shots can hit other players' drones
                if (!ourDrone && !remote) return;
                // Range: as far as the farthest drone lying along the ray.
                float range = 0f;
                // Near returns 0 for a drone outside the lane, so a drone that is off the line of
                // fire never lengthens the ray. Example: drone 10 m ahead and 1 m to the side
                // gives range 10, and the ray is cast 13 m.
                if (ourDrone) range = Mathf.Max(range, Near(rig!.Go!.transform.position, o, dir));
                if (remote) foreach (var p in MavicNet.Puppets) if (p.Alive) range = Mathf.Max(range, Near(p.Root.transform.position, o, dir));
                // Zero means no candidate drone lies in the lane, so the shot skips the raycast
                // entirely.
                if (range <= 0f) return;

                // All layers are tested and triggers are ignored; the extra 3 m lets the ray reach
                // past the drone's centre to its far side.
                var hits = Physics.RaycastAll(o, dir, range + 3f, ~0, QueryTriggerInteraction.Ignore);
                if (hits == null) return;
                var gunRoot = gun.transform.root;
                var best = default(RaycastHit);
                float bestDist = float.MaxValue;
                bool any = false;
                foreach (var h in hits)
                {
                    var col = h.collider;
                    if (col == null) continue;
                    if (gunRoot != null && col.transform.IsChildOf(gunRoot)) continue; // the gun itself
                    // Your own body is skipped only when you hold the gun, so a shot from your
                    // hand can't hit yourself first.
                    if (mine != null && heldByMe && col.transform.IsChildOf(mine.transform)) continue; // your own rig
                    // RaycastAll returns hits in no set order, so the nearest one is picked by
                    // hand.
                    if (h.distance < bestDist) { bestDist = h.distance; best = h; any = true; }
                }
                if (!any || best.collider == null) return;
                // A hit counts for the local drone when the nearest collider is anywhere under the
                // drone's root object.
                if (ourDrone && best.collider.transform.IsChildOf(rig!.Go!.transform))
                {
                    // A payload hit needs a mount, a loaded item, and a hit point close to the
                    // mount. The radius scales with the drone: at scale 1 it is 0.14 m, and below
                    // scale 0.3 it stays at 0.042 m.
                    bool payload = rig.Model.PayloadMount != null && rig.Loaded.Count > 0
                        && (best.point - rig.Model.PayloadMount.position).magnitude < 0.14f * Mathf.Max(0.3f, rig.Go.transform.lossyScale.x);
                    // The shooter is tagged "YOU" only for your own shots; any other gun passes no
                    // name.
                    rig.OnShot(best.point, dir, payload, heldByMe ? "YOU" : null);
                    return;
                }
                if (remote)
                {
                    var puppet = MavicNet.PuppetOf(best.collider);
                    if (puppet != null)
                    {
                        FxAssets.PlayAt("SND_Hit", best.point, 0.9f, 1.5f, 60f);
                        // Subtracting dir from a random unit vector sends the six sparks back
                        // toward the shooter, at 3 to 10 m/s.
                        for (int n = 0; n < 6; n++) FxParticles.Emit(FxParticles.Kind.Spark, best.point,
                            (UnityEngine.Random.onUnitSphere - dir) * UnityEngine.Random.Range(3f, 10f),
                            0.03f, UnityEngine.Random.Range(0.1f, 0.3f), new Color(1f, 0.85f, 0.55f, 1f), 0f);
                        // The owner's client decides the damage; this side only reports the point,
                        // direction and whether the payload was hit.
                        MavicNet.SendHit(puppet.Owner, best.point, dir, puppet.IsPayload(best.point));
                    }
                }
            }
            catch (Exception e) { Log.Once("Shot check", e); }
        }

        private static float Near(Vector3 target, Vector3 o, Vector3 dir)
        {
            var d = target - o;
            float along = Vector3.Dot(d, dir);
            // A drone behind the muzzle, or more than 400 m ahead, is out of range.
            if (along < 0f || along > 400f) return 0f;
            // The perpendicular distance from the target to the ray must be within 2 m, or the
            // target isn't counted.
            if ((d - dir * along).magnitude > 2f) return 0f; // ray lane half-width
            return along;
        }
    }
}
