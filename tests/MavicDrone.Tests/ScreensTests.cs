/*
 * Starts a game with the given settings, spawns the drone and reads the drawn screen, the scene or
 * the camera list. The checks cover the monitor feed, HUD, headset screen, crosshair and feed
 * effects, each against its settings. Rectangles are in pixels of a 1920×1080 screen with y
 * growing downward.
 */
using System.Text.RegularExpressions;
using Xunit;
using static MavicDrone.Tests.FlightTests;

namespace MavicDrone.Tests
{
    [Collection("game")]
    public class ScreensTests
    {
        [Fact]
        public void ThePcMonitorViewFollowsItsModeAndCornerAndShowsThermal()
        {
            var g = Spawned("desktop_mode = \"Off\"\n");
            Assert.Contains("(the monitor shows the game)", g.Do("wait 0.3") + g.Do("screen"));
            g.Do("press 10");                                   // Thermal on
            foreach (var c in new[] { "open 17", "open 4", "open 2" }) g.Do(c);   // Settings > Camera & view > Screens
            g.Do("set 14 Fullscreen");
            string full = g.Do("wait 0.1") + g.Do("screen");
            // Fullscreen covers the whole 1920×1080 screen.
            Assert.Contains("texture MavicFeed (x:0, y:0, width:1920, height:1080)", full);
            Assert.Contains("label \"IR ON ", full);
            g.Do("set 14 PictureInPicture");
            g.Do("set 16 BottomLeft");
            // The picture-in-picture box is 672×378, which is 16:9, and sits 16 px from the edges.
            // Bottom-left puts its top at y = 1080 - 378 - 16 = 686.
            Assert.Contains("texture MavicFeed (x:16, y:686, width:672, height:378)", g.Do("wait 0.1") + g.Do("screen"));
            g.Quit();
        }

        [Fact]
        public void TheHudUsesTheChosenUnitsAndHidesWhatIsSwitchedOff()
        {
            string Hud(string settings) => SpawnAndRead(settings, "vr ry=1", "wait 1", "screen");
            string metric = Hud(""), imperial = Hud("units = \"Imperial\"\nhud_controls_hint = false\n");
            // Metric shows speed in m/s. The imperial run switches speed to mph and height to ft,
            // and its settings also turn the controls hint off.
            Assert.Matches("label \"[0-9.]+m/s\"", metric);
            Assert.Contains("R-stick move", metric);
            Assert.Matches("label \"[0-9.]+mph\"", imperial);
            Assert.Matches("label \"[0-9.]+ft\"", imperial);
            Assert.DoesNotContain("R-stick move", imperial);
        }
        [Fact]
        public void TheHeadsetScreenFollowsTheHeadOrStaysInTheWorld()
        {
            (float x, float y, float z) ScreenAfterTurn(string anchor, out string log)
            {
                var g = WithSettings($"vr_anchor = \"{anchor}\"\nvr_distance = 2.0\n");
                g.Start();
                g.Do("open 1");
                log = g.Do("press 4") + g.Do("wait 0.5");
                // Turns the head 90° so that a head-locked screen and a world-placed screen end up
                // in different places.
                g.Do("look 90 0");
                string s = g.Do("wait 1") + g.Do("scene");
                g.Quit();
                // First person draws no screen object, so only its log is checked.
                return anchor == "FirstPerson" ? default : At(s, "MavicDroneScreen");
            }
            var locked = ScreenAfterTurn("HeadLocked", out string lockedLog);
            Assert.Contains("Headset screen on: HeadLocked, 1.5 m wide, 2.0 m in front of you.", lockedLog);
            // The screen was 2 m ahead along z before the turn and is 2 m along x after it.
            Assert.Equal(2f, locked.x, 1);                       // turned with the head
            Assert.Equal(0f, locked.z, 1);
            var world = ScreenAfterTurn("World", out _);
            Assert.Equal(2f, world.z, 1);                        // stayed where it was put
            ScreenAfterTurn("FirstPerson", out string fp);
            Assert.Contains("Headset view: first person", fp);
        }
        [Fact]
        public void TheCrosshairDrawsItsStyle()
        {
            string Centre(string style) => SpawnAndRead($"crosshair_style = \"{style}\"\ndesktop_mode = \"Fullscreen\"\n", "wait 0.5", "screen");
            // The screen's centre is (960, 540). The cross's upper arm is 2 px wide around x = 960
            // and runs from y 502 to 534. The dot is 4×4, spanning 958 to 962 and 538 to 542, and
            // the box's top edge sits 32 px above centre at y 508.
            Assert.Contains("texture MavicWhite (x:959, y:502, width:2, height:32)", Centre("Cross"));     // the upper arm
            Assert.Contains("texture MavicWhite (x:958, y:538, width:4, height:4)", Centre("Dot"));
            Assert.Contains("texture MavicWhite (x:928, y:508, width:65, height:2)", Centre("Box"));      // the top edge
        }
        [Fact]
        public void YourHandsAndYourDroneAreHiddenFromTheViewsThatMustNotSeeThem()
        {
            (int eyeRig, int droneRig, bool droneSeesItself) Views(string settings)
            {
                string v = SpawnAndRead(settings, "wait 1.5", "views");
                // Counts the PlayerRig parts the named camera sees, or returns 0 when that camera
                // has no such line.
                int Count(string cam) { var m = Regex.Match(v, cam + @" camera sees .*PlayerRig (\d+)"); return m.Success ? int.Parse(m.Groups[1].Value) : 0; }
                return (Count("Head"), Count("MavicCamera"), Regex.IsMatch(v, "MavicCamera camera sees .*Mavic Drone"));
            }
            var hidden = Views("");
            var shown = Views("hide_body = false\nhide_own_drone = false\n");
            Assert.Equal(2, hidden.droneRig);                    // the drone's camera still sees you
            Assert.Equal(2, shown.droneRig);
            // Hiding the body takes exactly two rig parts from the head camera, while the drone's
            // camera sees the same two in both runs.
            Assert.Equal(shown.eyeRig - 2, hidden.eyeRig);       // your own view loses your two hands
            Assert.False(hidden.droneSeesItself);
            Assert.True(shown.droneSeesItself);
        }
        [Fact]
        public void TheFeedLookFollowsItsSettings()
        {
            string Feed(string settings) => SpawnAndRead(settings, "wait 0.5", "screen");
            string plain = Feed(""), styled = Feed("tint = \"NightGreen\"\nscanlines = true\ngrain = false\nvignette = false\n");
            // The default tint leaves the feed white. It sits in the top-right box at x = 1920 -
            // 672 - 16 = 1232. By default grain and vignette are on and scanlines are off.
            Assert.Contains("texture MavicFeed (x:1232, y:16, width:672, height:378) uv 0,0,1,1 color RGBA(1.000, 1.000, 1.000", plain);
            Assert.Contains("texture MavicNoise", plain);
            Assert.Contains("texture MavicVignette", plain);
            Assert.DoesNotContain("texture MavicScanlines", plain);
            Assert.Contains("texture MavicFeed (x:1232, y:16, width:672, height:378) uv 0,0,1,1 color RGBA(0.550, 1.000, 0.550", styled);   // night green
            Assert.Contains("texture MavicScanlines", styled);
            Assert.DoesNotContain("texture MavicNoise", styled);
            Assert.DoesNotContain("texture MavicVignette", styled);
        }
    }
}
