using MavicDrone.Drone;
using UnityEngine;
using UnityEngine.Rendering;

namespace MavicDrone.Screens;

/// <summary>
/// When "Hide my drone from its camera" is on, the drone's renderers are turned off
/// while its own camera is rendering and turned back on when any other camera renders.
/// Driven by RenderPipelineManager events for the drone's camera.
/// </summary>
internal static class OwnDroneHider
{
    private static GameObject _root;
    private static readonly System.Collections.Generic.List<Renderer> _renderers = new();
    private static float _scan;
    private static bool _hooked;
    private static bool _off;
    private static Il2CppSystem.Action<ScriptableRenderContext, Camera> _onCam;

    public static void Update(float dt)
    {
        var go = DroneManager.Current?.Go;
        if (go == null || !Settings.S.HideOwnDrone)
        {
            // Restore before dropping the list, or renderers still forced off would stay hidden.
            Show();
            _root = null;
            _renderers.Clear();
            return;
        }

        Hook();
        _scan -= dt;
        // A different drone rescans at once; otherwise a rescan runs every 0.5 s, so renderers
        // added to or removed from the drone are picked up.
        if (go != _root || _scan <= 0f)
        {
            _scan = 0.5f;
            // Restored before the list is rebuilt, since renderers left out of the new list would
            // otherwise stay forced off.
            Show();
            _root = go;
            _renderers.Clear();
            try
            {
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    if (r != null) _renderers.Add(r);
            }
            catch (System.Exception e)
            {
                Log.Once("Hiding the drone from its camera", e);
            }
        }
    }

    private static void Hook()
    {
        if (_hooked) return;
        // Set before subscribing, so a failed subscription is not retried every frame.
        _hooked = true;
        try
        {
            _onCam = new System.Action<ScriptableRenderContext, Camera>(OnBeginCamera);
            RenderPipelineManager.beginCameraRendering += _onCam;
        }
        catch (System.Exception e)
        {
            Log.Warn("Hiding the drone from its own camera is unavailable: " + e.Message);
        }
    }

    private static void OnBeginCamera(ScriptableRenderContext ctx, Camera cam)
    {
        try
        {
            if (_renderers.Count == 0 || cam == null) return;
            var dc = DroneManager.Current?.Camera.Cam;
            var isOwn = dc != null && cam.Pointer == dc.Pointer && Settings.S.HideOwnDrone;
            // Only a change is written: the drone's camera turns the renderers off, and the next
            // other camera turns them back on.
            if (isOwn == _off) return;
            _off = isOwn;
            foreach (var r in _renderers)
                if (r != null) r.forceRenderingOff = isOwn;
        }
        catch { }
    }

    private static void Show()
    {
        if (!_off) return;
        _off = false;
        foreach (var r in _renderers)
            try { if (r != null) r.forceRenderingOff = false; } catch { }
    }

    public static void Forget()
    {
        // The drone's renderers belong to a level that is going away - the references
        // stop being usable. Just lose them, the level change destroys the drone.
        _renderers.Clear();
        _root = null;
        _off = false;
    }
}
