/*
 * Draws the drone feed overlay on the desktop screen through IMGUI. OnGUI acts only on Repaint
 * events and wraps Draw; the first drawing failure sets _broken and turns the view off for the
 * rest of the session. Draw asks FeedComposer.Build to refill the shared Quads and Texts lists and
 * picks a frame rect, either letterboxed fullscreen or a corner picture-in-picture. It then maps
 * each quad and then each text from 0-1 feed space into that frame. GUI.color and the cached
 * _style are shared state, so each draw sets them before use and the color is reset to white at
 * the end.
 */
using System;
using MavicDrone.Drone;
using MavicDrone.Settings;
using UnityEngine;

namespace MavicDrone.Screens
{
    /// <summary>
    /// The PC monitor view: the same FeedComposer output the headset screens show,
    /// drawn with IMGUI over the desktop, either fullscreen or as a picture-in-picture
    /// in one corner.
    /// </summary>
    internal static class DesktopView
    {
        /// <summary>
        /// Created on the first text draw and reused; font size, alignment and color are
        /// overwritten for every text, so nothing carries over between labels.
        /// </summary>
        private static GUIStyle _style;
        /// <summary>
        /// Reused for each label, with its text replaced before measuring and drawing.
        /// </summary>
        private static readonly GUIContent _content = new GUIContent();
        /// <summary>
        /// Set once rotation has thrown; from then on rotated quads are drawn unrotated.
        /// </summary>
        private static bool _noRotate;
        /// <summary>
        /// Set by the catch in OnGUI; once true, nothing is drawn for the rest of the session.
        /// </summary>
        private static bool _broken;

        public static void OnGUI()
        {
            if (_broken)
            {
                return;
            }

            // Repaint pass only; other IMGUI events have nothing to draw.
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            try
            {
                Draw();
            }
            catch (Exception e)
            {
                // One broken IMGUI call must not silence the headset view for the session.
                _broken = true;
                Log.Warn(
                    "PC monitor view turned off: the game's IMGUI can't draw it (" +
                    e.GetType().Name +
                    "). The headset view is not affected.");
            }
        }

        // Split out so every drawing failure is caught in OnGUI.
        private static void Draw()
        {
            var drone = DroneManager.Current;
            // A null drone also lands here through the null-conditional, so nothing is drawn
            // without a live feed.
            if (S.Desktop.Value == DesktopMode.Off || drone?.Camera.Feed == null)
            {
                return;
            }

            if (S.DesktopOnlyWhenPiloting.Value && !DroneManager.Piloting)
            {
                return;
            }

            // Build clears and refills FeedComposer.Quads and Texts and recomputes Aspect from the
            // feed size, so Aspect is read only after it; passing true makes the base feed quad
            // fully opaque instead of using the VR opacity setting.
            FeedComposer.Build(drone, true);
            float feedAspect = FeedComposer.Aspect;

            Rect frame;
            if (S.Desktop.Value == DesktopMode.Fullscreen)
            {
                // The black backdrop fills the bars left by the aspect fit, using the white
                // texture tinted through GUI.color.
                GUI.color = Color.black;
                GUI.DrawTexture(
                    new Rect(0, 0, Screen.width, Screen.height),
                    Materials.White);

                // Fit by width first, then by height if too tall: a 4:3 feed on 1920x1080 gives fh
                // 1440, clamped to 1080 with fw 1440, centered at x 240.
                float fw = Screen.width;
                float fh = fw / feedAspect;
                if (fh > Screen.height)
                {
                    fh = Screen.height;
                    fw = fh * feedAspect;
                }

                frame = new Rect(
                    (Screen.width - fw) / 2, (Screen.height - fh) / 2, fw, fh);
            }
            else
            {
                // PiP width is a fraction of screen width, capped so its height leaves 32px:
                // PipSize 0.25 on 1920x1080 with a 16:9 feed gives 480x270, and bottom-right
                // places it at x 1424, y 794 with the 16px margin.
                float fw = Screen.width * S.PipSize.Value;
                float fh = fw / feedAspect;
                if (fh > Screen.height - 32)
                {
                    fh = Screen.height - 32;
                    fw = fh * feedAspect;
                }

                bool left =
                    S.PipCorner.Value == ScreenCorner.TopLeft ||
                    S.PipCorner.Value == ScreenCorner.BottomLeft;
                bool top =
                    S.PipCorner.Value == ScreenCorner.TopLeft ||
                    S.PipCorner.Value == ScreenCorner.TopRight;
                float x = left ? 16 : Screen.width - fw - 16;
                float y = top ? 16 : Screen.height - fh - 16;
                frame = new Rect(x, y, fw, fh);

                // Thin dark frame so the PiP reads against busy desktops.
                GUI.color = new Color(0f, 0f, 0f, 0.85f);
                GUI.DrawTexture(
                    new Rect(frame.x - 3, frame.y - 3, frame.width + 6, frame.height + 6),
                    Materials.White);
            }

            // Quad rects are fractions of the frame, so they scale in either mode; drawing in list
            // order keeps FeedComposer's layering.
            foreach (var q in FeedComposer.Quads)
            {
                GUI.color = q.Color;
                Rect r = new Rect(
                    frame.x + q.Rect.x * frame.width,
                    frame.y + q.Rect.y * frame.height,
                    q.Rect.width * frame.width,
                    q.Rect.height * frame.height);

                // Snap sub-pixel hairlines to a 1px bar so they stay visible
                // on small views.
                if (r.width < 1f) { r.x -= (1f - r.width) / 2f; r.width = 1f; }
                // Mirrors the width check: a 0.4px height grows to 1px and y moves up by 0.3, so
                // the bar stays centered where it was.
                if (r.height < 1f) { r.y -= (1f - r.height) / 2f; r.height = 1f; }

                // Only rotated quads pay for saving and restoring the GUI matrix.
                if (q.Rotation != 0f && !_noRotate)
                {
                    // The matrix is restored after the draw so the rotation does not carry into
                    // later quads; if rotation threw, this quad is drawn unrotated.
                    Matrix4x4 saveMatrix = GUI.matrix;
                    try
                    {
                        GUIUtility.RotateAroundPivot(q.Rotation, r.center);
                    }
                    catch (Exception e)
                    {
                        _noRotate = true;
                        Log.Warn("PC view can't rotate icons: " + e.Message);
                    }

                    // Uv selects or tiles the texture region, and alphaBlend true mixes the quad
                    // over what is already drawn.
                    GUI.DrawTextureWithTexCoords(r, q.Tex, q.Uv, true);
                    GUI.matrix = saveMatrix;
                }
                else
                {
                    GUI.DrawTextureWithTexCoords(r, q.Tex, q.Uv, true);
                }
            }

            // Clears the tint left by the last quad before the labels draw.
            GUI.color = Color.white;
            if (_style == null)
            {
                _style = new GUIStyle { richText = false, wordWrap = false, fontStyle = FontStyle.Bold };
            }

            foreach (var overlayText in FeedComposer.Texts)
            {
                // Text size is a fraction of frame height with a 9px floor: Size 0.04 in a 270px
                // PiP gives 10.8, rounded to 11.
                _style.fontSize = Mathf.Max(9, Mathf.RoundToInt(overlayText.Size * frame.height));
                _style.alignment = overlayText.Anchor;
                _style.normal.textColor = overlayText.Color;

                Vector2 pos = new Vector2(
                    frame.x + overlayText.Pos.x * frame.width,
                    frame.y + overlayText.Pos.y * frame.height);
                _content.text = overlayText.Text;
                // Measured after the font size is set, since CalcSize depends on it.
                Vector2 sz = _style.CalcSize(_content);

                Rect r = new Rect(pos.x, pos.y, sz.x, sz.y);
                // Pos is the anchor point, so the rect is shifted by the measured size: centered
                // anchors move left by half the width, right anchors by the full width, and left
                // or upper anchors need no shift.
                if (IsCenter(overlayText.Anchor))
                    r.x -= sz.x / 2;
                else if (IsRight(overlayText.Anchor))
                    r.x -= sz.x;
                if (IsMiddle(overlayText.Anchor))
                    r.y -= sz.y / 2;
                else if (IsLower(overlayText.Anchor))
                    r.y -= sz.y;

                // Drop shadow.
                Color shadow = new Color(0, 0, 0, overlayText.Color.a * 0.8f);
                // The shadow is drawn first, offset 1px right and down, so the real text lands on
                // top of it.
                _style.normal.textColor = shadow;
                GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), _content, _style);
                _style.normal.textColor = overlayText.Color;
                GUI.Label(r, _content, _style);
            }
            // Leaves GUI.color white so later IMGUI drawing is not tinted by this view.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Column and row tests on TextAnchor, used to offset labels in Draw.
        /// </summary>
        private static bool IsCenter(TextAnchor a) =>
            a == TextAnchor.UpperCenter || a == TextAnchor.MiddleCenter || a == TextAnchor.LowerCenter;

        private static bool IsRight(TextAnchor a) =>
            a == TextAnchor.UpperRight || a == TextAnchor.MiddleRight || a == TextAnchor.LowerRight;

        private static bool IsMiddle(TextAnchor a) =>
            a == TextAnchor.MiddleLeft || a == TextAnchor.MiddleCenter || a == TextAnchor.MiddleRight;

        private static bool IsLower(TextAnchor a) =>
            a == TextAnchor.LowerLeft || a == TextAnchor.LowerCenter || a == TextAnchor.LowerRight;
    }
}
