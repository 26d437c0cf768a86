using System;
using MavicDrone.Net;
using MavicDrone.Screens;
using MavicDrone.Settings;
using BoneLib;
using UnityEngine;
using Camera = UnityEngine.Camera;
using Object = UnityEngine.Object;

namespace MavicDrone.Drone
{
    /// <summary>
    /// Owns the current drone and runs it every frame. The mod only ever has one drone at a time.
    /// </summary>
    internal static class DroneManager
    {
        /// <summary>
        /// Null whenever no drone exists. Spawn sets it before the rig is built and clears it again
        /// if building fails.
        /// </summary>
        public static DroneRig? Current { get; private set; }

        /// <summary>True while the player is driving the drone and their own character is locked.</summary>
        public static bool Piloting { get; private set; }

        /// <summary>The player's head. Falls back to the main camera if the BoneLib rig isn't around.</summary>
        public static Transform? Head
        {
            get
            {
                // Any exception from BoneLib is swallowed here, and the main camera is used
                // instead.
                try
                {
                    Transform? bone = BoneLib.Player.Head;
                    if (bone != null) return bone;
                }
                catch (Exception) { }

                Camera? cam = Camera.main;
                return cam != null ? cam.transform : null;
            }
        }

        /// <summary>
        /// Vector3.zero when neither the BoneLib head nor a main camera exists.
        /// </summary>
        public static Vector3 HeadPosition => Head != null ? Head.position : Vector3.zero;

        /// <summary>
        /// Puts a drone a couple of metres in front of the player, at head height, facing the
        /// way they are looking. Replaces the one already in the air.
        /// </summary>
        public static void Spawn()
        {
            Transform? head = Head;
            if (head == null)
            {
                Notify("Can't spawn drone", "The player isn't loaded yet.");
                return;
            }

            if (!Rules.CanFlyMavic)
            {
                Notify("Not allowed", "The Fusion host hasn't made you a Mavic pilot.");
                return;
            }

            float wait = Rules.RespawnWait;
            // The wait only blocks while no drone is out, so replacing a live drone is never
            // delayed. A wait under half a second is ignored. A wait of 2.1 shows as 3 s.
            if (Current == null && wait > 0.5f)
            {
                Notify("Wait", $"You can spawn a new drone in {Mathf.CeilToInt(wait)} s (host rule).");
                return;
            }

            // Out of drones (host rule).
            if (Rules.DronesLeft <= 0)
            {
                Notify("No drones left", "You have used all the drones the Fusion host gave you.");
                return;
            }

            // Despawn drops the controls and records the despawn time. SetPiloting(true) at the
            // end takes the controls again.
            Despawn();

            // Keep the spawn at head height. Looking straight up or down leaves a flat vector
            // shorter than 0.1, so world forward is used instead and Normalize and LookRotation
            // always get a usable direction.
            Vector3 forward = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();

            Vector3 spawnPos = head.position + forward * S.SpawnDistance;
            // Face the way the player is looking when the drone appears, so flying forward
            // follows the gaze instead of the drone having to be turned around first.
            Log.Step("spawning drone");
            var rig = new DroneRig();
            Current = rig;
            try
            {
                rig.Spawn(spawnPos, Quaternion.LookRotation(forward).eulerAngles.y);
            }
            catch (Exception e)
            {
                Log.Error("The drone could not be spawned.", e);
                // This has its own try so a second failure cannot escape the catch.
                try { rig.Destroy(); } catch { }
                Current = null;
                Notify("Drone failed to spawn", "See UserData/MavicDrone.log");
                return;
            }
            Log.Msg("Drone spawned.");

            // The count is taken only after a successful spawn, so a failed one does not use up a
            // drone.
            Rules.OnSpawned();
            int left = Rules.DronesLeft;
            // int.MaxValue means no limit, so no count is shown. For left == 1 the notice reads "1
            // drone left".
            if (left < int.MaxValue)
                Notify("Drone spawned", left == 0 ? "That was your last drone (host rule)."
                    : $"{left} drone{(left == 1 ? "" : "s")} left (host rule).");

            SetPiloting(true);
        }

        /// <summary>Removes the drone from the world and gives up the controls.</summary>
        public static void Despawn()
        {
            if (Current == null) return;
            // Give up the controls while the drone still exists.
            SetPiloting(false);
            Current.Destroy();
            Current = null;
            Rules.LastDespawnTime = Time.time;
        }

        /// <summary>Flips between piloting and not. Bound to holding the left stick click.</summary>
        public static void TogglePilot() => SetPiloting(!Piloting);

        public static void SetPiloting(bool on)
        {
            // Rights are checked before any spawn is attempted.
            if (on && !Rules.CanFlyMavic)
            {
                Notify("Not allowed", "The Fusion host hasn't made you a Mavic pilot.");
                return;
            }
            if (on && Current == null)
            {
                Spawn();   // Spawn() pilots on its own once the drone exists.
                // Spawn may refuse or fail. When it succeeds it has already called back into this
                // method, so Piloting is on and the check below returns.
                if (Current == null) return;
            }
            // Repeating the current state is a no-op, so locks and notices aren't redone.
            if (Piloting == on) return;

            Piloting = on;
            // Only one companion drone flies at a time, so taking the controls here gives up
            // any other drone, the FPV drone included. The Mavic itself stays where it is.
            if (on) Input.DroneFocus.Enter("mavic");
            else Input.DroneFocus.Leave("mavic");
            Log.Msg(on ? "Flying the drone." : "Stopped flying.");

            // Start gentle: whatever the sticks were doing at the frame of the switch doesn't carry over.
            Input.DroneInput.Clear();
            Input.PlayerLock.Update(on && S.BlockPlayerInput);
            Input.TurnLock.Update(on && S.BlockPlayerInput);
            VrScreen.OnPilotChanged(on);

            if (on)
                Current?.Camera.Recenter();   // so the view starts where the drone is pointed

            Notify(on ? "Flying the drone" : "Stopped flying",
                on ? "Hold left stick click (Options on PS5) to stop flying."
                   : "You can move again. Hold left stick click to fly.");
        }

        // ------------------------------------------------------------------------
        // Frame tick
        // ------------------------------------------------------------------------

        /// <summary>Called every frame while the level is loaded (where the player can move).</summary>
        public static void Update(float dt)
        {
            Input.DroneInputState input = Input.DroneInput.State;

            // Input is polled once, in DroneInput. Nothing else reads the buttons directly, so two
            // handlers can never both fire on the same press.
            if (input.PilotTogglePressed)
                if (Current != null || Piloting) TogglePilot();

            // This is refreshed every frame, so a change to BlockPlayerInput takes effect
            // mid-flight.
            Input.PlayerLock.Update(Piloting && S.BlockPlayerInput);
            Input.TurnLock.Update(Piloting && S.BlockPlayerInput);

            // Another drone took the controls: give them up, the Mavic hovers where it is.
            if (Piloting && Input.DroneFocus.OtherActive("mavic"))
            {
                SetPiloting(false);
                Notify("FPV drone", "Switched to the FPV drone. The Mavic hovers where it is.");
            }

            if (Piloting && !Rules.CanFlyMavic)
            {
                SetPiloting(false);
                Current?.Land();
                Notify("Pilot rights removed", "The Fusion host stopped you flying the Mavic.");
            }

            OwnDroneHider.Update(dt);

            Thermal.Update(Piloting || !S.VrOnlyWhenPiloting ? Current?.Camera.Cam : null, dt);

            if (Current == null) return;
            var go = Current.Go;
            // Unity's == treats a destroyed GameObject as null.
            if (go == null)
            {
                // Something else destroyed it under us.
                Current = null;
                SetPiloting(false);
                return;
            }

            Current.Tick(dt, input, Piloting, HeadPosition);
        }

        public static void FixedUpdate(float dt)
        {
            // This also covers a GameObject that was destroyed while Current still points at the
            // rig.
            if (Current?.Go == null) return;
            Current.FixedTick(dt, Input.DroneInput.State, Piloting, HeadPosition);
        }

        /// <summary>Level changed: the drone is gone with the old scene.</summary>
        public static void OnLevelUnloaded()
        {
            // Piloting is set directly rather than through SetPiloting, so leaving a level never
            // spawns, notifies or re-applies locks. The locks are forgotten instead.
            Piloting = false;
            Input.DroneFocus.Leave("mavic");
            Input.PlayerLock.Forget();
            Input.TurnLock.Forget();
            Screens.BodyHider.Forget();
            OwnDroneHider.Forget();
            Screens.Thermal.Forget();
            MavicNet.ClearPuppets();
            VrScreen.Destroy();
            if (Current != null)
            {
                Current.Destroy();
                Current = null;
            }
            Grenades.ClearAll();
            FX.Explosion.OnLevelChanged();
            FX.TargetRange.OnLevelChanged();
        }

        public static void Notify(string title, string message)
        {
            // With notifications off, every pop-up is dropped, refusals included.
            if (!S.Notifications) return;
            // Pop-ups are sent through Log.Safe, so a failure is logged instead of breaking the caller.
            Log.Safe("Pop-up message", () =>
                BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification
                {
                    Title = title,
                    Message = message,
                    ShowTitleOnPopup = true,
                    PopupLength = 2.5f,
                    Type = BoneLib.Notifications.NotificationType.Information,
                }));
        }
    }
}
