using System;
using MavicDrone.Input;
using MavicDrone.Settings;
using UnityEngine;

namespace MavicDrone.Input;

/// <summary>
/// Which pilot, if either, owns stick input right now.
///
/// Two drone scripts can both get sticks from the same controller, and if
/// both read it they fight over it and the aircraft shakes. The owner is
/// kept in one shared slot, set through Enter and cleared through Leave, so
/// each side can ask whether the other currently holds the sticks.
/// </summary>
internal static class DroneFocus
{
    /// <summary>
    /// AppDomain data is shared by every assembly in the process, so another drone script can read
    /// this slot by the same key without referencing this assembly.
    /// </summary>
    const string Key = "VELMENIX.DroneFocus";

    static string Get()
    {
        // Any failure to read counts as no owner.
        try { return AppDomain.CurrentDomain.GetData(Key) as string; }
        catch { return null; }
    }
    static void Set(string v)
    {
        try { AppDomain.CurrentDomain.SetData(Key, v); }
        catch { }
    }

    /// <summary>Whichever drone owns the sticks right now, or null.</summary>
    public static string Current => Get();

    /// <summary>
    /// Enter takes the sticks unconditionally and replaces whoever held them.
    /// </summary>
    public static void Enter(string me)
    {
        Set(me);
    }
    public static void Leave(string me)
    {
        // Clears only if this caller still owns the slot, so a drone that was already displaced
        // can't release the other drone's claim.
        if (Get() == me) Set(null);
    }
    public static bool OtherActive(string me)
    {
        string owner = Get();
        // No owner, or this caller as owner, is not "other".
        return owner != null && owner != me;
    }
}

/// <summary>
/// One frame of what the pilot is doing, as both drones need to read it.
/// </summary>
public struct RawInput
{
    // MoveStick: forward and sideways. LiftStick: climb and turn.
    public Vector2 MoveStick;
    public Vector2 LiftStick;

    // Camera tilt. Buttons, not the stick, because the stick pans the drone
    // every frame and that would make lining up a shot miserable.
    public bool CamUp;
    public bool CamDown;
    public bool ZoomIn;
    public bool ZoomOut;
    public bool Drop;

    public bool Cycle;
    public bool CycleBack;

    public bool Load;
    public bool SnapDown;

    // Hold it for precision: half speed and fine camera.
    public bool Precision;

    // Hold for a moment to come in and pick the sticks back up. Doing it on
    // the press was too easy to hit.
    public bool PilotToggle;

    // Bring the camera back to level and straight ahead.
    public bool Recenter;

    // Grenade drop mode.
    public bool DropMode;

    // Range finder.
    public bool Lase;

    // Camera preview.
    public bool Preview;
    // Thermal view.
    public bool Thermal;

    /// <summary>Anything held, or a stick deflected past the deadzone.</summary>
    public bool HasActivity(float deadzone)
        => MoveStick.magnitude > deadzone
        || LiftStick.magnitude > deadzone
        || CamUp || CamDown || ZoomIn || ZoomOut
        || Drop || Cycle || CycleBack || Load || SnapDown
        || Precision || PilotToggle || Recenter || DropMode
        || Lase || Preview || Thermal;

    /// <summary>
    /// Sticks are summed and then clamped to unit length: two full forward deflections give (0,1),
    /// and opposite deflections cancel. Buttons are held if either device holds them.
    /// </summary>
    public static RawInput Merge(RawInput a, RawInput b)
    {
        return new RawInput
        {
            MoveStick = Vector2.ClampMagnitude(a.MoveStick + b.MoveStick, 1f),
            LiftStick = Vector2.ClampMagnitude(a.LiftStick + b.LiftStick, 1f),
            CamUp = a.CamUp || b.CamUp,
            CamDown = a.CamDown || b.CamDown,
            ZoomIn = a.ZoomIn || b.ZoomIn,
            ZoomOut = a.ZoomOut || b.ZoomOut,
            Drop = a.Drop || b.Drop,
            Cycle = a.Cycle || b.Cycle,
            CycleBack = a.CycleBack || b.CycleBack,
            Load = a.Load || b.Load,
            SnapDown = a.SnapDown || b.SnapDown,
            Precision = a.Precision || b.Precision,
            PilotToggle = a.PilotToggle || b.PilotToggle,
            Recenter = a.Recenter || b.Recenter,
            DropMode = a.DropMode || b.DropMode,
            Lase = a.Lase || b.Lase,
            Preview = a.Preview || b.Preview,
            Thermal = a.Thermal || b.Thermal,
        };
    }
}

/// <summary>
/// Reads whatever the pilot is holding and reduces it to one DroneInputState.
///
/// In automatic mode only one device drives at a time: the gamepad or the
/// VR controllers, whichever was clearly used last, with a short wait
/// before switching so a controller resting slightly off zero can't take
/// over.
/// </summary>
public static class DroneInput
{
    static RawInput _prev;
    static float _toggleHeldFor;
    static bool _toggleFired;
    /// <summary>
    /// Starts above the 0.75 s hold-off, so the first switch of device isn't delayed.
    /// </summary>
    static float _sinceSwitch = 10f;
    static bool _lastWasGamepad;

    // What the last Update produced.
    public static DroneInputState State { get; private set; }
    public static string ActiveDevice { get; private set; } = "none";

    // Forget everything read so far; the next Update starts from a fresh first frame.
    public static void Clear()
    {
        // Clearing _primed makes the next Update seed _prev instead of reporting edges.
        State = default;
        _prev = default;
        _toggleHeldFor = 0f;
        _toggleFired = false;
        _primed = false;
    }

    public static void Update(float dt)
    {
        RawInput quest = default;
        RawInput pad = default;
        bool questConnected = false;
        bool padConnected = false;

        InputMode mode = S.Input.Value;
        // Only the devices the mode uses are polled.
        if (mode != InputMode.Gamepad) questConnected = QuestControllers.TryRead(out quest);
        if (mode != InputMode.QuestControllers) padConnected = Gamepad.TryRead(S.GamepadIndex, out pad);

        RawInput raw;
        switch (mode)
        {
            case InputMode.QuestControllers:
                raw = quest;
                ActiveDevice = questConnected ? "VR controllers" : "none";
                break;
            case InputMode.Gamepad:
                raw = pad;
                ActiveDevice = padConnected ? "Gamepad" : "none";
                break;
            case InputMode.Both:
                raw = RawInput.Merge(quest, pad);
                ActiveDevice = "Quest + gamepad";
                break;
            default:
            {
                _sinceSwitch += dt;
                // The 0.35 stick threshold is higher than a typical deadzone, so a stick resting
                // slightly off zero doesn't count as use.
                bool gamepadActive = padConnected && (pad.MoveStick.magnitude > 0.35f || pad.LiftStick.magnitude > 0.35f
                    || pad.CamUp || pad.CamDown || pad.ZoomIn || pad.ZoomOut || pad.Cycle || pad.CycleBack || pad.Load || pad.Drop || pad.SnapDown || pad.PilotToggle || pad.Recenter || pad.DropMode
                    || pad.Lase || pad.Preview || pad.Thermal);
                bool questActive = questConnected && (quest.MoveStick.magnitude > 0.35f || quest.LiftStick.magnitude > 0.35f
                    || quest.CamUp || quest.CamDown || quest.ZoomIn || quest.ZoomOut || quest.SnapDown || quest.PilotToggle || quest.Drop);

                // A switch happens only after 0.75 s since the last one, and only when one device
                // is active and the other idle. Using both at once keeps the current device.
                if (_sinceSwitch > 0.75f)
                {
                    if (!_lastWasGamepad && gamepadActive && !questActive)
                    {
                        _lastWasGamepad = true;
                        _sinceSwitch = 0f;
                    }
                    else if (_lastWasGamepad && questActive && !gamepadActive)
                    {
                        _lastWasGamepad = false;
                        _sinceSwitch = 0f;
                    }
                }

                // Never drive from a gamepad that is not there.
                if (!padConnected) _lastWasGamepad = false;
                // With no gamepad this reads the VR controllers, which are all-default when they
                // aren't connected.
                raw = _lastWasGamepad ? pad : quest;
                ActiveDevice = _lastWasGamepad ? "Gamepad" : questConnected ? "VR controllers" : "none";
                break;
            }
        }

        // Logged only when the device changes, not every frame.
        if (ActiveDevice != _lastLogged)
        {
            _lastLogged = ActiveDevice;
            Log.Msg("Drone controls: " + (ActiveDevice == "Gamepad" ? Gamepad.Source : ActiveDevice));
        }

        // While the other drone owns the sticks nothing is read here, and
        // once it lets go the sticks and buttons have to be released before
        // this drone takes anything, so a held stick can't carry over.
        bool frozen = DroneFocus.OtherActive("mavic");
        if (frozen) _waitRelease = true;
        else if (_waitRelease && !raw.HasActivity(0.5f)) _waitRelease = false;

        // _prev is kept current so nothing reads as just pressed when input resumes. A toggle
        // still held is marked as fired, so it can't fire on hand-back. State goes to default, so
        // the drone gets no input.
        if (frozen || _waitRelease) { _prev = raw; _toggleHeldFor = 0f; _toggleFired = raw.PilotToggle; State = default; return; }

        // Stick handedness is a pilot setting, so it is applied here rather
        // than being hard-wired: one place, and both drones read it.
        Vector2 move = raw.MoveStick;
        Vector2 lift = raw.LiftStick;
        // The swap comes before shaping, so inversion and sensitivity follow the axis role, not
        // the physical stick.
        if (S.SwapSticks) { Vector2 t = lift; lift = move; move = t; }

        var s = new DroneInputState
        {
            Forward = Shape(move.y) * (S.InvertForward ? -1f : 1f) * S.MoveSensitivity,
            Strafe = Shape(move.x) * (S.InvertStrafe ? -1f : 1f) * S.MoveSensitivity,
            Lift = Shape(lift.y) * (S.InvertLift ? -1f : 1f) * S.LiftSensitivity,
            Yaw = Shape(lift.x) * (S.InvertYaw ? -1f : 1f) * S.YawSensitivity,

            CamUpHeld = S.InvertTilt ? raw.CamDown : raw.CamUp,
            CamDownHeld = S.InvertTilt ? raw.CamUp : raw.CamDown,
            ZoomInHeld = raw.ZoomIn,
            ZoomOutHeld = raw.ZoomOut,

            ZoomInPressed = raw.ZoomIn && !_prev.ZoomIn,
            ZoomOutPressed = raw.ZoomOut && !_prev.ZoomOut,
            DropPressed = raw.Drop && !_prev.Drop,
            CyclePressed = raw.Cycle && !_prev.Cycle,
            CycleBackPressed = raw.CycleBack && !_prev.CycleBack,

            LoadPressed = raw.Load && !_prev.Load,
            SnapDownPressed = raw.SnapDown && !_prev.SnapDown,

            PrecisionHeld = raw.Precision,
            RecenterPressed = raw.Recenter && !_prev.Recenter,
            DropModePressed = raw.DropMode && !_prev.DropMode,
            LasePressed = raw.Lase && !_prev.Lase,
            PreviewPressed = raw.Preview && !_prev.Preview,
            ThermalPressed = raw.Thermal && !_prev.Thermal,
        };

        // A sensitivity above 1 can push an axis past full scale, so each axis is clamped back to
        // -1..1.
        s.Forward = Mathf.Clamp(s.Forward, -1f, 1f);
        s.Strafe = Mathf.Clamp(s.Strafe, -1f, 1f);
        s.Lift = Mathf.Clamp(s.Lift, -1f, 1f);
        s.Yaw = Mathf.Clamp(s.Yaw, -1f, 1f);
        // Shape returns exactly zero inside the deadzone, so an exact comparison to zero is enough
        // here.
        s.AnyStickInput = s.Forward != 0f || s.Strafe != 0f || s.Lift != 0f || s.Yaw != 0f;

        // Hold it a moment. A single press used to be enough, and a button
        // you are already holding to do something else is exactly where your
        // thumb sits.
        if (raw.PilotToggle)
        {
            _toggleHeldFor += dt;
            // This fires once per hold: on the first frame the hold time reaches PilotToggleHold,
            // then not again until the button is released.
            if (!_toggleFired && _toggleHeldFor >= S.PilotToggleHold)
            {
                s.PilotTogglePressed = true;
                _toggleFired = true;
            }
        }
        else
        {
            _toggleHeldFor = 0f;
            _toggleFired = false;
        }

        // Seed from the first frame rather than starting from zero. Otherwise
        // "just pressed" is true on the frame the drone comes out, for any
        // button the pilot is still holding from whatever started this.
        // _primed, not a value comparison against the defaults: a button
        // really being held all along would compare exactly as a first read
        // does and never be fired.
        if (!_primed) { _primed = true; _prev = raw; _toggleFired = raw.PilotToggle; State = default; return; }

        // _prev is updated last, so every "Pressed" above compares against the previous frame.
        _prev = raw;
        State = s;
    }

    // Set once the very first frame has been read.
    static bool _primed;

    static bool _waitRelease;

    static string _lastLogged;

    /// <summary>
    /// Example with deadzone 0.1 and expo 0.5: input 0.55 rescales to 0.5, then 0.5·0.5 + 0.5·0.125
    /// gives 0.3125. Full deflection stays 1 at any expo.
    /// </summary>
    static float Shape(float v)
    {
        float dz = S.Deadzone;
        float sign = Mathf.Sign(v);
        float a = Mathf.Abs(v);
        if (a <= dz) return 0f;
        a = Mathf.Clamp01((a - dz) / (1f - dz));

        // Expo: blends the linear response toward a cubic one.
        float e = S.Expo;
        a = (1f - e) * a + e * a * a * a;
        return sign * a;
    }

    public static void Rumble(float strength, float seconds)
    {
        // In Both and automatic modes both devices are asked to rumble.
        if (!S.Haptics) return;
        // Each device is asked independently, and only if the input mode uses it.
        if (S.Input.Value != InputMode.Gamepad) QuestControllers.Rumble(strength, seconds);
        if (S.Input.Value != InputMode.QuestControllers) Gamepad.Rumble(S.GamepadIndex, strength, seconds);
    }

    public static void Tick(float dt)
    {
        // Gamepad motors keep running until told to stop, so the rumble timer is counted down here
        // each frame.
        Gamepad.TickRumble(S.GamepadIndex, dt);
    }
}
