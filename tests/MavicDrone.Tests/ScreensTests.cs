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
            var g = WithSettings("desktop_mode = \"Off\"\n");
            g.Start();
            g.Do("open 1");
            g.Do("press 4");
            Assert.Contains("(the monitor shows the game)", g.Do("wait 0.3") + g.Do("screen"));
            g.Do("press 10");                                   // Thermal on
            foreach (var c in new[] { "open 17", "open 4", "open 2" }) g.Do(c);   // Settings > Camera & view > Screens
            g.Do("set 14 Fullscreen");
            string full = g.Do("wait 0.1") + g.Do("screen");
            Assert.Contains("texture MavicFeed (x:0, y:0, width:1920, height:1080)", full);
            Assert.Contains("label \"IR ON ", full);
            g.Do("set 14 PictureInPicture");
            g.Do("set 16 BottomLeft");
            Assert.Contains("texture MavicFeed (x:16, y:686, width:672, height:378)", g.Do("wait 0.1") + g.Do("screen"));
            g.Quit();
        }

        [Fact]
        public void TheHudUsesTheChosenUnitsAndHidesWhatIsSwitchedOff()
        {
            string Hud(string settings)
            {
                var g = WithSettings(settings);
                g.Start();
                g.Do("open 1");
                g.Do("press 4");
                g.Do("vr ry=1");
                string s = g.Do("wait 1") + g.Do("screen");
                g.Quit();
                return s;
            }
            string metric = Hud(""), imperial = Hud("units = \"Imperial\"\nhud_controls_hint = false\n");
            Assert.Matches("label \"[0-9.]+m/s\"", metric);
            Assert.Contains("R-stick move", metric);
            Assert.Matches("label \"[0-9.]+mph\"", imperial);
            Assert.Matches("label \"[0-9.]+ft\"", imperial);
            Assert.DoesNotContain("R-stick move", imperial);
        }
    }
}
