using System.IO;
using Xunit;
using static MavicDrone.Tests.GameRun;

namespace MavicDrone.Tests
{
    [Collection("game")]
    public class DiscordTests
    {
        const string Invite = "[url] https://community.example/invite";

        /// <summary>Opens the mod's page three times in one session, with the mode set in the file.</summary>
        static (GameRun, string) ThreeVisits(string mode, GameRun g = null)
        {
            g ??= new GameRun();
            if (mode != null)
                File.WriteAllText(g.UserData("MelonPreferences.cfg"), $"[MavicDrone]\nconfig_version = 10\ndiscord_on_menu = \"{mode}\"\n");
            return (g, g.Play("open 1", "back", "open 1", "back", "open 1"));
        }

        [Fact]
        public void TheRootPageOpensTheInvitePerMode()
        {
            Assert.Equal(0, Count(ThreeVisits("Never").Item2, Invite));
            Assert.Equal(1, Count(ThreeVisits("OncePerSession").Item2, Invite));
            Assert.Equal(3, Count(ThreeVisits("EveryTime").Item2, Invite));

            // The default opens it the very first time only, and never again at later starts.
            var (g, first) = ThreeVisits(null);
            Assert.Equal(1, Count(first, Invite));
            Assert.Contains("discord_opened = true", g.Prefs);
            Assert.Equal(0, Count(ThreeVisits(null, g).Item2, Invite));
        }

        [Fact]
        public void TheButtonAlwaysOpensTheInvite()
        {
            // The settings file says Never, so only the button opens it.
            string o = FlightTests.WithSettings("").Play("open 1", "press 1", "press 1");
            Assert.Equal(2, Count(o, Invite));
        }
    }
}
