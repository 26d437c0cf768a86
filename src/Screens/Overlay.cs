using UnityEngine;

namespace MavicDrone.Screens;

/// <summary>One textured quad of the composed feed: Rect in 0..1 of the frame with y down.</summary>
internal struct OverlayQuad
{
    public Texture Tex;
    public Rect Rect;
    public Rect Uv;
    public Color Color;
    /// <summary>Degrees, around the quad's centre.</summary>
    public float Rotation;
}

/// <summary>One text of the composed feed: Pos in 0..1 of the frame with y down, Size a share of the frame height.</summary>
internal struct OverlayText
{
    public string Text;
    public Vector2 Pos;
    public TextAnchor Anchor;
    public float Size;
    public Color Color;
}
