using System.Collections.Generic;
using MavicDrone.Drone;
using MavicDrone.Net;
using MavicDrone.Settings;
using UnityEngine;

namespace MavicDrone.Screens
{
    /// <summary>
    /// Builds one frame of feed overlay, once, for every view that wants it:
    /// VR monitor cameras, radio screens, and the PC desktop view.
    ///
    /// Quads carry a UV sub-rect so tiling and offsets need no extra textures.
    /// </summary>
    internal static class FeedComposer
    {
        /// <summary>Overlay quads in feed space (0-1), drawn in order.</summary>
        public static readonly List<OverlayQuad> Quads = new List<OverlayQuad>();

        /// <summary>Rendered after all quads.</summary>
        public static readonly List<OverlayText> Texts = new List<OverlayText>();

        /// <summary>Feed aspect ratio (for the desktop view's fit math).</summary>
        public static float Aspect = 16f / 9f;

        private static readonly Rect Full = new Rect(0, 0, 1, 1);

        public static void Build(DroneRig drone, bool forDesktop)
        {
            // The lists are cleared first, so a drone without a feed leaves them empty and views
            // draw nothing instead of a stale frame.
            Quads.Clear();
            Texts.Clear();

            if (drone?.Camera.Feed == null)
            {
                return;
            }

            // Aspect only changes when a feed exists. Otherwise the last value stays.
            Aspect = (float)drone.Camera.Feed.width / drone.Camera.Feed.height;

            // 1. Base feed with tint / brightness / jitter.
            float chaos =
                drone.Status == DroneStatus.SignalLost ? 1f : 0f;

            Color tint;
            switch (S.Tint.Value)
            {
                case FeedTint.NightGreen: tint = new Color(0.55f, 1f, 0.55f); break;
                case FeedTint.Amber: tint = new Color(1f, 0.8f, 0.45f); break;
                case FeedTint.Cold: tint = new Color(0.72f, 0.86f, 1f); break;
                case FeedTint.Dim: tint = new Color(0.6f, 0.6f, 0.6f); break;
                default: tint = Color.white; break;
            }

            float brightness = S.Brightness.Value;
            // A 12% chance per build of dimming to 55-90% gives an irregular flicker while the
            // battery is at or below the warning level.
            if (S.LowBatteryFlicker.Value && Rules.BatteryOn &&
                drone.Battery <= S.LowBatteryWarning &&
                Random.value < 0.12f)
            {
                brightness *= Random.Range(0.55f, 0.9f);
            }

            Color feedColor = tint * brightness;
            // The desktop feed is opaque. Headset screens use the configured VR opacity.
            feedColor.a = forDesktop ? 1f : S.VrOpacity.Value;

            Rect uv = Full;
            if (S.Jitter.Value)
            {
                // Each build shifts the feed sideways by up to 0.25% of its width. On 4% of builds
                // it also shifts vertically by up to 1%.
                uv.x += Random.Range(-0.0025f, 0.0025f);
                if (Random.value < 0.04f)
                    uv.y += Random.Range(-0.01f, 0.01f);
            }

            // Quads draw in list order, so each later step layers over the earlier ones.
            Quads.Add(new OverlayQuad
            {
                Tex = drone.Camera.Feed,
                Rect = Full,
                Uv = uv,
                Color = feedColor,
            });

            // 2. Scanlines.
            if (S.Scanlines.Value)
            {
                // The UV height counts tile repeats: a 1080-row feed repeats the 4-row tile 270
                // times.
                float lines = drone.Camera.Feed.height / 4f; // tile repeats
                Quads.Add(new OverlayQuad
                {
                    Tex = FeedTextures.Scanlines,
                    Rect = Full,
                    Uv = new Rect(0, 0, 1, lines),
                    Color = new Color(0, 0, 0, 0.35f),
                });
            }

            // 3. Grain.
            if (S.Grain.Value && S.GrainAmount.Value > 0)
            {
                float grainSize = 1f;
                Quads.Add(new OverlayQuad
                {
                    Tex = FeedTextures.Noise,
                    Rect = Full,
                    Uv = NoiseUv(drone.Camera.Feed, grainSize),
                    Color = new Color(1, 1, 1, S.GrainAmount * 0.35f),
                });
            }

            // 4. Static (signal loss). Also follows weak signal when SignalStatic is on.
            float staticAmount = S.SignalStatic.Value
                ? Mathf.Max(chaos, 1f - drone.SignalQuality)
                : chaos;
            // Signal loss forces full static whatever the quality is. For example, quality 0.7
            // with strength 0.8 gives alpha 0.24. Below 0.01 the quad is skipped.
            staticAmount *= S.StaticStrength.Value;
            if (staticAmount > 0.01f)
            {
                Quads.Add(new OverlayQuad
                {
                    Tex = FeedTextures.Noise,
                    Rect = Full,
                    Uv = NoiseUv(drone.Camera.Feed, 0.35f),
                    Color = new Color(1, 1, 1, Mathf.Clamp01(staticAmount)),
                });
            }

            // 5. Vignette.
            if (S.Vignette.Value && S.VignetteStrength.Value > 0)
            {
                Quads.Add(new OverlayQuad
                {
                    Tex = FeedTextures.Vignette,
                    Rect = Full,
                    Uv = Full,
                    Color = new Color(0, 0, 0, S.VignetteStrength.Value),
                });
            }

            // 6. Crosshair / reticle.
            if (S.CrosshairEnabled.Value)
            {
                Crosshair.Build(Quads, drone.Camera.Feed.width, drone.Camera.Feed.height);
            }

            // 7. Payload impact marker (projected where drop will land).
            if (S.ImpactPredictor.Value && drone.Camera.Cam != null)
            {
                AddImpactMarker(drone, drone.Camera.Feed.height);
            }

            // 8. MAVIC HUD (cockpit-style overlay over the feed).
            if (S.HudEnabled.Value)
            {
                MavicHud.Build(drone, forDesktop);
            }
        }

        /// <summary>
        /// The repeat count scales with the feed size. A 1920-wide feed gets 7.5 tiles at grainSize
        /// 1 and about 21 at 0.35, so static is finer than grain. The offset changes on every call.
        /// </summary>
        private static Rect NoiseUv(RenderTexture feed, float grainSize)
        {
            // Random offset + size so it never looks like the same sheet.
            float w = feed.width / (FeedTextures.NoiseSize * grainSize);
            float h = feed.height / (FeedTextures.NoiseSize * grainSize);
            return new Rect(Random.value, Random.value, w, h);
        }

        /// <summary>
        /// Project where the payload will land if dropped and mark that point
        /// in the feed with a ring.
        /// </summary>
        private static void AddImpactMarker(DroneRig drone, int feedH)
        {
            // Falls back to the drone root when there is no payload mount.
            Vector3 pos = drone.Model.PayloadMount != null ? drone.Model.PayloadMount.position : drone.Go.transform.position;
            Vector3 vel = S.InheritVelocity.Value ? drone.Body.velocity : Vector3.zero;
            Vector3 grav = Physics.gravity;

            Vector3 p = pos;
            // Steps of 0.05 s for up to 8 s give 160 segments. No hit in that time means no
            // marker.
            for (float t = 0; t < 8f; t += 0.05f)
            {
                // The position uses the constant-acceleration step before the velocity advances,
                // so each segment lies on the parabola.
                Vector3 next = p + vel * 0.05f + 0.5f * grav * 0.05f * 0.05f;
                vel += grav * 0.05f;

                Vector3 dir = next - p;
                // Casts on all layers and ignores triggers.
                if (Physics.Raycast(p, dir.normalized, out RaycastHit hit, dir.magnitude, ~0, QueryTriggerInteraction.Ignore))
                {
                    // Hits on the drone's own body are passed over, so the path does not stop at
                    // the drone.
                    if (hit.rigidbody == drone.Body)
                    {
                        p = next;
                        continue;
                    }

                    // Project the hit point through the drone camera.
                    Vector3 vp = drone.Camera.Cam.WorldToViewportPoint(hit.point);
                    // A point behind the camera or outside the view gets no marker.
                    if (vp.z <= 0 || vp.x < 0 || vp.x > 1 || vp.y < 0 || vp.y > 1) return;

                    // Viewport y points up, while feed space points down.
                    Vector2 fp = new Vector2(vp.x, 1f - vp.y);
                    Crosshair.AddRing(
                        Quads, fp, feedH, 9,
                        new Color(1f, 0.6f, 0.1f, 0.95f));
                    return;
                }

                p = next;
            }
        }
    }
}
