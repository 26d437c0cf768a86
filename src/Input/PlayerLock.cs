using System;
using BoneLib;
using Il2CppSLZ.Marrow;

namespace MavicDrone.Input;

/// <summary>
/// Holds the player's body still while flying: walking and jumping are switched off on the rig
/// and given back as they were when flying stops.
/// </summary>
internal static class PlayerLock
{
    static readonly RigSwitch Movement = new(r => r.movementEnabled, (r, v) => r.movementEnabled = v);
    static readonly RigSwitch Jump = new(r => r.jumpEnabled, (r, v) => r.jumpEnabled = v);

    public static void Update(bool on) { Movement.Update(on); Jump.Update(on); }

    /// <summary>After a level unload the rig is gone: nothing is given back, the next lock starts afresh.</summary>
    public static void Forget() { Movement.Forget(); Jump.Forget(); }

    /// <summary>Gives the body back now (on shutdown).</summary>
    public static void Release() { Movement.Release(); Jump.Release(); }
}

/// <summary>Stops the stick turning the player while flying (the stick turns the drone then).</summary>
internal static class TurnLock
{
    static readonly RigSwitch Turn = new(r => r.turnEnabled, (r, v) => r.turnEnabled = v);

    public static void Update(bool on) => Turn.Update(on);

    public static void Forget() => Turn.Forget();
}

/// <summary>One switch of the player's rig: saved and turned off while locked, then given back as it was.</summary>
internal sealed class RigSwitch
{
    readonly Func<ControllerRig, bool> _get;
    readonly Action<ControllerRig, bool> _set;
    bool _locked, _was;
    ControllerRig _rig;

    public RigSwitch(Func<ControllerRig, bool> get, Action<ControllerRig, bool> set) { _get = get; _set = set; }

    public void Update(bool on)
    {
        if (on == _locked) return;
        if (!on) { Release(); return; }
        var rig = Player.RigManager != null ? Player.RigManager.controllerRig : null;
        if (rig == null) return;
        _rig = rig;
        _was = _get(rig);
        _set(rig, false);
        _locked = true;
    }

    public void Forget() { _locked = false; _rig = null; }

    public void Release()
    {
        if (_locked && _rig != null) _set(_rig, _was);
        Forget();
    }
}
