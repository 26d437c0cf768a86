/*
 * Drives one game process through start, the settings menu and reloads, then reads its preferences
 * file and logs. The checks cover editing, clamping, resetting and delayed saving of settings,
 * upgrading older files and searching, and whether popups obey the notifications switch. Menu rows
 * are chosen by their number on each page, so the tests depend on the menu's order.
 */
using System.IO;
using Xunit;
using static MavicDrone.Tests.GameRun;

namespace MavicDrone.Tests
{
    [Collection("game")]
    public class StartAndSettingsTests
    {
        // Menu paths from the BoneMenu root, as a player opens them.
        static readonly string[] FlightPage = { "open 1", "open 17", "open 3", "open 1" };   // Settings > Flying > Flight
        static readonly string[] ControlsPage = { "open 1", "open 17", "open 3", "open 2" }; // Settings > Flying > Controls

        /// <summary>
        /// Runs each menu command in turn and returns all their output joined, so a test can find
        /// text shown at any step.
        /// </summary>
        static string Go(GameRun g, string[] path) { string o = ""; foreach (var c in path) o += g.Do(c); return o; }

        [Fact]
        public void ModStartsWithItsLogMenuAndOneVersionPopup()
        {
            var g = new GameRun();
            // Writes a log as if left by a previous run, which start must move aside.
            File.WriteAllText(g.UserData("MavicDrone.log"), "the last run");
            string o = g.Play("menu", "unload", "load");

            Assert.Contains("VELMENIX Mavic Drone ready", o);
            Assert.Contains("1. [page] VELMENIX Mavic Drone v0.6.3", o);
            // The version pop-up comes on the first level load only.
            Assert.Equal(1, Count(o, "[popup] VELMENIX Mavic Drone v0.6.3:"));
            string log = File.ReadAllText(g.UserData("MavicDrone.log"));
            Assert.Contains("step: settings", log);
            Assert.Contains("step: ready", log);
            // The old log's text ends up in the -prev file, while the new log starts over with
            // this run's steps.
            Assert.Equal("the last run", File.ReadAllText(g.UserData("MavicDrone-prev.log")));
        }

        [Fact]
        public void EachKindOfElementEditsItsSettingClampedSavedLaterAndReadAtNextStart()
        {
            var g = new GameRun();
            g.Start();
            Go(g, FlightPage);
            g.Do("set 4 20");                                                   // float
            g.Do("set 11 Sport");                                               // enum, by name
            g.Do("press 1");                                                    // bool: Auto hover flips off
            g.Do("back");
            g.Do("open 2");
            g.Do("set 17 2");                                                   // int: Gamepad slot
            g.Do("wait 1");
            // Saving waits 1.5 s after the last change. One second in, the file still has the
            // default 15, and after the next second it holds all four edits.
            Assert.Contains("max_speed = 15", g.Prefs);                          // not yet: 1.5 s after the last change
            g.Do("wait 1");
            string saved = g.Prefs;
            Assert.Contains("max_speed = 20", saved);
            Assert.Contains("flight_mode = \"Sport\"", saved);
            Assert.Contains("auto_hover = false", saved);
            Assert.Contains("gamepad_index = 2", saved);
            g.Quit();

            // The mod clamps what it reads: values past the limits in the file come back at them.
            File.WriteAllText(g.UserData("MelonPreferences.cfg"), saved.Replace("max_speed = 20", "max_speed = 99").Replace("gamepad_index = 2", "gamepad_index = 7"));
            g.Start();
            string page = Go(g, FlightPage);
            // The stored 99 comes back as 30 and the gamepad slot of 7 as 3, the tops of their
            // ranges.
            Assert.Contains("Max speed (m/s) = 30", page);
            Assert.Contains("Flight mode = Sport", page);
            Assert.Contains("Auto hover = Off", page);
            g.Do("back");
            Assert.Contains("Gamepad slot = 3", g.Do("open 2"));
            g.Quit();
        }

        [Fact]
        public void ResetPageResetAllAndSaveNow()
        {
            var g = new GameRun();
            g.Start();
            Go(g, FlightPage);
            g.Do("set 4 20");
            g.Do("back");
            g.Do("open 2");
            g.Do("set 17 2");
            g.Do("back");
            g.Do("open 1");
            // Button 29 resets only the page it is on, so max speed returns to 15 while the slot
            // set on another page stays 2.
            Assert.Contains("Max speed (m/s) = 15", g.Do("press 29") + g.Do("menu"));   // Reset this page
            g.Do("back");
            Assert.Contains("Gamepad slot = 2", g.Do("open 2"));                      // other pages keep theirs
            g.Do("back");
            g.Do("back");
            // Save now writes at once, without the 1.5 s wait. Reset all also writes the defaults
            // straight away, since the next check reads them without waiting.
            g.Do("press 10");                                                          // Save now, no wait
            Assert.Contains("gamepad_index = 2", g.Prefs);
            g.Do("press 9");                                                           // Reset all settings
            Assert.Contains("gamepad_index = 0", g.Prefs);
            g.Quit();
        }

        [Fact]
        public void ConfigUpgradeRunsOnceOnAnOldFile()
        {
            var g = new GameRun();
            File.WriteAllText(g.UserData("MelonPreferences.cfg"),
                "[MavicDrone]\nconfig_version = 5\nmax_speed = 22.0\ncrosshair_style = \"Box\"\n");
            string o = g.Play();
            // The file says version 5, so only upgrade steps above 5 run, up to 10. One of them
            // resets max speed to 15 but leaves the crosshair style as it was.
            Assert.Contains("Updated flight, damage and sound settings for 0.5.0.", o);
            Assert.DoesNotContain("new small cross", o);        // steps at or below the file's version don't run
            Assert.Contains("max_speed = 15", g.Prefs);
            Assert.Contains("crosshair_style = \"Box\"", g.Prefs);
            Assert.Contains("config_version = 10", g.Prefs);

            File.WriteAllText(g.UserData("MelonPreferences.cfg"), g.Prefs.Replace("max_speed = 15.0", "max_speed = 22.0"));
            // Once the file carries version 10, no step runs and the hand-set 22 is kept.
            Assert.DoesNotContain("Updated", g.Play());
            Assert.Contains("max_speed = 22", g.Prefs);
        }

        [Fact]
        public void SearchMatchesEveryWordCapsAtFortyAndSaysNothingFound()
        {
            var g = new GameRun();
            g.Start();
            g.Do("open 1");
            g.Do("open 17");
            // The first row on the Settings page takes the search text, and each word must be
            // found, with case ignored.
            string both = g.Do("set 1 Max SPEED");
            Assert.Contains("== Search results ==", both);
            Assert.Contains("Max speed (m/s)", both);
            Assert.DoesNotContain("Max climb", both);                // "max" alone is not enough
            string none = g.Do("back") + g.Do("set 1 zebra");
            Assert.Contains("Nothing found for 'zebra'", none);
            g.Do("back");
            string many = g.Do("set 1 e");
            // The single letter "e" matches enough settings to fill the list, which stops at row
            // 40.
            Assert.Contains(" 40. [", many);
            Assert.DoesNotContain(" 41. [", many);
            g.Quit();
        }

        [Fact]
        public void NotificationsOffSilencesEveryPopup()
        {
            var g = new GameRun();
            g.Start();
            g.Do("open 1");
            g.Do("press 3");                                         // Notifications off
            // With notifications off, the version, spawn and fly buttons still run but show no
            // popup, and pressing 3 again brings popups back.
            string o = g.Do("press 2") + g.Do("press 4") + g.Do("press 5");   // version, spawn, fly
            Assert.DoesNotContain("[popup]", o);
            g.Do("press 3");
            Assert.Contains("[popup] VELMENIX Mavic Drone v0.6.3", g.Do("press 2"));
            g.Quit();
        }
    }
}
