using UnityEngine;
using MavicDrone.Input;
using S = MavicDrone.Settings.S;

namespace MavicDrone.Drone
{
    /// <summary>
    /// The drone's own camera: renders into a <see cref="RenderTexture"/> that the handset screen shows.
    /// It never renders the screen's layer, so the handset doesn't show up in its own feed.
    ///
    /// The camera hangs off a gimbal that is re-aimed each frame from the body's (or, stabilised, just its
    /// yaw) rotation plus the gimbal tilt and head look.
    /// </summary>
    internal sealed class DroneCamera
    {
        /// <summary>The drone's camera never renders this layer.</summary>
        public const int ScreenLayer = 5;

        /// <summary>
        /// This is null before Create and after Destroy; Update does nothing then.
        /// </summary>
        public Camera Cam { get; private set; }

        /// <summary>The texture the handset screen displays.</summary>
        public RenderTexture Feed { get; private set; }

        public Transform Gimbal { get; private set; }

        /// <summary>Seconds of moving the view about, so the on-screen readouts only show then.</summary>
        public float TiltShownUntil { get; private set; }
        /// <summary>
        /// This is a Time.time deadline, pushed 2 s ahead whenever a zoom button is held.
        /// </summary>
        public float ZoomShownUntil { get; private set; }

        /// <summary>The gimbal tilt (negative looks down).</summary>
        public float Tilt { get; private set; }

        /// <summary>The picture's shape, so whatever else lives on the screen can match it.</summary>
        public float Aspect => Feed != null ? Feed.width / (float)Feed.height : 16f / 9f;

        float _refYaw;
        /// <summary>
        /// Starts true, so the first frame of head look takes the current head yaw as ahead.
        /// </summary>
        bool _needRecenter = true;
        bool _qualityDone;
        /// <summary>
        /// Starts at zero, so the first Update matches the mask at once.
        /// </summary>
        float _maskTimer;

        /// <summary>Takes the head's current yaw as straight ahead for head look.</summary>
        public void Recenter()
        {
            var head = DroneManager.Head;
            if (head == null)
            {
                // The flag is kept, so the next head-look frame tries again.
                _needRecenter = true;
                return;
            }

            _refYaw = head.eulerAngles.y;
            _needRecenter = false;
        }

        /// <summary>Only while head look is on, you're flying, and the VR screen is anchored first-person.</summary>
        bool HeadLookActive => S.HeadLook && DroneManager.Piloting && S.VrScreen && S.VrScreenAnchor.Value == Settings.VrAnchor.FirstPerson;

        /// <summary>
        /// Keeps the drone camera's culling mask in step with the headset's eye camera, and once sets up its
        /// quality options, including full-rate shading when the feed should stay sharp on a headset.
        /// </summary>
        void MatchHeadsetCamera(float dt)
        {
            _maskTimer -= dt;
            if (_maskTimer > 0f)
            {
                // Culling masks rarely change, so once a second is plenty and spares a find per frame.
                return;
            }

            _maskTimer = 1f;
            var pov = Screens.VrScreen.EyeCamera();
            var povMask = pov != null ? pov.cullingMask : ~0;
            if ((povMask & 1) == 0)
            {
                // A camera that doesn't even render the Default layer isn't the real view; render everything.
                povMask = ~0;
            }

            // Never render the handset screen into its own feed.
            Cam.cullingMask = povMask & ~(1 << ScreenLayer);

            // Quality setup waits until an eye camera exists, then runs once per Create.
            if (_qualityDone || pov == null)
            {
                return;
            }

            _qualityDone = true;
            // Failures are swallowed; _qualityDone is already set, so this is not retried.
            try
            {
                // Dynamic resolution would shrink a 720p picture whenever the GPU was busy.
                Cam.allowDynamicResolution = false;
                Cam.allowMSAA = true;
            }
            catch
            {
            }

            if (!S.FullQualityFeed || !pov.stereoEnabled)
            {
                return;
            }

            // Full-rate shading over the whole picture, so the feed stays sharp right to its edges.
            try
            {
                // _qualityDone ensures this component is added only once to this camera.
                var o = Cam.gameObject.AddComponent<Il2CppSLZ.Graphics2.VRS.CameraVRSOverride>();
                o.radii = new Il2CppSLZ.Graphics2.VRS.VRSRadii
                {
                    RDMInnerRadius = 100f,
                    RDMOuterRadius = 100f,
                    VRSInnerElipseMajorRadius = 100f,
                    VRSInnerElipseMinorRadius = 100f,
                    VRSOuterElipseMajorRadius = 100f,
                    VRSOuterElipseMinorRadius = 100f,
                };
                Log.Msg("Drone camera: full-rate shading on (sharp picture edges).");
            }
            catch (System.Exception e)
            {
                Log.Warn("Full quality picture unavailable: " + e.Message);
            }
        }

        public float Pitch { get; private set; }

        public void Create(Transform droneRoot, Vector3 mount)
        {
            Gimbal = new GameObject("CameraGimbal").transform;
            Gimbal.SetParent(droneRoot, false);
            Gimbal.localPosition = mount;

            var go = new GameObject("MavicCamera");
            go.transform.SetParent(Gimbal, false);

            Cam = go.AddComponent<Camera>();

            // Monoscopic, and rendered before the player's own camera.
            Cam.stereoTargetEye = StereoTargetEyeMask.None;
            Cam.depth = -50f;
            Cam.clearFlags = CameraClearFlags.Skybox;
            Cam.allowHDR = false;
            // This starting mask holds until the first MatchHeadsetCamera copies the headset's
            // mask.
            Cam.cullingMask = ~(1 << ScreenLayer);

            _qualityDone = false;
            _needRecenter = true;

            _targetTilt = Tilt = Mathf.Clamp(S.StartTilt, S.TiltMin, S.TiltMax);
            // The zoom starts at 1x if the range allows it; ResetView goes to MinZoom instead.
            _targetZoom = Zoom = Mathf.Clamp(1f, S.MinZoom, S.MaxZoom);

            EnsureFeed();
        }

        public void SetMount(Vector3 mount)
        {
            if (Gimbal != null)
            {
                Gimbal.localPosition = mount;
            }
        }

        public void ResetView()
        {
            _targetTilt = Mathf.Clamp(S.StartTilt, S.TiltMin, S.TiltMax);
            _targetZoom = S.MinZoom;
        }

        string _rtSignature;

        void EnsureFeed()
        {
            // This runs every frame; the texture is rebuilt only when resolution, aspect or MSAA
            // changes.
            var sig = S.Resolution.Value + "|" + S.Aspect.Value + "|" + S.Msaa.Value;
            if (Feed != null && sig == _rtSignature)
            {
                return;
            }

            _rtSignature = sig;
            var h = S.Resolution.Value switch
            {
                Settings.FeedResolution.Low480p => 480,
                Settings.FeedResolution.High1080p => 1080,
                Settings.FeedResolution.Ultra1440p => 1440,
                _ => 720,
            };
            var aspect = S.Aspect.Value switch
            {
                Settings.FeedAspect.Classic4x3 => 4f / 3f,
                Settings.FeedAspect.Square1x1 => 1f,
                _ => 16f / 9f,
            };
            // Examples: 720p at 16:9 is 1280x720, 1080p at 4:3 is 1440x1080, and 480p at 16:9
            // rounds 853.3 down to 853.
            var w = Mathf.RoundToInt(h * aspect);

            if (Feed != null)
            {
                // The camera is detached first so it never targets a released texture.
                Cam.targetTexture = null;
                Feed.Release();
                Object.Destroy(Feed);
            }

            Feed = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32)
            {
                name = "MavicFeed",
                antiAliasing = S.Msaa.Value switch
                {
                    Settings.FeedMsaa.X2 => 2,
                    Settings.FeedMsaa.X4 => 4,
                    _ => 1,
                },
                useMipMap = false,
            };
            Feed.Create();

            Cam.targetTexture = Feed;
            // The exact ratio is set because the rounded width differs slightly: 853/480 is
            // 1.7771, not 1.7778.
            Cam.aspect = aspect;
            Log.Debug($"Drone feed {w}x{h}");
        }

        float _shakeAmount;
        float _shakeQueued;
        float _shakeStart = -1f;
        float _shakePending = -1f;

        /// <summary>
        /// Queues a shake that starts after <paramref name="delay"/> seconds; the strongest queued amount wins.
        /// </summary>
        public void Shake(float amount, float delay)
        {
            _shakeQueued = Mathf.Max(_shakeQueued, Mathf.Clamp01(amount));
            // Each call resets the start time, so a later shorter delay brings the whole queued
            // shake forward.
            _shakePending = Time.time + Mathf.Max(0f, delay);
        }

        Quaternion ShakeOffset()
        {
            // A shake that is due starts now, unless what is left of the previous one is still stronger.
            if (_shakePending > 0f && Time.time >= _shakePending)
            {
                // While idle, _shakeStart is -1, so elapsed is huge and any leftover amount has
                // decayed to nothing.
                var elapsed = Time.time - _shakeStart;
                _shakeAmount = Mathf.Max(_shakeAmount * Mathf.Exp(-5f * elapsed), _shakeQueued);
                _shakeStart = Time.time;
                _shakePending = -1f;
                _shakeQueued = 0f;
            }

            if (_shakeStart < 0f)
            {
                return Quaternion.identity;
            }

            float t = Time.time - _shakeStart;
            float falloff = _shakeAmount * Mathf.Exp(-5f * t);

            // Amplitude peaks at 6° for amount 1 and halves about every 0.14 s. It drops under
            // 0.01° after about 1.28 s, which ends the shake.
            var amp = falloff * 6f;
            if (amp < 0.01f)
            {
                _shakeStart = -1f;
                return Quaternion.identity;
            }

            // The noise is sampled along different axes so pitch and yaw wander independently,
            // about 22 steps per second, mapped to -amp..amp.
            var pitch = (Mathf.PerlinNoise(t * 22f, 0.3f) - 0.5f) * 2f * amp;
            var yaw = (Mathf.PerlinNoise(0.7f, t * 22f) - 0.5f) * 2f * amp;

            return Quaternion.Euler(pitch, yaw, pitch * 0.5f);
        }

        public float Zoom { get; private set; } = 1f;

        float _targetZoom = 1f;
        float _targetTilt;

        public void Update(float dt, in DroneInputState input, bool controlled, Quaternion bodyRotation, Quaternion yawRotation)
        {
            if (Cam == null)
            {
                return;
            }

            EnsureFeed();
            MatchHeadsetCamera(dt);

            if (controlled)
            {
                var tiltHeld = (input.CamUpHeld ? 1f : 0f) - (input.CamDownHeld ? 1f : 0f);
                _targetTilt += tiltHeld * S.TiltSpeed * dt;
                if (input.SnapDownPressed && S.SnapDownButton)
                {
                    // The clamp below still applies, so a TiltMin above -90 stops the snap there.
                    _targetTilt = -90f;
                }

                // && binds tighter than ||, so a snap counts only when the setting is on.
                if (tiltHeld != 0f || input.SnapDownPressed && S.SnapDownButton)
                {
                    TiltShownUntil = Time.time + 2f;
                }

                if (input.ZoomInHeld || input.ZoomOutHeld)
                {
                    ZoomShownUntil = Time.time + 2f;
                }

                if (S.SteppedZoom)
                {
                    if (input.ZoomInPressed)
                    {
                        _targetZoom *= 2f;
                    }

                    if (input.ZoomOutPressed)
                    {
                        _targetZoom /= 2f;
                    }
                }
                else
                {
                    var zoomHeld = (input.ZoomInHeld ? 1f : 0f) - (input.ZoomOutHeld ? 1f : 0f);
                    // Rate is per second: with ZoomSpeed 1, holding zoom in doubles the zoom each
                    // second.
                    _targetZoom *= Mathf.Pow(1f + S.ZoomSpeed, zoomHeld * dt);
                }
            }

            // Min and max are ordered here, so swapped zoom settings still give a valid range.
            _targetZoom = Mathf.Clamp(_targetZoom, Mathf.Min(S.MinZoom, S.MaxZoom), Mathf.Max(S.MinZoom, S.MaxZoom));
            _targetTilt = Mathf.Clamp(_targetTilt, S.TiltMin, S.TiltMax);

            // Exponential smoothing, so steps in the target glide rather than snap.
            const float SmoothingRate = 12f;
            // The blend is frame-rate independent: at 90 fps it is about 0.125 per frame, and the
            // gap closes by 63% in 1/12 s.
            var blend = 1f - Mathf.Exp(-SmoothingRate * dt);
            Zoom = Mathf.Lerp(Zoom, _targetZoom, blend);
            Tilt = Mathf.Lerp(Tilt, _targetTilt, blend);

            // Zoom is field of view: this is an emulated telephoto lens, not a real one.
            var vHalf = S.Fov * 0.5f * Mathf.Deg2Rad;
            // Dividing the tangent gives a true magnification: Fov 80 at 2x gives tan 40° / 2 =
            // 0.42, an FOV of about 45.5°.
            Cam.fieldOfView = 2f * Mathf.Atan(Mathf.Tan(vHalf) / Zoom) * Mathf.Rad2Deg;
            Cam.nearClipPlane = S.NearClip;
            // The far plane stays at least 1 m beyond the near plane, whatever the settings say.
            Cam.farClipPlane = Mathf.Max(S.FarClip, S.NearClip + 1f);

            // Head-look is read before the tilt is composed, so it can ride on top of the stick-commanded
            // gimbal tilt without being mistaken for it. Zero on a monitor, where nothing is worn.
            float yaw = 0f, pitch = 0f, roll = 0f;
            if (HeadLookActive)
            {
                var head = DroneManager.Head;
                if (head != null)
                {
                    if (_needRecenter)
                    {
                        Recenter();
                    }

                    // The head rotation is taken relative to the recentred yaw, so head look
                    // measures from where the player faced.
                    var rel = Quaternion.Inverse(Quaternion.Euler(0f, _refYaw, 0f)) * head.rotation;
                    var e = rel.eulerAngles;

                    // DeltaAngle maps Unity's 0..360 angles to -180..180, so the limits apply both
                    // ways. Roll passes through unclamped.
                    pitch = Mathf.Clamp(Mathf.DeltaAngle(0f, e.x), -S.HeadLookPitch, S.HeadLookPitch);
                    yaw = Mathf.Clamp(Mathf.DeltaAngle(0f, e.y), -S.HeadLookYaw, S.HeadLookYaw);
                    roll = Mathf.DeltaAngle(0f, e.z);
                }
            }

            // Tilt is negative looking down; a positive pitch about the local X axis looks down.
            var localPitch = Mathf.Clamp(-Tilt + pitch, -35f, 90f);
            // Pitch is reported in the tilt's sign convention, after the clamp and head look.
            Pitch = -localPitch;

            // Stabilised, body pitch and roll never reach the picture. The head yaw is applied
            // before pitch, so pitching happens in the yawed frame.
            var orientation = (S.Stabilize ? yawRotation : bodyRotation)
                              * Quaternion.Euler(0f, yaw, 0f)
                              * Quaternion.Euler(localPitch, 0f, roll);

            // Shake is applied last, in the camera's own frame.
            Gimbal.rotation = orientation * ShakeOffset();
        }

        public void Destroy()
        {
            if (Cam != null)
            {
                // The texture is detached before release, as in EnsureFeed.
                Cam.targetTexture = null;
            }

            if (Feed != null)
            {
                Feed.Release();
                Object.Destroy(Feed);
            }

            if (Gimbal != null)
            {
                Object.Destroy(Gimbal.gameObject);
            }

            // Cleared so Update returns early until the next Create.
            Feed = null;
            Cam = null;
            Gimbal = null;
        }
    }
}
