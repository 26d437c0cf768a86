using System;
using System.Linq;
using HidSharp;
using UnityEngine;

namespace MavicDrone.Input;

/// <summary>
/// A PS4 (DualShock 4) or PS5 (DualSense) pad read straight over HID, USB or Bluetooth. Slot
/// 'index' is the index-th such pad found. No pad is looked for more than once every two seconds.
/// </summary>
internal static class PlayStationPad
{
    const int Sony = 0x054C;
    static readonly int[] DualShock4 = { 0x05C4, 0x09CC, 0x0BA0 };
    static readonly int[] DualSense = { 0x0CE6, 0x0DF2 };

    static HidStream _stream;
    static bool _dualSense;
    static int _index = -1;
    static float _nextScan;
    static byte[] _buf;
    static PsState _last;

    /// <summary>Which pad is being read, for the HUD and the log.</summary>
    public static string Name { get; private set; } = "PlayStation pad";

    public static bool TryRead(int index, out PsState state)
    {
        state = default;
        if (_stream != null && index != _index) Stop();
        if (_stream == null && !Open(index)) return false;
        try
        {
            // Several hundred reports arrive a second, so all that wait (up to 64) are read and the
            // newest kept; when none is waiting the last one still holds.
            for (int i = 0, n; i < 64 && (n = _stream.Read(_buf, 0, _buf.Length)) > 0; i++)
                if (Parse(_buf, n, _dualSense, out var s)) _last = s;
        }
        catch (TimeoutException) { }
        catch (Exception e)
        {
            Log.Warn(Name + " disconnected: " + e.Message);
            Stop();
            return false;
        }
        state = _last;
        return true;
    }

    static bool Open(int index)
    {
        if (Time.realtimeSinceStartup < _nextScan) return false;
        _nextScan = Time.realtimeSinceStartup + 2f;
        try
        {
            var pad = DeviceList.Local.GetHidDevices(Sony)
                .Where(d => DualShock4.Contains(d.ProductID) || DualSense.Contains(d.ProductID))
                .Skip(index).FirstOrDefault();
            if (pad == null || !pad.TryOpen(out _stream)) return false;
            _stream.ReadTimeout = 1;
            _dualSense = DualSense.Contains(pad.ProductID);
            _buf = new byte[Math.Max(64, pad.GetMaxInputReportLength())];
            _index = index;
            _last = default;
            Name = _dualSense ? "PS5 DualSense" : "PS4 DualShock 4";
            Log.Msg(Name + " found (slot " + index + ").");
            return true;
        }
        catch (Exception e)
        {
            Log.Debug("PlayStation pad scan: " + e.Message);
            _stream = null;
            return false;
        }
    }

    /// <summary>
    /// Reads one input report. USB reports start with id 0x01; Bluetooth full reports (0x11 on a
    /// DualShock 4, 0x31 on a DualSense) carry the same fields one or two bytes later.
    /// </summary>
    internal static bool Parse(byte[] r, int length, bool dualSense, out PsState s)
    {
        s = default;
        if (length < 1) return false;
        // A DualSense on Bluetooth sends a short 0x01 in the DualShock 4's order until its feature
        // report 0x05 is read; only its USB 0x01 is 64 bytes long.
        dualSense &= r[0] != 0x01 || length == 64;
        int o = r[0] == 0x01 ? 1 : r[0] == 0x11 && !dualSense ? 3 : r[0] == 0x31 && dualSense ? 2 : -1;
        if (o < 0 || length < o + (dualSense ? 10 : 9)) return false;

        static float Axis(byte b) => Mathf.Clamp((b - 127.5f) / 127.5f, -1f, 1f);
        s.LX = Axis(r[o]); s.LY = -Axis(r[o + 1]); s.RX = Axis(r[o + 2]); s.RY = -Axis(r[o + 3]);

        byte face, shoulders, special;
        if (dualSense) { s.L2 = r[o + 4] / 255f; s.R2 = r[o + 5] / 255f; face = r[o + 7]; shoulders = r[o + 8]; special = r[o + 9]; }
        else { face = r[o + 4]; shoulders = r[o + 5]; special = r[o + 6]; s.L2 = r[o + 7] / 255f; s.R2 = r[o + 8] / 255f; }

        // The d-pad is a hat: 0 up, then clockwise in eighths, 8 released.
        int hat = face & 0x0F;
        s.Up = hat == 7 || hat == 0 || hat == 1;
        s.Right = hat >= 1 && hat <= 3;
        s.Down = hat >= 3 && hat <= 5;
        s.Left = hat >= 5 && hat <= 7;
        s.Square = (face & 0x10) != 0; s.Cross = (face & 0x20) != 0; s.Circle = (face & 0x40) != 0; s.Triangle = (face & 0x80) != 0;
        s.L1 = (shoulders & 0x01) != 0; s.R1 = (shoulders & 0x02) != 0;
        s.Options = (shoulders & 0x20) != 0; s.L3 = (shoulders & 0x40) != 0; s.R3 = (shoulders & 0x80) != 0;
        s.Touchpad = (special & 0x02) != 0;
        return true;
    }

    public static void Stop()
    {
        try { _stream?.Dispose(); } catch { }
        _stream = null;
        _index = -1;
    }
}
