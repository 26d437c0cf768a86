using System;
using System.Collections.Generic;
using MavicDrone.Drone;
using MavicDrone.Settings;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using Object = UnityEngine.Object;

namespace MavicDrone.Screens;

/// <summary>
/// The in-headset screen: a set of quads carrying the composed feed and its HUD text, placed in
/// front of the head, over the left wrist, left where it was put, or in front of the eye camera.
/// </summary>
internal static class VrScreen
{
    /// <summary>
    /// Built once by EnsureRoot and rebuilt whenever Unity reports it destroyed, for example along
    /// with a camera it was parented under.
    /// </summary>
    private static GameObject _root;
    private static GameObject _bezel;
    private static TMP_FontAsset _font;
    /// <summary>
    /// Once set, the World anchor stops moving the screen. Only OnPilotChanged(true) clears it.
    /// </summary>
    private static bool _placedInWorld;
    /// <summary>
    /// Forget all GameObjects and cached components, destroying the meshes and materials still alive.
    /// </summary>
    private static void ForgetObjects()
    {
        // Only the meshes and materials are destroyed here; the GameObjects go with _root.
        foreach (var q in _quads)
        {
            if (q.Mat != null) Object.Destroy(q.Mat);
            if (q.Mesh != null) Object.Destroy(q.Mesh);
        }
        _quads.Clear(); _texts.Clear();
        if (_bezelMat != null) Object.Destroy(_bezelMat);
        if (_bezelMesh != null) Object.Destroy(_bezelMesh);
        _bezelMat = null; _bezelMesh = null; _bezel = null; _eye = null;
    }
    private static bool _announced;
    private static bool _snapNext = true;

    public static void OnPilotChanged(bool piloting)
    {
        // The next placement jumps straight to its target instead of gliding over from the last
        // pose.
        _snapNext = true;
        _announced = false;
        // Starting to pilot lets a World screen be placed again in front of the head.
        if (piloting) _placedInWorld = false;
    }

    /// <summary>
    /// The picture's height follows its width through the feed's own aspect, so the screen stays
    /// the right shape whether the mission has three instruments or a map and a chart.
    /// </summary>
    public static void LateUpdate(float dt)
    {
        var d = DroneManager.Current;
        bool show = S.VrScreen && d != null && d.Camera.Feed != null
            && (DroneManager.Piloting || !S.VrOnlyWhenPiloting);
        // The watch-face anchor only shows while piloting.
        if (!DroneManager.Piloting && S.VrScreenAnchor.Value == VrAnchor.WatchFace) show = false;
        var head = DroneManager.Head;
        bool first = show && head != null && S.VrScreenAnchor.Value == VrAnchor.FirstPerson;
        // This runs before the early return so BodyHider also gets false when the screen goes
        // away.
        BodyHider.Update(first && S.HideBody, d?.Camera.Cam, _root != null ? _root.transform : null);
        if (!show || head == null)
        {
            if (_root != null) _root.SetActive(false);
            _snapNext = true;
            return;
        }
        EnsureRoot();
        _root.SetActive(true);

        if (!_announced)
        {
            _announced = true;
            string where = first
                ? $"Headset view: first person, {S.Fov.Value:0} degree picture (eye camera '{(EyeCamera() != null ? EyeCamera().name : "not found, using your head")}')."
                : $"Headset screen on: {S.VrScreenAnchor.Value}, {S.VrWidth.Value:0.0} m wide, {S.VrDistance.Value:0.0} m in front of you.";
            Log.Msg(where);
        }

        float aspect = d.Camera.Aspect;
        float w, h;
        Transform under = null;
        if (first)
        {
            var eye = EyeCamera();
            under = eye != null ? eye.transform : head;
        }

        // Match the real camera exactly. The eye camera has no targetTexture, so within its own
        // fov the composed frame and what the headset would see are the same proportions; sizing
        // the quad any other way is what produced "half the screen" against "the other half".
        // Rendering that frame with the feed's own aspect is what keeps 4:3 the right shape and
        // 16:10 the right shape, rather than stretching one into the other's proportion.
        // The fov comes from the widget's own settings now, composed into the picture and mirrored
        // onto the screen's camera, instead of a hard-coded number here.
        float hfov = S.Fov;
        if (under != null)
        {
            // A plane 2 m away that fills fov degrees is 2·2·tan(fov/2) tall. With fov 90 and size
            // 1, h = 4 m, and at aspect 1.6, w = 6.4 m. The clamp keeps tan far from its blow-up
            // at 180.
            h = 4f * Mathf.Tan(Mathf.Clamp(hfov, 20f, 150f) * 0.5f * Mathf.Deg2Rad) * S.FirstPersonSize;
            w = h * aspect;
            var t = _root.transform;
            // Reparents only on change, keeping local values.
            if (t.parent != under) t.SetParent(under, false);
            // The 2 m here is what the factor 4 above assumes.
            t.localPosition = new Vector3(0f, 0f, 2f);
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
        }
        else
        {
            // Under a scene camera the root belonged to that scene. DontDestroyOnLoad again keeps
            // it across loads, and the snap stops it lerping from the old pose.
            if (_root.transform.parent != null) { _root.transform.SetParent(null, true); Object.DontDestroyOnLoad(_root); _snapNext = true; }
            w = S.VrScreenAnchor.Value == VrAnchor.LeftWrist ? S.WristWidth.Value : S.VrWidth.Value;
            h = w / aspect;
            Place(head, dt, w);
        }
        // This fills FeedComposer.Quads and Texts, so it must come before the drawing below.
        FeedComposer.Build(d, false);

        // +z points away from the head, so the bezel sits 2 mm behind the content.
        _bezel.transform.localPosition = new Vector3(0f, 0f, 0.002f);
        if (under != null)
        {
            // In first person there is no surround: the black disappears a little deeper than the content
            // so it only shows above, below and beside it like borders.
            Materials.SetColor(_bezelMat, new Color(0f, 0f, 0f, 1f));
            _bezel.transform.localScale = new Vector3(w * 10f, h * 10f, 1f);
        }
        else
        {
            Materials.SetColor(_bezelMat, new Color(0.02f, 0.02f, 0.025f, 0.95f));
            // Adds a 3% margin all round plus a strip of 1.5% of the width. With w = 1 and h =
            // 0.625: 1.03 × 0.659.
            _bezel.transform.localScale = new Vector3(w * 1.03f, h * 1.03f + w * 0.015f, 1f);
        }

        int used = 0;
        // Slots are reused by index, and any left over from a larger frame are hidden after the
        // loop.
        for (int i = 0; i < FeedComposer.Quads.Count; i++, used++)
            DrawQuad(GetQuad(used), FeedComposer.Quads[i], w, h, i);
        for (int i = used; i < _quads.Count; i++) _quads[i].Go.SetActive(false);

        DrawTexts(w, h);
    }

    private static void Place(Transform head, float dt, float width)
    {
        Vector3 pos; Quaternion rot; float k;
        switch (S.VrScreenAnchor.Value)
        {
            case VrAnchor.LeftWrist:
            {
                // Over the left wrist, lifted along world up so it clears the watch.
                Transform wrist = null;
                try { wrist = BoneLib.Player.LeftHand != null ? BoneLib.Player.LeftHand.transform : null; } catch (Exception) { }
                // With no left hand, control falls through to the head-follow placement below.
                if (wrist == null) break;
                // The lift grows with size: a 0.2 m screen rises 0.07 + 0.06 = 0.13 m.
                pos = wrist.position + Vector3.up * (0.07f + width * 0.30f);
                Vector3 away = head.position - wrist.position;
                // Nudged a hair towards the face so it reads as held, not planted.
                pos += away.normalized * 0.02f;
                // Facing away from the head shows the quad's front to the eye.
                rot = Quaternion.LookRotation(pos - head.position, Vector3.up);
                _root.transform.SetPositionAndRotation(pos, rot);
                return;
            }

            case VrAnchor.World:
                // Keep it where you left it. Leaving the drone does not pack your screen up.
                if (_placedInWorld) return;
                // Placed once, snapping, then left alone on later frames.
                _placedInWorld = true; _snapNext = true;
                break;
        }

        // Forward follows your head including looking up and down. The screen stays upright and
        // square rather than tilting with the head.
        Vector3 fwd = head.forward;
        Vector3 up = Vector3.up;
        // This is zero when looking straight up or down, and the side offset then drops out.
        Vector3 across = Vector3.Cross(up, fwd); // sideways, along the screen's plane
        Vector3 side = across.normalized;
        pos = head.position
            + fwd * S.VrDistance
            + up * S.VrHeightOffset
            + side * S.VrSideOffset;
        rot = Quaternion.LookRotation(pos - head.position, Vector3.up);

        // 0 follows instantly, higher is more lazy.
        k = S.VrFollowSmoothing.Value <= 0f || _snapNext ? 1f : 1f - Mathf.Exp(-(31f - S.VrFollowSmoothing) * 0.5f * dt);
        if (S.VrScreenAnchor.Value == VrAnchor.World) k = 1f;
        _snapNext = false;
        _root.transform.SetPositionAndRotation(Vector3.Lerp(_root.transform.position, pos, k), Quaternion.Slerp(_root.transform.rotation, rot, k));
    }

    /// <summary>
    /// The camera rendered to the headset itself, which is what the player is actually looking
    /// through. Unity does not give you a stereo matrix on an ordinary camera, so this has to be
    /// found rather than asked for.
    ///
    /// Three things are true of it, whichever order you look at them, and each rejects a wrong one:
    /// it renders to the display rather than to a texture; it draws the world rather than one
    /// layer of it; and it is not ours.
    /// </summary>
    private static Camera _eye;
    private static Material _bezelMat;
    private static Mesh _bezelMesh;
    internal static Camera EyeCamera()
    {
        try
        {
            // The cache holds while the camera stays active and enabled; otherwise a new search
            // runs.
            if (_eye != null && _eye.isActiveAndEnabled) return _eye;
            _eye = null;

            var own = DroneManager.Current?.Camera.Cam;
            var main = Camera.main;

            // The main camera wins when it is a stereo camera itself. Otherwise the deepest stereo
            // camera is taken, then the main camera, then the deepest ordinary one.
            bool mainIsGood = main != null && main.targetTexture == null && (main.cullingMask & 1) != 0 && main != own;
            if (mainIsGood && main.stereoEnabled) return _eye = main;

            Camera stereo = null, widest = null;
            foreach (var c in Camera.allCameras)
            {
                if (c == null || c == own || c.targetTexture != null || (c.cullingMask & 1) == 0) continue;
                if (c.stereoEnabled) { if (stereo == null || c.depth > stereo.depth) stereo = c; }
                else if (widest == null || c.depth > widest.depth) widest = c;
            }
            // Null when nothing qualifies, and callers then fall back to the head.
            _eye = stereo ?? (mainIsGood ? main : widest);
        }
        catch (Exception e) { Log.Once("Finding the headset camera", e); _eye = null; }
        return _eye;
    }

    private static void EnsureRoot()
    {
        if (_root != null) return;
        ForgetObjects();
        Log.Step("building VR screen");

        _root = new GameObject("MavicDroneScreen");
        _root.layer = DroneCamera.ScreenLayer; // UI, so it is left alone by culling that ignores the rest
        Object.DontDestroyOnLoad(_root);

        // Queue order sets draw order: bezel 4000, feed layers 4001 upward, HUD text 4600.
        _bezel = MakeQuad("Bezel", out _bezelMesh, out _bezelMat, 4000);
        Materials.SetColor(_bezelMat, new Color(0.02f, 0.02f, 0.025f, 0.95f));
    }

    /// <summary>An unlit quad under the screen's root, drawn on top of everything at the given queue.</summary>
    private static GameObject MakeQuad(string name, out Mesh mesh, out Material mat, int queue)
    {
        var go = new GameObject(name);
        go.layer = DroneCamera.ScreenLayer;
        go.transform.SetParent(_root.transform, false);

        mesh = new Mesh { name = name };
        mesh.vertices = new Il2CppStructArray<Vector3>(new[]
        {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3( 0.5f, -0.5f, 0f),
            new Vector3(-0.5f,  0.5f, 0f), new Vector3( 0.5f,  0.5f, 0f),
        });
        mesh.uv = new Il2CppStructArray<Vector2>(new[]
        {
            new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1),
        });
        // Two triangles over the four corners, wound to face the eye along the root's −z.
        mesh.triangles = new Il2CppStructArray<int>(new[] { 0, 3, 1, 3, 0, 2 });
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;

        var mr = go.AddComponent<MeshRenderer>();
        mat = Materials.Overlay(null, Color.white, queue);
        AlwaysOnTop(mat);
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return go;
    }

    private static void AlwaysOnTop(Material m)
    {
        // Depth testing is turned off, so the screen draws over world geometry.
        m.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
        if (m.HasProperty("_ZTest")) m.SetFloat("_ZTest", (float)CompareFunction.Always);
        if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
    }

    private static readonly List<QuadSlot> _quads = new();
    private static readonly List<TextMeshPro> _texts = new();

    private sealed class QuadSlot
    {
        public GameObject Go;
        public Mesh Mesh;
        public Material Mat;
        /// <summary>
        /// An impossible rect, so the first DrawQuad always writes the UVs.
        /// </summary>
        public Rect LastUv = new Rect(-1, -1, -1, -1);
    }

    private static QuadSlot GetQuad(int i)
    {
        while (_quads.Count <= i)
        {
            var s = new QuadSlot();
            s.Go = MakeQuad("Layer" + _quads.Count, out s.Mesh, out s.Mat, 4001 + _quads.Count);
            _quads.Add(s);
        }
        return _quads[i];
    }

    private static void DrawQuad(QuadSlot slot, OverlayQuad q, float w, float h, int layer)
    {
        slot.Go.SetActive(true);
        var r = q.Rect;
        // 2D rect y is down; the quad's local y is up, hence the flip.
        slot.Go.transform.localPosition = new Vector3((r.center.x - 0.5f) * w, (0.5f - r.center.y) * h, -0.00004f * layer);
        // The floor keeps the scale from reaching zero on an empty rect.
        slot.Go.transform.localScale = new Vector3(Mathf.Max(r.width * w, 1e-5f), Mathf.Max(r.height * h, 1e-5f), 1f);
        // Negated because the y flip reverses the rotation's sense.
        slot.Go.transform.localRotation = q.Rotation != 0f ? Quaternion.Euler(0f, 0f, -q.Rotation) : Quaternion.identity;

        if (slot.Mat.mainTexture != q.Tex) slot.Mat.mainTexture = q.Tex;
        Materials.SetColor(slot.Mat, q.Color);

        // The UV array is rebuilt only when the rect changes, not every frame.
        if (slot.LastUv != q.Uv)
        {
            slot.LastUv = q.Uv;
            var u = q.Uv;
            // Same winding as the quad, which keeps it facing the eye; bottom row is the screen's
            // y 0, i.e. the bottom of the texture, under the default v flip.
            slot.Mesh.uv = new Il2CppStructArray<Vector2>(new[]
            {
                new Vector2(u.xMin, u.yMin), new Vector2(u.xMax, u.yMin),
                new Vector2(u.xMin, u.yMax), new Vector2(u.xMax, u.yMax),
            });
        }
    }

    private static void DrawTexts(float w, float h)
    {
        // Once it fails stop trying: this runs every frame and the log would be unreadable, and a
        // failing frame must never take the picture with it.
        if (Log.HasFailed("VR HUD text")) return;
        Log.Safe("VR HUD text", () =>
        {
            // A plain reference test, so the font search runs only while nothing is stored.
            // Unity's null test on the next line catches a destroyed font.
            if ((object)_font == null) _font = FindFont();
            if (_font == null) throw new Exception("No TextMeshPro font found in the game.");

            int i = 0;
            for (; i < FeedComposer.Texts.Count; i++)
            {
                var t = FeedComposer.Texts[i];
                var tmp = GetText(i);
                tmp.gameObject.SetActive(true);
                tmp.text = t.Text;
                tmp.color = t.Color;
                // Text scales with screen height: size 0.05 on a 1 m screen gives 0.5.
                tmp.fontSize = t.Size * h * 10f;
                tmp.alignment = Align(t.Anchor);
                var rt = tmp.rectTransform;
                // Lines don't wrap; 94% of the width leaves a margin for the pivot.
                rt.sizeDelta = new Vector2(w * 0.94f, h * 0.5f);
                rt.pivot = Pivot(t.Anchor);
                // Same flip as the quads: the composed y is down, the screen's local y is up.
                rt.localPosition = new Vector3((t.Pos.x - 0.5f) * w, (0.5f - t.Pos.y) * h, -0.007f);
            }
            for (; i < _texts.Count; i++) _texts[i].gameObject.SetActive(false);
        });
    }

    /// <summary>
    /// Any ordinary font the game has, for the HUD text. The first font found is the fallback;
    /// a mono, Roboto or Liberation font is taken as soon as one turns up.
    /// </summary>
    internal static TMP_FontAsset FindFont()
    {
        Log.Step("finding a font for the VR HUD");
        var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        TMP_FontAsset pick = null;
        foreach (var f in all)
        {
            if (f == null) continue;
            // The first non-null font is kept unless a preferred name turns up.
            pick ??= f;
            var n = f.name.ToLowerInvariant();
            if (n.Contains("mono") || n.Contains("roboto") || n.Contains("liberation")) { pick = f; break; }
        }
        return pick;
    }

    private static TextMeshPro GetText(int i)
    {
        while (_texts.Count <= i)
        {
            var go = new GameObject("HudText" + _texts.Count) { layer = DroneCamera.ScreenLayer };
            go.transform.SetParent(_root.transform, false);
            var tmp = go.AddComponent<TextMeshPro>();
            tmp.font = _font;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.fontStyle = FontStyles.Bold;
            try { tmp.outlineWidth = 0.18f; tmp.outlineColor = new Color32(0, 0, 0, 150); } catch { }
            // Above every feed layer's queue.
            tmp.fontMaterial.renderQueue = 4600;
            AlwaysOnTop(tmp.fontMaterial);
            _texts.Add(tmp);
        }
        return _texts[i];
    }

    /// <summary>
    /// Any other anchor, including MiddleCenter, is centred.
    /// </summary>
    private static TextAlignmentOptions Align(TextAnchor a) => a switch
    {
        TextAnchor.UpperLeft => TextAlignmentOptions.TopLeft,
        TextAnchor.UpperCenter => TextAlignmentOptions.Top,
        TextAnchor.UpperRight => TextAlignmentOptions.TopRight,
        TextAnchor.MiddleLeft => TextAlignmentOptions.Left,
        TextAnchor.MiddleRight => TextAlignmentOptions.Right,
        TextAnchor.LowerLeft => TextAlignmentOptions.BottomLeft,
        TextAnchor.LowerCenter => TextAlignmentOptions.Bottom,
        TextAnchor.LowerRight => TextAlignmentOptions.BottomRight,
        _ => TextAlignmentOptions.Center,
    };

    private static Vector2 Pivot(TextAnchor a) => a switch
    {
        TextAnchor.UpperLeft => new Vector2(0, 1), TextAnchor.UpperCenter => new Vector2(0.5f, 1), TextAnchor.UpperRight => new Vector2(1, 1),
        TextAnchor.MiddleLeft => new Vector2(0, .5f), TextAnchor.MiddleRight => new Vector2(1, .5f),
        TextAnchor.LowerLeft => new Vector2(0, 0), TextAnchor.LowerCenter => new Vector2(0.5f, 0), TextAnchor.LowerRight => new Vector2(1, 0),
        _ => new Vector2(0.5f, 0.5f),
    };

    public static void Destroy()
    {
        if (_root != null) Object.Destroy(_root);
        _root = null;
        // A quad kept its mesh and material from the last build, and a new _root makes new ones;
        // forgetting them here is what otherwise leaves the next build drawing through dead handles.
        ForgetObjects();
    }
}
