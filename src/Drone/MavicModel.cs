using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace MavicDrone.Drone;

/// <summary>
/// The drone's and the munitions' model files, embedded as MavicData.&lt;file&gt; beside the effect
/// files. A .mavmesh is text, one record a line ('#' starts a comment):
///   mavmesh 1                                    first line, the format version
///   marker NAME X Y Z                            a named point of the model
///   part NAME MATERIAL PX PY PZ AX AY AZ SPIN RADIUS   starts a part: pivot, spin axis, spin direction, radius
///   v X Y Z U V                                  a vertex of the current part, relative to its pivot
///   t A B C                                      a triangle of the current part's vertices
/// </summary>
internal static class MavicModel
{
    /// <summary>One piece of a model, placed at its pivot.</summary>
    internal sealed class Part
    {
        public string Name;
        public string Material;
        public Vector3 Pivot;
        public Vector3 Axis;
        public float Spin;
        public float Radius;
        public Mesh Mesh;
    }

    private const string DroneFile = "mavic3";

    private static bool _loaded, _available;
    private static readonly List<Part> _parts = new();
    private static readonly Dictionary<string, Vector3> _markers = new();
    private static Vector3 _min, _max;
    private static Material _glass;

    /// <summary>True once the drone's own model has been read; a missing or bad file leaves it false.</summary>
    public static bool Available { get { Load(); return _available; } }
    public static IEnumerable<Part> Parts { get { Load(); return _parts; } }
    public static IDictionary<string, Vector3> Markers { get { Load(); return _markers; } }
    public static Vector3 BoundsMin { get { Load(); return _min; } }
    public static Vector3 BoundsMax { get { Load(); return _max; } }

    private static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            int v = ReadMeshFile(DroneFile + ".mavmesh", "Mavic ", _parts, _markers, out _min, out _max);
            _available = true;
            Log.Msg($"Loaded the Mavic 3 model ({v} vertices).");
        }
        catch (FileNotFoundException) { Log.Debug("No Mavic 3 model file, using the simple drone."); }
        catch (Exception e) { Log.Error("The Mavic 3 model could not be read, using the simple drone.", e); }
    }

    /// <summary>A marker of the drone model, or the fallback when the model has none by that name.</summary>
    public static Vector3 Marker(string name, Vector3 fallback) => Markers.TryGetValue(name, out var p) ? p : fallback;

    public static Material BodyMaterial(Color tint)
    {
        var m = MakeLitMaterial("Mavic body", LoadTexture(DroneFile + "_co.png", false), LoadTexture(DroneFile + "_nohq.png", true), LoadTexture(DroneFile + "_mas.png", true));
        Materials.SetColor(m, tint);
        return m;
    }

    public static Material GlassMaterial()
    {
        if (_glass != null) return _glass;
        _glass = Materials.Lit(new Color(0.05f, 0.06f, 0.08f));
        _glass.name = "Mavic glass";
        if (_glass.HasProperty("_Smoothness")) _glass.SetFloat("_Smoothness", 0.95f);
        return _glass;
    }

    /// <summary>
    /// Reads a model file into parts and markers; min and max bound every vertex. Returns the vertex
    /// count. Throws FileNotFoundException for a missing file and FormatException for a bad one.
    /// </summary>
    public static int ReadMeshFile(string file, string meshNamePrefix, List<Part> parts, Dictionary<string, Vector3> markers, out Vector3 min, out Vector3 max) =>
        ReadMesh(file, FX.FxAssets.ReadResource(file) ?? throw new FileNotFoundException("No embedded model " + file, file), meshNamePrefix, parts, markers, out min, out max);

    /// <summary>Reads the text of a model file (named 'file' in errors); as ReadMeshFile.</summary>
    internal static int ReadMesh(string file, byte[] bytes, string meshNamePrefix, List<Part> parts, Dictionary<string, Vector3> markers, out Vector3 min, out Vector3 max)
    {
        var lines = System.Text.Encoding.UTF8.GetString(bytes).Split('\n');
        min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        max = -min;
        int count = 0, lineNo = 0;
        bool header = false;
        Part part = null;
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        var newParts = new List<Part>();
        var newMarkers = new Dictionary<string, Vector3>();

        void Finish()
        {
            if (part == null) return;
            part.Mesh = new Mesh { name = meshNamePrefix + part.Name };
            part.Mesh.vertices = verts.ToArray();
            part.Mesh.uv = uvs.ToArray();
            part.Mesh.triangles = tris.ToArray();
            part.Mesh.RecalculateNormals();
            part.Mesh.RecalculateBounds();
            newParts.Add(part);
            verts.Clear(); uvs.Clear(); tris.Clear();
        }

        foreach (string raw in lines)
        {
            lineNo++;
            string line = raw.Trim();
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash).Trim();
            if (line.Length == 0) continue;
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string Bad(string why) => $"{file} line {lineNo}: {why}";
            float F(int i) => i < w.Length && float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : throw new FormatException(Bad("expected a number at word " + (i + 1)));
            if (!header)
            {
                if (w[0] != "mavmesh" || w.Length < 2 || w[1] != "1") throw new FormatException(Bad("not a version 1 mavmesh file"));
                header = true;
                continue;
            }
            switch (w[0])
            {
                case "marker":
                    if (w.Length != 5) throw new FormatException(Bad("marker needs a name and 3 numbers"));
                    newMarkers[w[1]] = new Vector3(F(2), F(3), F(4));
                    break;
                case "part":
                    if (w.Length != 11) throw new FormatException(Bad("part needs a name, a material and 8 numbers"));
                    Finish();
                    part = new Part { Name = w[1], Material = w[2], Pivot = new Vector3(F(3), F(4), F(5)), Axis = new Vector3(F(6), F(7), F(8)), Spin = F(9), Radius = F(10) };
                    break;
                case "v":
                    if (part == null) throw new FormatException(Bad("vertex before any part"));
                    if (w.Length != 6) throw new FormatException(Bad("v needs 5 numbers"));
                    var p = new Vector3(F(1), F(2), F(3));
                    verts.Add(p); uvs.Add(new Vector2(F(4), F(5)));
                    min = Vector3.Min(min, part.Pivot + p); max = Vector3.Max(max, part.Pivot + p);
                    count++;
                    break;
                case "t":
                    if (part == null) throw new FormatException(Bad("triangle before any part"));
                    if (w.Length != 4) throw new FormatException(Bad("t needs 3 indices"));
                    for (int i = 1; i <= 3; i++)
                    {
                        if (!int.TryParse(w[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int k) || k < 0 || k >= verts.Count)
                            throw new FormatException(Bad("triangle index out of range"));
                        tris.Add(k);
                    }
                    break;
                default:
                    throw new FormatException(Bad("unknown record '" + w[0] + "'"));
            }
        }
        if (!header) throw new FormatException(file + ": empty file");
        Finish();
        if (count == 0) throw new FormatException(file + ": no vertices");
        parts.AddRange(newParts);
        foreach (var kv in newMarkers) markers[kv.Key] = kv.Value;
        return count;
    }

    /// <summary>An embedded PNG as a texture, or null when the file is missing or can't be decoded.</summary>
    public static Texture2D LoadTexture(string file, bool linear)
    {
        byte[] bytes = FX.FxAssets.ReadResource(file);
        if (bytes == null) return null;
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "Mavic " + file };
        if (!ImageConversion.LoadImage(t, bytes, false)) { Log.Warn("Could not decode " + file); return null; }
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return t;
    }

    /// <summary>A lit material with the model's albedo, normal and mask (metal, AO, smoothness) maps; a missing map is left out.</summary>
    public static Material MakeLitMaterial(string name, Texture2D albedo, Texture2D normal, Texture2D mask)
    {
        var m = Materials.Lit(Color.white);
        m.name = name;
        if (albedo != null)
            foreach (string n in new[] { "_BaseMap", "_MainTex" })
                if (m.HasProperty(n)) m.SetTexture(n, albedo);
        if (normal != null && m.HasProperty("_BumpMap")) { m.SetTexture("_BumpMap", normal); m.EnableKeyword("_NORMALMAP"); }
        if (mask != null && m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", mask);
        return m;
    }
}
