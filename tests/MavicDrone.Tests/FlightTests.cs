/*
 * Checks the drone's flight in a running game: spawning and its refusal, auto spawn, handing input
 * between body and drone, pad flight and flight modes, return home and landing, battery, signal
 * loss, camera controls and handing the sticks to another drone. It also holds the helpers the
 * combat tests import. WithSettings writes the preferences file before the game starts, Spawned
 * starts the game and spawns the drone, SpawnAndRead wraps a whole session, and At pulls a
 * position out of scene output. Every test asserts only on the text that GameRun.Do returns.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static MavicDrone.Tests.GameRun;

namespace MavicDrone.Tests
{
    [Collection("game")]
    public class FlightTests
    {
        /// <summary>A position from `scene`, as (x, y, z).</summary>
        internal static (float x, float y, float z) At(string scene, string name)
        {
            // Matches "name at (x, y, z)" with optional minus signs, and Regex.Escape keeps any
            // special characters in the name literal. When the name is listed more than once, the
            // last match wins. When it is missing, the test fails and prints the whole scene.
            var m = Regex.Matches(scene, Regex.Escape(name) + @" at \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
            Assert.True(m.Count > 0, name + " is not in the scene:\n" + scene);
            var g = m[m.Count - 1].Groups;
            // Parsing uses the invariant culture, so "1.50" reads as 1.5 whatever the machine's
            // locale.
            float F(int i) => float.Parse(g[i].Value, CultureInfo.InvariantCulture);
            return (F(1), F(2), F(3));
        }

        internal static GameRun WithSettings(string settings)
        {
            var g = new GameRun();
            // The file is overwritten whole: a [MavicDrone] section with fixed base lines, then
            // the given settings. Each setting must end with a newline so the next one starts on
            // its own line. Every caller writes it before Start.
            File.WriteAllText(g.UserData("MelonPreferences.cfg"), "[MavicDrone]\nconfig_version = 10\ndiscord_on_menu = \"Never\"\n" + settings);
            return g;
        }

        /// <summary>A game started with these settings and the drone spawned from the mod's page.</summary>
        internal static GameRun Spawned(string settings = "")
        {
            var g = WithSettings(settings);
            g.Start();
            g.Do("open 1");
            // open 1 then press 4 spawns the drone, which the look test finds at (0, 1.7, 1.5).
            g.Do("press 4");
            return g;
        }

        /// <summary>A whole session with these settings: spawn the drone, then the commands; what they printed.</summary>
        internal static string SpawnAndRead(string settings, params string[] commands)
        {
            var g = Spawned(settings);
            string s = "";
            foreach (var c in commands) s += g.Do(c);
            g.Quit();
            return s;
        }

        [Fact]
        public void SpawnPutsTheDroneInFrontFacingTheGazeOrSaysWhyNot()
        {
            var g = new GameRun();
            g.Start();
            g.Do("unload");
            g.Do("open 1");
            // With the player unloaded, the spawn must refuse and give the reason.
            Assert.Contains("[popup] Can't spawn drone: The player isn't loaded yet.", g.Do("press 4"));
            g.Do("load");
            // Facing 90° puts the gaze along +x, so the drone should appear at x 1.5 and z 0,
            // compared to one decimal place.
            g.Do("look 90 0");
            Assert.Contains("[popup] Flying the drone", g.Do("press 4"));
            var d = At(g.Do("scene"), "Mavic Drone");
            Assert.Equal(1.5f, d.x, 1);      // the spawn distance along the gaze (east)
            Assert.Equal(0f, d.z, 1);
            g.Do("vr ry=1");                 // forward on the move stick flies along the gaze
            g.Do("wait 2");
            // Two seconds forward must carry it past 6 m along the gaze.
            Assert.True(At(g.Do("scene"), "Mavic Drone").x > 6f);
            g.Do("press 11");                // Remove drone
            Assert.DoesNotContain("Mavic Drone", g.Do("scene"));
            g.Quit();
        }

        [Fact]
        public void AutoSpawnOnLevelLoadAndTheLevelUnloadRemovesIt()
        {
            var g = WithSettings("auto_spawn = true\n");
            g.Start();
            Assert.Contains("Mavic Drone", g.Do("scene"));
            g.Do("unload");
            g.Do("load");
            // After reload there must be exactly one drone: the old one is gone and auto spawn
            // made one new one.
            Assert.Single(Regex.Matches(g.Do("scene"), "Mavic Drone"));
            g.Quit();
        }

        [Fact]
        public void TheBodyHoldsStillWhileFlyingAndWalksAfter()
        {
            var g = Spawned();
            g.Do("vr lx=1 ly=1 rx=1 a=1");   // sticks and jump go to the drone
            g.Do("wait 1");
            string s = g.Do("scene");
            // Exact tuple equality, so any drift of the body fails.
            Assert.Equal((0f, 0f, 0f), At(s, "PlayerRig"));
            var d = At(s, "Mavic Drone");
            Assert.True(d.y > 3f);            // it climbed instead
            g.Do("vr none");
            g.Do("vr l3=1");                  // hold the left stick click to stop flying
            // Holding the left stick click for 1 s ends flying, and then ly walks the body more
            // than 2 m forward.
            Assert.Contains("Stopped flying", g.Do("wait 1"));
            g.Do("vr l3=0 ly=1");
            g.Do("wait 1");
            Assert.True(At(g.Do("scene"), "PlayerRig").z > 2f);
            g.Quit();
        }

        [Fact]
        public void TheXInputPadFliesTooAndSportIsFasterThanNormal()
        {
            // Each mode gets its own game facing +x, flying 5 s on the pad's right stick. The x
            // reached stands for speed.
            float Distance(string mode)
            {
                var g = WithSettings($"flight_mode = \"{mode}\"\n");
                g.Start();
                g.Do("look 90 0");
                g.Do("open 1");
                g.Do("press 4");
                g.Do("pad ry=1");
                g.Do("wait 5");
                float x = At(g.Do("scene"), "Mavic Drone").x;
                g.Quit();
                return x;
            }
            float normal = Distance("Normal"), sport = Distance("Sport"), cine = Distance("Cine");
            Assert.True(normal > 10f, "normal " + normal);
            // For example, normal 12 m needs sport above 13.8 m and cine below 7.2 m.
            Assert.True(sport > normal * 1.15f, $"sport {sport} normal {normal}");
            Assert.True(cine < normal * 0.6f, $"cine {cine} normal {normal}");
        }

        [Fact]
        public void ReturnHomeIsCancelledBySticksAndLandComesDown()
        {
            var g = Spawned();
            g.Do("vr ry=1 ly=1");
            g.Do("wait 3");
            g.Do("vr none");
            g.Do("press 6");                                   // Return home
            g.Do("wait 10");
            var home = At(g.Do("scene"), "Mavic Drone");
            // Back within 3 m of the player's line, near the 1.5 m spawn offset.
            Assert.True(home.z < 3f, "came back: " + home);
            // A second return is started, and a right-stick push must cancel it within 0.2 s.
            g.Do("press 6");
            g.Do("vr rx=1");
            Assert.Contains("Return home cancelled", g.Do("wait 0.2") + g.Do("screen"), System.StringComparison.OrdinalIgnoreCase);
            g.Do("vr none");
            g.Do("press 7");                                   // Land
            g.Do("wait 10");
            Assert.True(At(g.Do("scene"), "Mavic Drone").y < 0.5f);
            g.Quit();
        }

        [Fact]
        public void BatteryWarnsReturnsAndRunsFlatThenRechargesNearThePlayer()
        {
            // One minute of battery and no recharge. The low warning must show by 51 s (2 + 47 +
            // 2), the return by 55 s and the empty popup by 63 s.
            var g = Spawned("battery_minutes = 1.0\nrecharge_near_player = false\n");
            g.Do("vr ry=1");
            g.Do("wait 2");
            g.Do("vr none");
            g.Do("wait 47");
            Assert.Contains("Low battery", g.Do("wait 2") + g.Do("screen"), System.StringComparison.OrdinalIgnoreCase);
            Assert.Contains("VR controllers 0.6", g.Do("rumble"));    // the low battery buzz
            Assert.Contains("Battery low - returning", g.Do("wait 4") + g.Do("screen"));
            Assert.Contains("[popup] Drone battery empty", g.Do("wait 8"));
            g.Do("wait 2");
            // Eight samples 0.25 s apart, each below 0.3 m, show that the drone stays down.
            for (int i = 0; i < 8; i++) Assert.True(At(g.Do("wait 0.25") + g.Do("scene Mavic Drone"), "Mavic Drone").y < 0.3f);   // it lies still
            // Settings > Drone > Battery & range > Recharge near you: back beside the player, it charges at 5 %/s.
            foreach (var c in new[] { "open 17", "open 6", "open 1", "press 8" }) g.Do(c);
            // 5 s at 5 %/s adds 25 points, so the label must read somewhere from 20 % to 99 %.
            g.Do("wait 5");
            Assert.Matches(@"label ""[2-9]\d%""", g.Do("screen"));
            g.Quit();
        }

        [Fact]
        public void SignalLossFollowsItsSettingAndComesBack()
        {
            var g = WithSettings("signal_range = 20.0\nsignal_loss_action = \"Hover\"\n");
            g.Start();
            g.Do("look 90 0");
            g.Do("open 1");
            g.Do("press 4");
            g.Do("vr ry=1");
            // With a 20 m range, 5 s of flight along +x takes the drone out of range. Walking 15 m
            // along +x then brings the player back within it.
            Assert.Contains("Signal lost - hovering", g.Do("wait 5") + g.Do("screen"), System.StringComparison.OrdinalIgnoreCase);
            g.Do("vr none");
            g.Do("walk 15 0");
            Assert.Contains("Signal back", g.Do("wait 1") + g.Do("screen"), System.StringComparison.OrdinalIgnoreCase);
            g.Quit();
        }
        [Fact]
        public void CameraTiltZoomRecenterAndDropRumble()
        {
            var g = Spawned();
            g.Do("vr y=1");                                     // zoom in
            // The zoom label must read a factor such as "2.5x".
            Assert.Matches(@"label ""[2-9]\.\dx""", g.Do("wait 1") + g.Do("screen"));
            g.Do("vr y=0 a=1");                                 // tilt down
            // The tilt label must show a negative angle such as "-15°".
            Assert.Matches(@"label ""-\d+°""", g.Do("wait 0.5") + g.Do("screen"));
            g.Do("vr a=0 rg=1 lt=1");                           // right grip + left trigger: recenter
            Assert.Contains("View recentered", g.Do("wait 0.1") + g.Do("screen"), System.StringComparison.OrdinalIgnoreCase);
            g.Do("vr none");
            g.Do("vr rt=1");                                    // a full pull drops, with a buzz
            g.Do("wait 0.1");
            // The drop buzz is expected at 0.5 on the controllers.
            Assert.Contains("VR controllers 0.5", g.Do("rumble"));
            g.Quit();
        }
        [Fact]
        public void AnotherDroneTakingTheSticksHandsThemOver()
        {
            var g = Spawned();
            g.Do("wait 0.5");
            // Focusing the FPV drone must move the sticks to it, so the Mavic stays at its 1.5 m
            // spawn offset.
            Assert.Contains("[popup] FPV drone: Switched to the FPV drone.", g.Do("focus fpv") + g.Do("wait 0.1"));
            g.Do("vr ry=1");
            g.Do("wait 1");
            Assert.Equal(1.5f, At(g.Do("scene"), "Mavic Drone").z, 1);   // the Mavic hovers
            g.Do("vr none");
            g.Do("focus none");
            Assert.Contains("Flying the drone", g.Do("press 5"));
            g.Do("wait 0.1");                                   // sticks at rest first: nothing held carries over
            g.Do("vr ry=1");
            g.Do("wait 1");
            // After the sticks return, ry must move the Mavic more than 3 m out.
            Assert.True(At(g.Do("scene"), "Mavic Drone").z > 3f);
            g.Quit();
        }
    }
}
