// Part of the Game stand-in: its hand on the XInput stand-in (stubs/xinput), plugging a pad in and holding its controls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Game
{
    public static class Pad
    {
        [StructLayout(LayoutKind.Sequential)]
        struct Gamepad { public ushort Buttons; public byte LeftTrigger, RightTrigger; public short LX, LY, RX, RY; }

        [StructLayout(LayoutKind.Sequential)]
        public struct Vibration { public ushort Left, Right; }

        /// <summary>
        /// Windows' own xinput1_4.dll exports neither XInputStandInSet nor XInputStandInVibration,
        /// so these calls work only with the library this program loads under that name.
        /// </summary>
        [DllImport("xinput1_4.dll")] static extern void XInputStandInSet(uint index, int plugged, ref Gamepad pad);
        [DllImport("xinput1_4.dll")] static extern void XInputStandInVibration(uint index, out Vibration v);

        static readonly Dictionary<string, ushort> Buttons = new Dictionary<string, ushort>
        {
            ["up"] = 0x0001, ["down"] = 0x0002, ["left"] = 0x0004, ["right"] = 0x0008, ["start"] = 0x0010, ["back"] = 0x0020,
            ["l3"] = 0x0040, ["r3"] = 0x0080, ["lb"] = 0x0100, ["rb"] = 0x0200, ["a"] = 0x1000, ["b"] = 0x2000, ["x"] = 0x4000, ["y"] = 0x8000,
        };
        static Gamepad _pad;
        static uint _slot;

        /// <summary>`pad KEY=VALUE ...`: lx ly rx ry (-1..1), lt rt (0..1), a b x y lb rb up down left right start back l3 r3 (0/1), slot=N, off (unplug), none (let go).</summary>
        public static void Set(IEnumerable<string> pairs, TextWriter output)
        {
            int plugged = 1;
            foreach (var pair in pairs)
            {
                var kv = pair.Split('=');
                string k = kv[0].ToLowerInvariant();
                float v = kv.Length == 2 ? float.Parse(kv[1], CultureInfo.InvariantCulture) : 1f;
                short Stick() => (short)Math.Round(Math.Clamp(v, -1f, 1f) * 32767f);
                switch (k)
                {
                    case "lx": _pad.LX = Stick(); break;
                    case "ly": _pad.LY = Stick(); break;
                    case "rx": _pad.RX = Stick(); break;
                    case "ry": _pad.RY = Stick(); break;
                    case "lt": _pad.LeftTrigger = (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f); break;
                    case "rt": _pad.RightTrigger = (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f); break;
                    case "slot": _slot = (uint)v; break;
                    case "off": plugged = 0; break;
                    case "none": _pad = default; break;
                    default:
                        if (!Buttons.TryGetValue(k, out ushort b)) { output.WriteLine("Unknown pad input " + k); break; }
                        _pad.Buttons = v > 0.5f ? (ushort)(_pad.Buttons | b) : (ushort)(_pad.Buttons & ~b);
                        break;
                }
            }
            XInputStandInSet(_slot, plugged, ref _pad);
        }

        public static Vibration Rumble { get { XInputStandInVibration(_slot, out var v); return v; } }
    }
}
