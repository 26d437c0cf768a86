using MavicDrone.Settings;
using UnityEngine;

namespace MavicDrone.Screens;

/// <summary>
/// Builds the screen-space crosshair rectangles (the part that is the same on every image line).
/// Everything comes from the settings, so you can change the shape, size, colour, thickness and
/// opacity.
/// </summary>
internal static class Crosshair
{
    /// <summary>
    /// The whole white texture.
    /// </summary>
    private static readonly Rect Uv = new(0f, 0f, 1f, 1f);

    public static void Build(System.Collections.Generic.List<OverlayQuad> quads, int feedW, int feedH)
    {
        // Thickness and gap are in pixels of a 1080-pixel-high image.
        float pxH = 1f / 1080f;
        // A 1920x1080 feed gives 1.778, the width in height units.
        float aspect = (float)feedW / feedH;
        // A thickness of 3 gives 3/1080, about 0.0028 of the height.
        float t = S.CrossThickness * pxH;       // bar thickness
        float g = S.CrossGap * pxH;             // empty middle
        float len = S.CrossLength;              // bar length in height units
        Color color = new(S.CrossR, S.CrossG, S.CrossB, S.CrossOpacity);
        Color shadow = new(0f, 0f, 0f, S.CrossOpacity * 0.55f);
        float outline = 1.5f * pxH;             // optional shadow a pixel or two wide
        // Screen centre in height units, where x runs 0 to aspect.
        float cx = aspect * 0.5f, cy = 0.5f;

        var parts = new System.Collections.Generic.List<Rect>();   // height-unit rects
        var style = S.CrossStyle.Value;

        switch (style)
        {
            case CrosshairStyle.FullLines:
                // No gap: two full lines cross at the centre.
                if (g <= 0f)
                {
                    parts.Add(new Rect(0f, cy - t / 2f, aspect, t));
                    parts.Add(new Rect(cx - t / 2f, 0f, t, 1f));
                }
                else
                {
                    // With a gap, each half stops g short of the centre: at aspect 1.778 and g
                    // 0.01, the left bar is 0.879 wide.
                    parts.Add(new Rect(0f, cy - t / 2f, cx - g, t));
                    parts.Add(new Rect(cx + g, cy - t / 2f, aspect - cx - g, t));
                    parts.Add(new Rect(cx - t / 2f, 0f, t, cy - g));
                    parts.Add(new Rect(cx - t / 2f, cy + g, t, 1f - cy - g));
                }
                break;

            case CrosshairStyle.Cross:
                // A negative gap acts as 0 for this style.
                float gg = Mathf.Max(g, 0f);
                parts.Add(new Rect(cx - gg - len, cy - t / 2f, len, t));
                parts.Add(new Rect(cx + gg, cy - t / 2f, len, t));
                parts.Add(new Rect(cx - t / 2f, cy - gg - len, t, len));
                parts.Add(new Rect(cx - t / 2f, cy + gg, t, len));
                // Without a gap the four arms meet at the centre edge, so this fills the t-by-t
                // square between them.
                if (gg <= 0f) parts.Add(new Rect(cx - t / 2f, cy - t / 2f, t, t));   // centre dot
                break;

            case CrosshairStyle.Box:
                // A square of side 2 * len with all four edges drawn inside it.
                parts.Add(new Rect(cx - len, cy - len, len * 2f, t));                // top
                parts.Add(new Rect(cx - len, cy + len - t, len * 2f, t));            // bottom
                parts.Add(new Rect(cx - len, cy - len, t, len * 2f));                // left
                parts.Add(new Rect(cx + len - t, cy - len, t, len * 2f));            // right
                break;

            case CrosshairStyle.Brackets:
                // Each bracket arm is 45% of len. dx and dy pick the corner; arms always point
                // inward from it.
                float bl = len * 0.45f;
                foreach (float dx in new[] { -1f, 1f })
                    foreach (float dy in new[] { -1f, 1f })
                    {
                        float x = cx + dx * len, y = cy + dy * len;
                        // horizontal arm
                        parts.Add(new Rect(dx < 0 ? x : x - bl, dy < 0 ? y : y - t, bl, t));
                        // vertical arm
                        parts.Add(new Rect(dx < 0 ? x : x - t, dy < 0 ? y : y - bl, t, bl));
                    }
                break;
        }

        // A centre dot on top of the lines/cross (the Dot style is just a dot).
        if (S.CenterDot.Value || S.CrossStyle.Value == CrosshairStyle.Dot)
        {
            float d = S.CenterDotSize * pxH;
            parts.Add(new Rect(cx - d / 2f, cy - d / 2f, d, d));
        }

        // Small range ticks (only with the plain cross).
        if (S.RangeTicks.Value && S.CrossStyle.Value == CrosshairStyle.Cross)
        {
            // 10-pixel ticks at 0.1, 0.2, 0.3 and 0.4 height units from the centre, whatever the
            // cross length.
            float tl = 10f * pxH;
            for (int i = 1; i <= 4; i++)
            {
                float ofs = i * 0.1f;
                parts.Add(new Rect(cx - ofs - t / 2f, cy - tl / 2f, t, tl));
                parts.Add(new Rect(cx + ofs - t / 2f, cy - tl / 2f, t, tl));
                parts.Add(new Rect(cx - tl / 2f, cy - ofs - t / 2f, tl, t));
                parts.Add(new Rect(cx - tl / 2f, cy + ofs - t / 2f, tl, t));
            }
        }

        // Optional shadow under the pattern, so it shows on a bright sky too.
        if (S.CrossOutline.Value)
        {
            // Every shadow quad is added before any pattern quad, which keeps it underneath. Each
            // shadow grows 1.5 pixels on every side.
            foreach (var r in parts)
                AddHeight(quads, new Rect(r.x - outline, r.y - outline, r.width + 2 * outline, r.height + 2 * outline), aspect, shadow);
        }

        foreach (var r in parts) AddHeight(quads, r, aspect, color);
    }

    /// <summary>
    /// A target box around a point (0 to 1 on both axes, x left to right, y bottom to top): four thin
    /// lines, so it reads as a marked target rather than another crosshair.
    /// </summary>
    public static void AddRing(System.Collections.Generic.List<OverlayQuad> quads, Vector2 center, int feedH, float sizePx, Color c)
    {
        float aspect = FeedComposer.Aspect;
        float pxH = 1f / 1080f;
        float size = sizePx * pxH;
        float t = 2f * pxH;
        // x is scaled into height units here and AddHeight divides it back.
        float x = center.x * aspect, y = center.y;
        // Edges are 2 pixels thick and drawn inside the box of side 2 * size.
        AddHeight(quads, new Rect(x - size, y - size, 2 * size, t), aspect, c);          // top
        AddHeight(quads, new Rect(x - size, y + size - t, 2 * size, t), aspect, c);      // bottom
        AddHeight(quads, new Rect(x - size, y - size, t, 2 * size), aspect, c);          // left
        AddHeight(quads, new Rect(x + size - t, y - size, t, 2 * size), aspect, c);      // right
    }

    /// <summary>
    /// Adds a rectangle given in height units (x 0 to aspect, y 0 to 1, bottom to top) as a
    /// screen-space quad.
    /// </summary>
    private static void AddHeight(System.Collections.Generic.List<OverlayQuad> quads, Rect heightUnits, float aspect, Color c)
    {
        // Dividing x and width by aspect maps back to 0 to 1: x 0.889 at aspect 1.778 becomes 0.5.
        Rect r = new(heightUnits.x / aspect, heightUnits.y, heightUnits.width / aspect, heightUnits.height);
        quads.Add(new OverlayQuad { Tex = Materials.White, Rect = r, Uv = Uv, Color = c });
    }
}
