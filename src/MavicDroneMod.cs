using System;
using System.IO;
using BoneLib;
using BoneLib.Notifications;
using MelonLoader;
using MavicDrone.Drone;
using MavicDrone.FX;
using MavicDrone.Input;
using MavicDrone.Net;
using MavicDrone.Settings;

[assembly: MelonInfo(typeof(MavicDrone.MavicDroneMod), "VELMENIX Mavic Drone", MavicDrone.MavicDroneMod.Version, "VELMENIX")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace MavicDrone
{
    /// <summary>
    /// Mavic Drone - armed FPV drones. Spawn it from the BoneMenu.
    /// </summary>
    public sealed class MavicDroneMod : MelonMod
    {
        public const string Version = "0.6.3";
        public const string VersionName = "Fireball + dust cloud blasts, refill near you, 45 min battery, 5 km signal, Discord invite only once";
        public const string DiscordUrl = "https://discord.gg/example-invite";

        public static MavicDroneMod Instance { get; private set; }

        /// <summary>When the installed assembly was written. Build the mod again and this changes, so it is the easy way to work out which copy of the mod is loaded.</summary>
        public static string BuildDate
        {
            get
            {
                // Any failure reading the file time gives "?" so the pop-up and the startup
                // message still go out.
                try { return File.GetLastWriteTime(typeof(MavicDroneMod).Assembly.Location).ToString("yyyy-MM-dd HH:mm"); }
                catch { return "?"; }
            }
        }

        static bool _versionShown;

        /// <summary>Tells the tester which mod version and which build is running. Once per game session.</summary>
        public static void ShowVersion()
        {
            // With notifications off nothing is shown. The caller has already marked the version
            // as shown, so turning notifications on later does not bring the pop-up back this
            // session.
            if (!S.Notifications.Value) return;
            try
            {
                Notifier.Send(new Notification
                {
                    Title = "VELMENIX Mavic Drone v" + Version,
                    Message = "Built " + BuildDate + "\n" + VersionName,
                    ShowTitleOnPopup = true,
                    PopupLength = 4f,
                    Type = NotificationType.Information
                });
            }
            catch (Exception e) { Log.Once("Version pop-up", e); }
        }

        // Each startup step is written to the log, so the last step logged shows where startup stopped.
        public override void OnInitializeMelon()
        {
            Instance = this;
            // Log.Init goes first because Log.Step writes only to the file, so steps logged before
            // it would be lost.
            Log.Init(LoggerInstance);
            Log.Msg($"Starting VELMENIX Mavic Drone v{Version} (built {BuildDate}) - {VersionName}");

            Log.Step("settings");
            DroneSettings.Init();

            Log.Step("level hooks");
            BoneLib.Hooking.OnLevelLoaded += lvl =>
            {
                // These run before the preload and auto-spawn below, so anything they build from
                // Materials.LitShader looks the shader up again for this level.
                Materials.ForgetLit(); // new level -> find the body shader again
                Stats.Reset();        // stats last for the level the player chose them in
                Rules.OnLevelLoaded();
                Log.Try("Preloading effects", FxAssets.Preload);
                if (S.AutoSpawn.Value) DroneManager.Spawn();
                if (S.ShowVersionOnStart.Value && !_versionShown)
                {
                    // The flag is set before the call, so a pop-up skipped or failed here is not
                    // tried again on later level loads.
                    _versionShown = true; // once per game session
                    ShowVersion();
                }
            };
            // Picking an effect type in the menu shows it off right away.
            S.ExplosionType.PickedInMenu += () =>
            {
                if (S.PreviewOnPick.Value) Explosion.Preview();
            };
            S.SmokeType.PickedInMenu += () =>
            {
                if (S.SmokePreviewOnPick.Value) Explosion.PreviewSmoke();
            };
            S.SmokeLook.PickedInMenu += () =>
            {
                if (S.SmokePreviewOnPick.Value) Explosion.PreviewSmokeLook();
            };
            foreach (var s in DroneSettings.All)
                if (s.Category == "Fusion host") s.Changed += Rules.HostChanged;

            Log.Step("multiplayer");
            MavicNet.Init();

            // Only a real level unload removes the drones.
            MavicDrone.FX.ShootDown.Hook();
            BoneLib.Hooking.OnLevelUnloaded += DroneManager.OnLevelUnloaded;

            Log.Step("BoneMenu");
            // A failed menu build is logged and startup carries on to the remaining steps.
            try { SettingsMenu.Build(); }
            catch (Exception e)
            {
                Log.Error("BoneMenu page could not be built. Settings still work from UserData/MelonPreferences.cfg.", e);
            }

            Log.Step("ready");
            Log.Msg("VELMENIX Mavic Drone ready. Open BoneMenu > VELMENIX Mavic Drone to spawn it.");
        }

        public override void OnUpdate()
        {
            float dt = UnityEngine.Time.deltaTime;
            DroneSettings.Tick();
            if (DroneManager.Current != null)
            {
                Log.Try("Controller input", () => DroneInput.Update(dt));
            }
            else
            {
                // With no drone, input is cleared every frame instead of read, while Tick below
                // still runs either way.
                DroneInput.Clear();
            }
            DroneInput.Tick(dt);
            // Each system has its own key, so one that keeps throwing is reported once and the
            // others still run every frame.
            Log.Try("Drone update", () => DroneManager.Update(dt));
            Log.Try("Explosion effects", () => Explosion.Update(dt));
            Log.Try("Multiplayer", () => MavicNet.Update(dt));
            Log.Try("Target range", TargetRange.Update);
        }

        public override void OnFixedUpdate()
        {
            float dt = UnityEngine.Time.fixedDeltaTime;
            Log.Try("Drone physics", () => DroneManager.FixedUpdate(dt));
            Log.Try("Grenades", () => Grenades.FixedTick(dt));
        }

        public override void OnLateUpdate()
        {
            Log.Try("VR screen", () => MavicDrone.Screens.VrScreen.LateUpdate(UnityEngine.Time.deltaTime));
        }

        public override void OnGUI()
        {
            // Watch a flying drone on the PC monitor.
            Log.Try("PC monitor view", Screens.DesktopView.OnGUI);
        }

        public override void OnDeinitializeMelon()
        {
            // This undoes what the mod changed on the player and the game, and saves settings,
            // before the drones and the VR screen are removed.
            PlayerLock.Release();
            Screens.BodyHider.ShowAll();
            PlayStationPad.Stop();
            DroneSettings.SaveNow();
            DroneManager.OnLevelUnloaded();
            Screens.VrScreen.Destroy();
        }
    }
}
