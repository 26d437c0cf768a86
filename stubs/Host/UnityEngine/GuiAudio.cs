// Stand-in for Unity's IMGUI and audio. GUI calls are recorded per frame so the Game's `screen`
// command can print what the PC monitor shows; audio sources keep their settings and play nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class Event
    {
        public EventType type { get; set; } = EventType.Repaint;
        public static Event current { get; set; }
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string t) { text = t; }
    }

    public class GUIStyleState { public Color textColor { get; set; } = Color.white; }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        /// <summary>An estimate from the font size: glyphs about 0.55 of the size wide, lines 1.2 high.</summary>
        public Vector2 CalcSize(GUIContent c)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2((c?.text?.Length ?? 0) * size * 0.55f, size * 1.2f);
        }
    }

    public static class GUI
    {
        /// <summary>What the last OnGUI pass drew, in order.</summary>
        public static readonly List<string> Drawn = new List<string>();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static void DrawTexture(Rect r, Texture t) => DrawTexture(r, t, ScaleMode.StretchToFill);
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) => DrawTexture(r, t, m, true);
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alpha) =>
            Drawn.Add($"texture {Name(t)} {r} color {color}");
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) => DrawTextureWithTexCoords(r, t, uv, true);
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv, bool alpha) =>
            Drawn.Add($"texture {Name(t)} {r} uv {uv.x:0.##},{uv.y:0.##},{uv.width:0.##},{uv.height:0.##} color {color}");
        public static void Label(Rect r, string text) => Drawn.Add($"label \"{text}\" {r}");
        public static void Label(Rect r, GUIContent c, GUIStyle s) => Drawn.Add($"label \"{c?.text}\" {r} size {s?.fontSize} color {s?.normal.textColor}");
        public static void Label(Rect r, string text, GUIStyle s) => Label(r, new GUIContent(text), s);
        static string Name(Texture t) => t == null ? "(none)" : string.IsNullOrEmpty(t.name) ? t.GetType().Name : t.name;
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.Translate(-(Vector3)pivot) * GUI.matrix;
        }
    }

    public class AudioClip : Object
    {
        float[] _data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offset) { Array.Copy(data, 0, _data, offset, Math.Min(data.Length, _data.Length - offset)); return true; }
        public bool SetData(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> data, int offset) => SetData(data.ToArray(), offset);
        public bool GetData(float[] data, int offset) { Array.Copy(_data, offset, data, 0, Math.Min(data.Length, _data.Length - offset)); return true; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public bool playOnAwake { get; set; } = true;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying { get; private set; }
        public float time { get; set; }
        float _startedAt;
        /// <summary>
        /// Here isPlaying stays true until Stop and time never advances, even past the clip's end.
        /// Unity clears isPlaying when a non-looping clip finishes.
        /// </summary>
        public void Play() { isPlaying = true; _startedAt = Time.time; }
        /// <summary>
        /// The delay is ignored and playback counts as started at once, unlike Unity, which waits
        /// that many samples.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) { isPlaying = true; _startedAt = Time.time + delay; }
        public void Stop() => isPlaying = false;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public class AudioListener : Behaviour { }
}
