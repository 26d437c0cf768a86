/*
 * Runs separate game processes, one hosting a lobby on a random port and the others joining it,
 * and checks what crosses between them: a peer's drone shown as a puppet, the host's rules and
 * pilot list, hits, drops and blasts. Each process only advances when told to wait, so every
 * exchange needs both stepped in turns through Both. The host's rules arrive only with its next
 * broadcast, about every 4 s, which is why many tests wait 5 s before checking. Each test quits
 * every process it started.
 */
using System;
using System.Threading;
using Xunit;
using static MavicDrone.Tests.FlightTests;

namespace MavicDrone.Tests
{
    [Collection("game")]
    public class MultiplayerTests
    {
        /// <summary>
        /// Picks a port from 40000 to 59999, so tests that follow each other seldom reuse one.
        /// </summary>
        static int Port() => 40000 + new Random().Next(20000);

        /// <summary>Alice hosts a lobby and Bob joins it, each in a Game process of their own.</summary>
        static (GameRun host, GameRun client) Lobby(string hostSettings = "", string clientSettings = "")
        {
            var a = WithSettings(hostSettings);
            var b = WithSettings(clientSettings);
            a.Start("--name", "Alice");
            b.Start("--name", "Bob");
            // The host must be listening before the client joins, and the client, as the second
            // one in, becomes player 1.
            int port = Port();
            Assert.Contains("Hosting", a.Do("host " + port));
            Assert.Contains("as player 1", b.Do("join " + port));
            return (a, b);
        }

        /// <summary>Runs both games for a while, a little at a time, so what one sends reaches the other.</summary>
        static string Both(GameRun a, GameRun b, float seconds)
        {
            string seen = "";
            // Only b's output is kept. For seconds = 1 the loop runs at t = 0, 0.25, 0.5 and 0.75,
            // four quarter-second steps. The short sleep gives what a sent a moment to arrive
            // before b steps.
            for (float t = 0; t < seconds; t += 0.25f) { a.Do("wait 0.25"); Thread.Sleep(15); seen += b.Do("wait 0.25"); }
            return seen;
        }

        [Fact]
        public void APeersDroneShowsAsAPuppetAndGoesWhenItDespawnsOrTheHostQuits()
        {
            var (a, b) = Lobby();
            a.Do("open 1");
            a.Do("press 4");
            Both(a, b, 1);
            var seen = At(b.Do("scene"), "VELMENIX Mavic (player 0)");
            // The puppet stands where the host's drone was spawned, compared along z with no
            // decimal places.
            Assert.Equal(1.5f, seen.z, 0);
            a.Do("press 11");                                   // Remove drone
            Both(a, b, 1);
            Assert.DoesNotContain("VELMENIX Mavic (player 0)", b.Do("scene"));
            // Once the host has quit, the client has no lobby left, which its status button
            // reports.
            a.Quit();
            Thread.Sleep(100);
            b.Do("wait 0.5");
            b.Do("open 1");
            b.Do("open 16");
            Assert.Contains("Not in a Fusion lobby", b.Do("press 1"));   // Status
            b.Quit();
        }

        [Fact]
        public void HostRulesReachTheClientAndLimitItsDrone()
        {
            var (a, b) = Lobby("host_battery_minutes = 2.0\nhost_previews = false\n");
            Both(a, b, 5);                                      // the host sends its rules every 4 s
            b.Do("open 1");
            b.Do("open 16");
            Assert.Contains("Host rules active: battery 2 min", b.Do("press 1"));
            b.Do("back");
            Assert.Contains("[popup] Previews off", b.Do("open 13") + b.Do("press 1"));
            b.Do("back");
            Assert.DoesNotContain("left (host rule)", b.Do("press 4"));   // no drone limit, so no count
            // The client's battery readout starts from the host's 2 minutes, drawn as 2'00".
            Assert.Contains("label \"2'00\"\"", b.Do("wait 0.5") + b.Do("screen"));
            // A host setting changed in its menu goes out again: Fusion host > Host rules > Battery life.
            a.Do("open 1"); a.Do("open 16"); a.Do("open 2");
            string page = a.Do("menu");
            Assert.Contains("Battery life (min) = 2", page);
            a.Do("set " + RowOf(page, "Battery life (min)") + " 5");
            Both(a, b, 1);
            b.Do("open 16");
            Assert.Contains("battery 5 min", b.Do("press 1"));
            a.Quit(); b.Quit();
        }

        [Fact]
        public void ShootingAPeersDroneHitsItsOwner()
        {
            var (a, b) = Lobby();
            a.Do("open 1");
            a.Do("press 4");
            Both(a, b, 1);
            for (int i = 0; i < 10; i++) b.Do("fire");
            // Here b fires, so the order is swapped and the host's output, where its drone goes
            // down, is what gets collected.
            Assert.Contains("[popup] Drone down", Both(b, a, 1) + a.Do("wait 0.1"));
            a.Quit(); b.Quit();
        }

        [Fact]
        public void FusionSyncOffKeepsTheDroneToItself()
        {
            var (a, b) = Lobby("fusion_sync = false\n");
            a.Do("open 1");
            a.Do("press 4");
            Both(a, b, 1);
            Assert.DoesNotContain("VELMENIX Mavic", b.Do("scene"));
            a.Quit(); b.Quit();
        }

        [Fact]
        public void AnotherDroneModAsksThePermissions()
        {
            // The Game's focus command stands for another drone mod, which asks before it flies.
            var (a, b) = Lobby();
            string page = PilotsPage(a, b);
            a.Do("set " + RowOf(page, "Bob: FPV drone") + " off");
            Both(a, b, 5);
            // The focus command asks the lobby's permissions as another mod would, and it follows
            // the host's row only after the change has gone round.
            Assert.Contains("fpv: not allowed to fly here", b.Do("focus fpv"));
            a.Do("set " + RowOf(page, "Bob: FPV drone") + " on");
            Both(a, b, 5);
            Assert.Contains("fpv takes the sticks", b.Do("focus fpv"));
            a.Quit(); b.Quit();
        }

        /// <summary>Once the rules went round, the host opens Fusion host > Pilots and refreshes the player list.</summary>
        static string PilotsPage(GameRun a, GameRun b)
        {
            Both(a, b, 5);
            a.Do("open 1"); a.Do("open 16"); a.Do("open 3");
            // Refreshing the list with the first button before reading the menu puts every
            // player's row on the page.
            return a.Do("press 1") + a.Do("menu");
        }

        static int RowOf(string page, string name)
        {
            foreach (var l in page.Split('\n'))
                if (l.Contains("] " + name)) return int.Parse(l.Trim().Split('.')[0]);
            throw new Xunit.Sdk.XunitException(name + " is not on the page:\n" + page);
        }

        [Fact]
        public void APeersDropFallsAsAReplicaAndItsBlastGoesOffHere()
        {
            var (a, b) = Lobby();
            b.Do("walk 1 10");                                  // Bob stands by NPC Ford
            a.Do("open 1");
            a.Do("press 4");
            a.Do("vr ry=1 ly=1");
            Both(a, b, 1.5f);
            a.Do("vr none");
            Both(a, b, 2);                                      // it brakes over NPC Ford
            a.Do("vr rt=1");
            string seen = Both(a, b, 0.5f) + b.Do("scene");
            Assert.Contains("BWS VOG-25 drop round", seen);
            Both(a, b, 3);
            string there = b.Do("scene");
            // The replica's blast goes off on the client's side: it hurts the local player but
            // leaves that side's NPC whole, while on the host's side the drop kills the NPC.
            Assert.DoesNotContain("player health 100/100", there);  // the blast went off by Bob...
            Assert.Contains("NPC Ford health 100/100", there);      // ...and hurt only him there
            Assert.Contains("NPC Ford health 0/100", a.Do("scene"));
            a.Quit(); b.Quit();
        }

        [Fact]
        public void TheHostsPilotsPageDecidesWhoMayFly()
        {
            var (a, b) = Lobby();
            string page = PilotsPage(a, b);
            Assert.Contains("Alice (you): Mavic = On", page);
            Assert.Contains("Bob: Mavic = On", page);
            a.Do("set " + RowOf(page, "Bob: Mavic") + " off");
            Both(a, b, 5);
            b.Do("open 1");
            Assert.Contains("[popup] Not allowed: The Fusion host hasn't made you a Mavic pilot.", b.Do("press 4"));
            a.Quit(); b.Quit();
        }
        [Fact]
        public void AClientsSpawnsCountAgainstItsLimitAcrossARestart()
        {
            // With no cooldown, a second press can be stopped only by the drone limit.
            var (a, b) = Lobby("host_respawn_cooldown = 0.0\n");
            string page = PilotsPage(a, b);
            a.Do("set " + RowOf(page, "Bob: drones") + " 1");
            Both(a, b, 5);
            b.Do("open 1");
            Assert.Contains("[popup] Drone spawned: That was your last drone (host rule).", b.Do("press 4"));
            Both(a, b, 2);
            b.Do("press 11");                                   // Remove drone
            Both(a, b, 5);
            // Removing the drone does not give its spawn back, so the count stays at 1 of 1.
            Assert.Contains("[popup] No drones left", b.Do("press 4"));
            Assert.Contains("Bob: used 1 - reset", a.Do("press 1") + a.Do("menu"));
            a.Quit(); b.Quit();

            // The host's list is in its settings: a new lobby still counts Bob's drone, though Carol joins first.
            var c = new GameRun();
            a.Start("--name", "Alice"); b.Start("--name", "Bob"); c.Start("--name", "Carol");
            int port = Port();
            // The client joins second this time and so gets a different player number, yet its
            // used count still follows it from the host's settings.
            a.Do("host " + port); c.Do("join " + port); b.Do("join " + port);
            a.Do("open 1"); a.Do("open 16"); a.Do("open 3");
            string rows = a.Do("press 1") + a.Do("menu");
            Assert.Contains("Bob: used 1 - reset", rows);
            Assert.Contains("Carol: used 0 - reset", rows);
            a.Quit(); b.Quit(); c.Quit();
        }
    }
}
