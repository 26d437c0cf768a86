using System;
using System.Runtime.InteropServices;
using MavicDrone.Input;
using MavicDrone.Settings;
using UnityEngine;

namespace MavicDrone.Input;

/// <summary>
/// A gamepad, read the way Windows reports one.
///
/// What we read here never reaches the game: only the drone listens to it.
/// A PlayStation pad is read through its own reader first; anything else
/// that speaks XInput is read through XInput directly.
/// </summary>
internal static class Gamepad
{
    // XInput's face buttons are positional, not branded: west is always
    // the left face button, north is always the top one.
    private const ushort DpadUp = 0x0001;
    private const ushort DpadDown = 0x0002;
    private const ushort DpadLeft = 0x0004;
    private const ushort DpadRight = 0x0008;
    private const ushort Start = 0x0010;
    // Back (XINPUT_GAMEPAD_BACK): the thermal toggle.
    private const ushort Back = 0x0020;
    private const ushort LeftThumb = 0x0040;
    private const ushort RightThumb = 0x0080;
    private const ushort LeftShoulder = 0x0100;
    private const ushort RightShoulder = 0x0200;
    private const ushort FaceNorth = 0x8000;
    private const ushort FaceSouth = 0x1000;
    private const ushort FaceEast = 0x2000;
    private const ushort FaceWest = 0x4000;

    /// <summary>Which XInput library to call. Moves on to the next one when
    /// a library or its entry point is missing.</summary>
    static int _dll; // 0 xinput1_4, 1 xinput9_1_0, 2 nothing

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint GetState14(uint index, out XInputState state);

    [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState")]
    private static extern uint SetState14(uint index, ref XInputVibration vib);

    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
    private static extern uint GetState91(uint index, out XInputState state);

    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputSetState")]
    private static extern uint SetState91(uint index, ref XInputVibration vib);

    // Whether the last XInput read succeeded.
    public static bool Connected { get; private set; }

    public static string Source { get; private set; } = "none";

    private static bool Read(uint index, out XInputState state)
    {
        state = default;
        // Once both libraries have failed, XInput is never called again.
        if (_dll == 2) return false;
        try
        {
            uint r = _dll == 0 ? GetState14(index, out state) : GetState91(index, out state);
            // Zero is success. Any other code, including "not connected", reads as no pad.
            return r == 0;
        }
        catch (DllNotFoundException)
        {
            // This read fails, and the next call tries the next library. After the second failure
            // _dll reaches 2 and everything stops.
            _dll++;
            if (_dll == 2) Log.Warn("XInput is not available, so the gamepad is off.");
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            // A missing entry point also moves on to the next library, but without a warning.
            _dll++;
            return false;
        }
    }

    public static bool TryRead(int index, out RawInput raw)
    {
        // PlayStation's own route first. The XInput path below takes the
        // rest: a controller that answers both should never be read twice.
        if (PlayStationPad.TryRead(index, out PsState ps))
        {
            // The PlayStation reader gives triggers in 0..1, so the threshold applies unscaled
            // here.
            float thr = S.TriggerThreshold;
            raw = new RawInput
            {
                MoveStick = new Vector2(ps.RX, ps.RY),
                LiftStick = new Vector2(ps.LX, ps.LY),
                CamUp = ps.R1,
                CamDown = ps.L1,
                ZoomIn = ps.Up,
                ZoomOut = ps.Down,
                Drop = Debounce(ref _r2Ps, ps.R2, thr),
                Precision = ps.L2 >= thr,
                Cycle = ps.Right,
                CycleBack = ps.Left,
                Load = ps.Triangle,
                SnapDown = ps.R3,
                PilotToggle = ps.Options,
                Recenter = ps.Square,
                DropMode = ps.Cross,
                Lase = ps.Circle,
                Thermal = ps.Touchpad,
                Preview = ps.L3,
            };
            Source = PlayStationPad.Name;
            return true;
        }

        bool found = TryReadXInput(index, out raw);
        Source = found ? "XInput pad" : "none";
        return found;
    }

    // The right trigger's held state, one per route, so the PlayStation and
    // XInput reads never share a hysteresis state.
    static bool _r2Ps;
    static bool _r2X;

    /// <summary>
    /// When XInput has no pad, it is asked again only after a short wait
    /// rather than every frame.
    /// </summary>
    static float _nextProbe;

    private static bool TryReadXInput(int index, out RawInput raw)
    {
        raw = default;

        // While no pad answers, XInput is probed at most once per second of real time, so a paused
        // time scale doesn't stall the probe.
        if (!Connected && Time.realtimeSinceStartup < _nextProbe)
            return false;

        bool connected = Read((uint)index, out XInputState state);
        Connected = connected;
        if (!connected) _nextProbe = Time.realtimeSinceStartup + 1f;

        if (!connected) return false;

        XInputGamepad g = state.Gamepad;
        // XInput triggers are bytes 0..255. A threshold of 0.5 becomes 127.5, so 128 and above
        // counts.
        float trigThreshold = S.TriggerThreshold * 255f;
        raw = new RawInput
        {
            MoveStick = new Vector2(Axis(g.ThumbRX), Axis(g.ThumbRY)),
            LiftStick = new Vector2(Axis(g.ThumbLX), Axis(g.ThumbLY)),

            CamUp = (g.Buttons & RightShoulder) != 0,
            CamDown = (g.Buttons & LeftShoulder) != 0,
            ZoomIn = (g.Buttons & DpadUp) != 0,
            ZoomOut = (g.Buttons & DpadDown) != 0,
            Drop = Debounce(ref _r2X, g.RightTrigger / 255f, S.TriggerThreshold),
            Precision = g.LeftTrigger >= trigThreshold,
            Cycle = (g.Buttons & DpadRight) != 0,
            CycleBack = (g.Buttons & DpadLeft) != 0,
            Load = (g.Buttons & FaceNorth) != 0,
            SnapDown = (g.Buttons & RightThumb) != 0,
            PilotToggle = (g.Buttons & Start) != 0,
            Recenter = (g.Buttons & FaceWest) != 0,
            DropMode = (g.Buttons & FaceSouth) != 0,
            Lase = (g.Buttons & FaceEast) != 0,
            Thermal = (g.Buttons & Back) != 0,
            Preview = (g.Buttons & LeftThumb) != 0,
        };
        return true;
    }

    // A trigger counts as pressed at the threshold and stays pressed until
    // it falls well below it, so a trigger resting near the threshold
    // doesn't flicker.
    private static bool Debounce(ref bool held, float value, float threshold)
    {
        // Example with threshold 0.5: the trigger presses at 0.5 and stays held until it falls to
        // 0.225 or below.
        if (held) held = value > threshold * 0.45f;
        else held = value >= threshold;
        return held;
    }

    static float Axis(short v)
    {
        // The most negative short divided by 32767 comes to just under -1, hence the clamp.
        return Mathf.Clamp(v / 32767f, -1f, 1f);
    }

    // XInput vibration is two motors with 16-bit strengths. The grenade
    // call uses the same strength for both.
    public static void Rumble(int index, float strength, float seconds)
    {
        if (!Connected) return;
        // The longer of the remaining and requested times wins, so a short rumble can't cut off a
        // longer one.
        _rumbleLeft = Mathf.Max(_rumbleLeft, seconds);
        // Example: strength 0.5 gives 32767 on each motor.
        ushort v = (ushort)(Mathf.Clamp01(strength) * 65535f);
        SetVibration((uint)index, v, v);
        _rumbling = true;
    }

    static float _rumbleLeft;
    static bool _rumbling;

    public static void TickRumble(int index, float dt)
    {
        if (!_rumbling) return;
        _rumbleLeft -= dt;
        if (_rumbleLeft <= 0f)
        {
            _rumbling = false;
            // The motors are stopped explicitly, because XInput keeps the last vibration until it
            // is set again.
            SetVibration((uint)index, 0, 0);
        }
    }

    private static void SetVibration(uint index, ushort left, ushort right)
    {
        if (_dll == 2) return;
        try
        {
            var v = new XInputVibration { LeftMotor = left, RightMotor = right };
            if (_dll == 0) SetState14(index, ref v);
            else SetState91(index, ref v);
        }
        catch (Exception) { /* vibration is best effort and must never throw into the game */ }
    }

    /// <summary>
    /// These layouts must match XInput's native structs field for field, in order, or the
    /// marshalled values land in the wrong fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint PacketNumber;
        public XInputGamepad Gamepad;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputGamepad
    {
        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short ThumbLX;
        public short ThumbLY;
        public short ThumbRX;
        public short ThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputVibration
    {
        public ushort LeftMotor;
        public ushort RightMotor;
    }
}
