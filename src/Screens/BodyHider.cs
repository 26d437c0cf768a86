using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using MavicDrone.FX;
using MavicDrone.Settings;
using UnityEngine;

namespace MavicDrone.Screens;

/// <summary>
/// Hides your own body meshes while you fly, for every camera except the drone's camera, so the
/// drone camera still sees you. It hooks Unity's per-camera render callback and switches the meshes
/// on while the drone camera renders and off while anything else renders.
/// </summary>
internal static class BodyHider
{
    // Renderers on this layer are left alone.
    private const int OverlayLayer = 5;

    /// <summary>
    /// The list keeps the renderers to switch; the set holds their native pointers for duplicate
    /// checks, so the same renderer is recognised whichever managed wrapper comes back.
    /// </summary>
    private static readonly System.Collections.Generic.List<Renderer> _hidden = new();
    private static readonly System.Collections.Generic.HashSet<nint> _hiddenSet = new();

    private static float _scan;
    private static bool _hooked;
    private static Camera _droneCam;
    /// <summary>
    /// Kept in a static field so the delegate stays referenced while it is subscribed.
    /// </summary>
    private static Il2CppSystem.Action<UnityEngine.Rendering.ScriptableRenderContext, Camera> _onCam;

    /// <summary>Call once a frame while flying. Pass want = false to show your body again.</summary>
    public static void Update(bool want, Camera droneCam, Transform ownRoot)
    {
        // Stored before the early return, so the render callback always compares against the
        // current drone camera.
        _droneCam = droneCam;
        if (!want) { ShowAll(); return; }
        // Only hooked once hiding is wanted and never unhooked; with an empty list the callback
        // returns at once.
        Hook();

        // Rescans about once a second, even when time is paused; ShowAll resets this to 0, so the
        // next hide scans at once.
        _scan -= Time.unscaledDeltaTime;
        if (_scan > 0f) return;
        _scan = 1f;
        try
        {
            RigManager rig = BoneLib.Player.RigManager;
            if (rig == null) return;

            foreach (Renderer r in rig.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers are left alone and picked up by a later scan if they are
                // enabled by then.
                if (r == null || !r.enabled || _hiddenSet.Contains(r.Pointer)) continue;
                if (r.gameObject.layer == OverlayLayer) continue;
                // Never hide the drone's own model (in case it is parented under the rig somewhere).
                if (ownRoot != null && r.transform.IsChildOf(ownRoot)) continue;
                // Hidden here; OnBeginCamera shows it again while the drone camera renders.
                r.forceRenderingOff = true;
                // List and set are always updated together.
                _hidden.Add(r);
                _hiddenSet.Add(r.Pointer);
            }
        }
        catch (System.Exception e) { Log.Once("Hiding your hands", e); }
    }

    /// <summary>Hooks the per-camera render callback, once.</summary>
    private static void Hook()
    {
        if (_hooked) return;
        // Set before trying, so a hook that fails is not retried every frame.
        _hooked = true;
        try
        {
            _onCam = new System.Action<UnityEngine.Rendering.ScriptableRenderContext, Camera>(OnBeginCamera);
            UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += _onCam;
        }
        catch (System.Exception e) { Log.Warn("Showing you to the drone camera is unavailable: " + e.Message); }
    }

    /// <summary>
    /// Just before any camera renders, decide whether your body is shown (only to the drone's camera)
    /// or hidden. Every camera that is not the drone's camera does not see you.
    /// </summary>
    private static void OnBeginCamera(UnityEngine.Rendering.ScriptableRenderContext ctx, Camera cam)
    {
        try
        {
            if (_hidden.Count == 0 || cam == null) return;
            // With no drone camera every camera hides the body. Cameras are compared by native
            // pointer.
            bool hide = _droneCam == null || cam.Pointer != _droneCam.Pointer;
            foreach (Renderer r in _hidden)
                if (r != null && r.forceRenderingOff != hide) r.forceRenderingOff = hide;
        }
        catch { }
    }

    public static void ShowAll()
    {
        if (_hidden.Count == 0) return;
        foreach (Renderer r in _hidden)
        {
            try { if (r != null) r.forceRenderingOff = false; }
            catch { }
        }
        // Cleared only after every renderer is shown again.
        _hidden.Clear();
        _hiddenSet.Clear();
        _scan = 0f;
    }

    /// <summary>Forget without touching (the renderer may already be gone, the rig is recreated).</summary>
    public static void Forget() { _hidden.Clear(); _hiddenSet.Clear(); _scan = 0f; }
}
