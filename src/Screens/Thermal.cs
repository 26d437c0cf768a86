/*
 * Grades the drone camera's picture through a global URP volume on an otherwise unused volume
 * layer, and paints players and NPCs with one shared white material only while that camera
 * renders. Update runs each frame: it builds the volume once, hooks the render-pipeline callbacks
 * once, turns on post processing and the layer for the camera, reapplies the grading, and rescans
 * bodies every two seconds. ScanBodies fills _targets with each renderer's original and all-white
 * material arrays. OnBegin swaps the white arrays in for the drone camera and OnEnd restores the
 * originals, with _swapped pairing the two. Any exception sets _failed, which nothing here clears.
 */
using System.Collections.Generic;
using MavicDrone.Drone;
using MavicDrone.Net;
using MavicDrone.Settings;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;

namespace MavicDrone.Screens;

/// <summary>
/// The thermal camera mode. A global post-processing volume on a free layer grades the
/// drone camera's picture (grey, high contrast, bloom), and players and NPCs have their
/// materials swapped for one shared white material while the drone's camera renders.
/// </summary>
internal static class Thermal
{
    private static GameObject _go;
    private static VolumeProfile _profile;
    private static ColorAdjustments _color;
    private static Bloom _bloom;
    private static MotionBlur _motion;
    private static DepthOfField _dof;
    /// <summary>
    /// -1 means no layer has been chosen yet; Build sets it before SetupCamera shifts by it.
    /// </summary>
    private static int _layer = -1;
    private static bool _failed;
    private static readonly List<Swap> _targets = new();
    /// <summary>
    /// Native pointers of renderers already in _targets, so a rescan never adds the same renderer
    /// twice.
    /// </summary>
    private static readonly HashSet<nint> _seen = new();
    private static bool _hooked;
    private static bool _on;
    private static Camera _cam;

    // Actors are heated by replacing their materials with one shared white material,
    // set around the drone's own render and restored afterwards.
    private static UnityEngine.Material _hot;
    private static float _scan;
    private static bool _swapped;
    private sealed class Swap
    {
        public UnityEngine.Renderer R;
        /// <summary>
        /// Hot has the same length as Original with every slot set to the shared white material, so
        /// each submesh still gets a material.
        /// </summary>
        public Il2CppReferenceArray<UnityEngine.Material> Original, Hot;
    }

    public static bool Active => _on;

    public static void Update(UnityEngine.Camera droneCam, float dt)
    {
        // Needs a camera, the network rule allowing thermal, and no earlier failure.
        bool want = droneCam != null && Net.Rules.Thermal && !_failed;
        _cam = droneCam;
        if (!want)
        {
            if (_on) TurnOff(droneCam);
            return;
        }
        try
        {
            // _go is built once and reused, since Build marks it DontDestroyOnLoad.
            if (_go == null) Build();
            Hook();
            SetupCamera(droneCam, true);
            Apply();
            _scan -= dt;
            if (_scan <= 0f)
            {
                // _scan starts at 0, so the first active frame scans at once; after that, at dt
                // 0.016 a rescan comes about every 125 frames.
                _scan = 2f;
                ScanBodies();
            }
            _on = true;
        }
        catch (System.Exception e)
        {
            // Stays set, so later Updates take the !want branch and never retry.
            _failed = true;
            Log.Warn("Thermal camera unavailable: " + e.Message);
            DroneManager.Notify("Thermal unavailable", "This level's graphics don't support it. See MavicDrone.log");
            // Guarded because TurnOff touches the same camera setup that may have just thrown.
            try { TurnOff(droneCam); } catch { }
        }
    }

    private static void TurnOff(UnityEngine.Camera cam)
    {
        _on = false;
        if (_go != null) _go.SetActive(false);
        if (cam != null) SetupCamera(cam, false);
        _targets.Clear();
        _seen.Clear();
    }

    // The volume layers of the headset eye camera, or the default layer when there is none.
    private static int EyeVolumeMask()
    {
        var eye = VrScreen.EyeCamera();
        // 1 is bit 0, the Default layer.
        if (eye == null) return 1;
        var d = eye.GetComponent<UniversalAdditionalCameraData>();
        return d != null ? d.volumeLayerMask.value : 1;
    }

    private static void Build()
    {
        // Pick the second-highest layer (from 31 down to 8) that the eye camera's
        // volume mask does not use.
        int eyeMask = EyeVolumeMask();
        _layer = -1;
        bool seen = false;
        // Example: if the eye mask uses bits 0 and 31, then 31 is skipped, 30 is the first free
        // layer and is passed over, and 29 is chosen. With nothing used above 7, layer 30 is
        // chosen.
        for (int l = 31; l >= 8; l--)
        {
            if ((eyeMask & (1 << l)) != 0) continue;
            if (!seen) { seen = true; continue; }
            _layer = l;
            break;
        }
        // Caught in Update, which then marks thermal as failed.
        if (_layer < 0) throw new System.InvalidOperationException("no free volume layer");
        _go = new GameObject("VELMENIX Mavic Thermal");
        _go.layer = _layer;
        Object.DontDestroyOnLoad(_go);
        _profile = ScriptableObject.CreateInstance(Il2CppType.Of<VolumeProfile>()).Cast<VolumeProfile>();
        _profile.name = "VELMENIX Mavic Thermal";
        _color = _profile.Add(Il2CppType.Of<ColorAdjustments>(), true).Cast<ColorAdjustments>();
        _bloom = _profile.Add(Il2CppType.Of<Bloom>(), true).Cast<Bloom>();
        // Motion blur and depth of field are optional; if adding one throws, it stays null and
        // Apply skips it.
        try { _motion = _profile.Add(Il2CppType.Of<MotionBlur>(), true).Cast<MotionBlur>(); }
        catch { _motion = null; }
        try { _dof = _profile.Add(Il2CppType.Of<DepthOfField>(), true).Cast<DepthOfField>(); }
        catch { _dof = null; }
        var vol = _go.AddComponent<Volume>();
        vol.isGlobal = true;
        // Higher priority makes this volume's overrides win over lower-priority volumes that set
        // the same parameters.
        vol.priority = 210;
        vol.weight = 1f;
        vol.sharedProfile = _profile;
        Log.Msg($"Thermal camera ready (volume layer {_layer}).");
    }

    private static void SetupCamera(UnityEngine.Camera cam, bool on)
    {
        var data = cam.GetComponent<UniversalAdditionalCameraData>()
                   ?? cam.gameObject.AddComponent<UniversalAdditionalCameraData>();
        if (data == null) return;
        // Post processing only while on; the volume mask is the eye camera's plus our own layer.
        if (_go != null) _go.SetActive(on);
        // Each value is written only when it differs, since this runs every frame.
        if (data.renderPostProcessing != on) data.renderPostProcessing = on;
        if (on)
        {
            // The camera keeps the level's volumes and also sees ours, e.g. eye mask 1 with layer
            // 29 gives 1 | (1 << 29).
            int want = EyeVolumeMask() | (1 << _layer);
            if (data.volumeLayerMask.value != want) data.volumeLayerMask =
                new LayerMask { value = want };
            if (data.stopNaN) data.stopNaN = false;
        }
    }

    private static void Apply()
    {
        float contrast = S.ThermalContrast;
        _color.active = true;
        _color.saturation.value = -100f;
        // Example: a contrast setting of 2 gives 56; a setting of 4 gives 112, which is clamped to
        // 100.
        _color.contrast.value = UnityEngine.Mathf.Clamp(28f * contrast, 0f, 100f);
        _color.postExposure.value = -0.55f;
        _color.colorFilter.value = new Color(0.96f, 1f, 0.97f, 1f);
        _color.hueShift.value = 0f;
        _bloom.active = true;
        _bloom.intensity.value = 1.4f;
        _bloom.threshold.value = 0.8f;
        if (_motion != null)
        {
            // Active at zero intensity, so this volume's override replaces any motion blur from
            // lower-priority volumes; depth of field is switched off the same way.
            _motion.active = true;
            _motion.intensity.value = 0f;
        }
        if (_dof != null)
        {
            _dof.active = true;
            _dof.mode.value = DepthOfFieldMode.Off;
        }
    }

    private static UnityEngine.Material HotMaterial()
    {
        // Created once and shared by every swapped slot; ScanBodies sets its colour.
        if (_hot != null) return _hot;
        _hot = Materials.Overlay(null, UnityEngine.Color.white, 2450);
        _hot.name = "VELMENIX Thermal body heat";
        _hot.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
        return _hot;
    }

    private static void ScanBodies()
    {
        // Destroyed renderers compare equal to null and are dropped.
        _targets.RemoveAll(t => t.R == null);
        UnityEngine.Material hot = HotMaterial();
        // Layer 5 is the game's UI layer and is skipped.
        void AddRenderers(UnityEngine.Component root)
        {
            // Inactive children are skipped here and can be picked up by a later scan once they
            // are active.
            foreach (var r in root.GetComponentsInChildren<UnityEngine.Renderer>(false))
            {
                if (r == null || !r.enabled || _seen.Contains(r.Pointer)) continue;
                if (r.gameObject.layer == 5) continue;
                // Only mesh and skinned mesh renderers are heated; other renderer kinds keep their
                // materials.
                if (r.TryCast<SkinnedMeshRenderer>() == null && r.TryCast<MeshRenderer>() == null) continue;
                var original = r.sharedMaterials;
                if (original == null || original.Length == 0) continue;
                var swapped = new Il2CppReferenceArray<UnityEngine.Material>(original.Length);
                for (int i = 0; i < original.Length; i++) swapped[i] = hot;
                _targets.Add(new Swap { R = r, Original = original, Hot = swapped });
                _seen.Add(r.Pointer);
            }
        }
        float glow = S.ThermalGlow;
        // Reapplied each scan, so a glow setting change shows within two seconds; blue is 3% lower
        // than red and green.
        Materials.SetColor(hot, new UnityEngine.Color(glow, glow, glow * 0.97f, 1f));
        // Separate try blocks let NPCs still be scanned when the player pass fails.
        try { foreach (var rig in UnityEngine.Object.FindObjectsOfType<RigManager>()) if (rig != null) AddRenderers(rig); }
        catch (System.Exception e) { Log.Once("Thermal players", e); }
        try { foreach (var brain in UnityEngine.Object.FindObjectsOfType<AIBrain>()) if (brain != null) AddRenderers(brain); }
        catch (System.Exception e) { Log.Once("Thermal NPCs", e); }
    }

    private static void Hook()
    {
        if (_hooked)
        {
            return;
        }

        // Hooked once and never removed; OnBegin and OnEnd filter by camera and state instead.
        _hooked = true;
        // The delegates are kept in static fields so they stay referenced while subscribed.
        _onBegin = new System.Action<ScriptableRenderContext, UnityEngine.Camera>(OnBegin);
        _onEnd = new System.Action<ScriptableRenderContext, UnityEngine.Camera>(OnEnd);
        RenderPipelineManager.beginCameraRendering += _onBegin;
        RenderPipelineManager.endCameraRendering += _onEnd;
    }

    private static Il2CppSystem.Action<ScriptableRenderContext, UnityEngine.Camera> _onBegin, _onEnd;

    private static void OnBegin(ScriptableRenderContext ctx, UnityEngine.Camera cam)
    {
        try
        {
            // Only the drone camera sees heated bodies; every other camera renders the normal
            // materials.
            if (!_on || cam == null || _cam == null || cam.Pointer != _cam.Pointer) return;
            foreach (var t in _targets)
                if (t.R != null) t.R.sharedMaterials = t.Hot;
            // Tells OnEnd that a restore is due for this camera.
            _swapped = true;
        }
        catch { }
    }

    private static void OnEnd(ScriptableRenderContext ctx, UnityEngine.Camera cam)
    {
        try
        {
            // Restored whenever a swap is pending, even if the mode was turned off in between.
            if (!_swapped || cam == null || _cam == null || cam.Pointer != _cam.Pointer) return;
            foreach (var t in _targets)
                if (t.R != null) t.R.sharedMaterials = t.Original;
            _swapped = false;
        }
        catch { }
    }

    public static void Forget()
    {
        // Renderers of a level that is being torn down - the references aren't
        // safe to touch. Drop them without restoring.
        _targets.Clear();
        _seen.Clear();
        // With _targets cleared there is nothing to restore, so the pending flag is dropped too.
        _swapped = false;
        _on = false;
        // The volume object survives level loads, so it is only deactivated; SetupCamera
        // reactivates it when thermal runs again.
        if (_go != null) _go.SetActive(false);
    }
}
