using BoneLib;
using MavicDrone.Settings;
using UnityEngine;

namespace MavicDrone.Input;

/// <summary>
/// The VR controllers, read through the player rig. The mapping is the one the HUD's controls hint
/// shows: right stick moves, left stick climbs and turns, B/A tilt the camera, Y/X zoom, left grip
/// picks the munition, left trigger loads, a full pull of the right trigger drops, left stick click
/// (held) toggles flying and right stick click points the camera down. Holding the right grip flies
/// slow and turns B into thermal, the left trigger into recenter, the left grip into the drop mode
/// and the right stick click into the range finder.
/// </summary>
internal static class QuestControllers
{
    public static bool TryRead(out RawInput raw)
    {
        raw = default;
        var left = Player.LeftController;
        var right = Player.RightController;
        if (left == null || right == null) return false;

        bool rightGrip = right.GetSecondaryInteractionButtonAxis() >= S.GripThreshold;
        bool leftGrip = left.GetSecondaryInteractionButtonAxis() >= S.GripThreshold;
        bool leftTrigger = left.GetPrimaryInteractionButtonAxis() >= S.TriggerThreshold;
        bool rightClick = right.GetThumbStickDown();

        raw = new RawInput
        {
            MoveStick = right.GetThumbStickAxis(),
            LiftStick = left.GetThumbStickAxis(),
            CamUp = !rightGrip && right.GetBButton(),
            CamDown = right.GetAButton(),
            ZoomIn = left.GetBButton(),
            ZoomOut = left.GetAButton(),
            Drop = S.VrTriggerDrop && right.GetPrimaryInteractionButtonAxis() >= S.VrDropPull,
            Cycle = !rightGrip && leftGrip,
            Load = !rightGrip && leftTrigger,
            SnapDown = !rightGrip && rightClick,
            Precision = rightGrip,
            PilotToggle = left.GetThumbStickDown(),
            Recenter = rightGrip && leftTrigger,
            DropMode = rightGrip && leftGrip,
            Lase = rightGrip && rightClick,
            Thermal = rightGrip && right.GetBButton(),
        };
        return true;
    }

    /// <summary>Both controllers buzz at the strength (0..1) for the time given.</summary>
    public static void Rumble(float strength, float seconds)
    {
        strength = Mathf.Clamp01(strength);
        Player.LeftController?.HapticAction(strength, seconds);
        Player.RightController?.HapticAction(strength, seconds);
    }
}
