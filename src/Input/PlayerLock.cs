using BoneLib;

namespace MavicDrone.Input;

/// <summary>
/// Holds the player's body still while flying: walking and jumping are switched off on the rig
/// and given back as they were when flying stops.
/// </summary>
internal static class PlayerLock
{
    static bool _locked, _movement, _jump;
    static Il2CppSLZ.Marrow.ControllerRig _rig;

    public static void Update(bool on)
    {
        if (on == _locked) return;
        var rig = Player.RigManager != null ? Player.RigManager.controllerRig : null;
        if (on)
        {
            if (rig == null) return;
            _rig = rig;
            _movement = rig.movementEnabled;
            _jump = rig.jumpEnabled;
            rig.movementEnabled = false;
            rig.jumpEnabled = false;
            _locked = true;
        }
        else Release();
    }

    /// <summary>After a level unload the rig is gone: nothing is given back, the next lock starts afresh.</summary>
    public static void Forget() { _locked = false; _rig = null; }

    /// <summary>Gives the body back now (on shutdown).</summary>
    public static void Release()
    {
        if (!_locked) return;
        if (_rig != null) { _rig.movementEnabled = _movement; _rig.jumpEnabled = _jump; }
        Forget();
    }
}

/// <summary>Stops the stick turning the player while flying (the stick turns the drone then).</summary>
internal static class TurnLock
{
    static bool _locked, _turn;
    static Il2CppSLZ.Marrow.ControllerRig _rig;

    public static void Update(bool on)
    {
        if (on == _locked) return;
        if (on)
        {
            var rig = Player.RigManager != null ? Player.RigManager.controllerRig : null;
            if (rig == null) return;
            _rig = rig;
            _turn = rig.turnEnabled;
            rig.turnEnabled = false;
            _locked = true;
        }
        else
        {
            if (_rig != null) _rig.turnEnabled = _turn;
            Forget();
        }
    }

    public static void Forget() { _locked = false; _rig = null; }
}
