namespace MavicDrone.Input;

/// <summary>One frame of pilot input after deadzone, expo and the settings: sticks and buttons.</summary>
public struct DroneInputState
{
    public float Forward, Strafe, Lift, Yaw;
    public bool AnyStickInput, PrecisionHeld, CamUpHeld, CamDownHeld, ZoomInHeld, ZoomOutHeld;
    public bool ZoomInPressed, ZoomOutPressed, SnapDownPressed, DropPressed, CyclePressed, CycleBackPressed;
    public bool LoadPressed, DropModePressed, LasePressed, RecenterPressed, PreviewPressed, ThermalPressed, PilotTogglePressed;
}

/// <summary>A PlayStation pad's state: sticks -1..1 with +Y up, triggers 0..1, buttons.</summary>
public struct PsState
{
    public float LX, LY, RX, RY, L2, R2;
    public bool L1, R1, L3, R3, Up, Down, Left, Right, Cross, Circle, Square, Triangle, Options, Touchpad;
}
