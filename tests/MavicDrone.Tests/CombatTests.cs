/*
 * Drives a running game through the text commands of GameRun and checks what it prints about
 * munitions, explosions, previews, smoke, fire, targets, shooting the drone, its motor sound and
 * its looks. Each test builds its own GameRun, sends commands such as vr, wait, open, press, scene
 * and screen, joins the returned text and asserts on substrings or regex counts, then quits. Setup
 * comes from the FlightTests helpers (Spawned, WithSettings, At, SpawnAndRead), and Over and Drop
 * add the climb-then-release pattern most combat tests share. Both test classes sit in the xUnit
 * collection "game", so their tests run one after another, never in parallel.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;
using static MavicDrone.Tests.FlightTests;
using static MavicDrone.Tests.GameRun;

namespace MavicDrone.Tests
{
    [Collection("game")]
    public class CombatTests
    {
        /// <summary>Spawns the drone and flies it 10 m up over NPC Ford's side of the level.</summary>
        static GameRun Over(string settings = "")
        {
            var g = Spawned(settings);
            // Both sticks forward for 1.4 s: ry carries the drone along the gaze and ly climbs, as
            // in the flight tests.
            g.Do("vr ry=1 ly=1");
            g.Do("wait 1.4");
            // Releasing the sticks and waiting 2 s means every caller starts from a drone that is
            // no longer being steered.
            g.Do("vr none");
            g.Do("wait 2");
            return g;
        }

        /// <summary>
        /// A 0.2 s full pull of the right trigger releases one round. The 3 s wait gives it time to
        /// fall and go off. The wait, scene and screen outputs are joined so that one string holds
        /// the popups, the objects and the HUD labels.
        /// </summary>
        static string Drop(GameRun g) { g.Do("vr rt=1"); g.Do("wait 0.2"); g.Do("vr rt=0"); return g.Do("wait 3") + g.Do("scene") + g.Do("screen"); }

        [Fact]
        public void ADroppedRoundFallsGoesOffAndHurtsWhatIsNear()
        {
            var g = Over();
            string o = Drop(g);
            Assert.Contains("NPC Ford health 0/100", o);
            Assert.Contains("(destroyed)", o);                  // the crate
            Assert.Contains("Mavic Scorch", o);
            // DROPS 1 on the HUD shows that exactly one round left the drone.
            Assert.Contains("DROPS 1   HITS", o);
            Assert.Contains("player health 100/100", o);        // too far to be hurt
            g.Quit();
        }

        [Fact]
        public void MunitionsArePickedLoadedAndRunOut()
        {
            var g = new GameRun();
            g.Start();
            g.Do("open 1");
            g.Do("open 12");
            // The F-1 is picked before any drone exists. The later spawn with press 4 must then
            // load it, which the HUD label check below proves.
            Assert.Contains("[popup] Munition selected: F-1 frag grenade - spawn the drone to carry it.", g.Do("press 1"));
            g.Do("back");
            g.Do("press 4");
            string o = g.Do("wait 0.5") + g.Do("screen");
            Assert.Contains("label \"F-1", o);                  // the start munition is loaded
            g.Do("walk 0 -30");                                 // away from the ground station: no auto reload
            // Six pull-and-release cycles of 1.5 s each way, 18 s in all, are expected to empty
            // the load. A seventh pull must then report no grenades, matched without regard to
            // case.
            for (int i = 0; i < 6; i++) { g.Do("vr rt=1"); g.Do("wait 1.5"); g.Do("vr rt=0"); g.Do("wait 1.5"); }
            Assert.Contains("No grenades loaded", g.Do("vr rt=1") + g.Do("wait 0.5") + g.Do("screen"), System.StringComparison.OrdinalIgnoreCase);
            g.Quit();
        }

        [Fact]
        public void AModGrenadeIsSpawnedByItsBarcode()
        {
            // Mod slot 1 gets a barcode. Loading full with mod grenades and dropping must spawn a
            // crate named by that barcode, not a built-in round.
            var g = Over("custom_barcode_1 = \"Mod.Grenade.Test\"\n");
            g.Do("open 12");
            g.Do("press 10");                                   // Load full: mod grenades
            Assert.Contains("Crate Mod.Grenade.Test", Drop(g));
            g.Quit();
        }

        [Fact]
        public void PreviewsShowTheSelectedTypeEachTypeAndThePickedOne()
        {
            // Fire is turned on so that the later Molotov preview can be shown to light no real
            // fire.
            var g = WithSettings("fire_enabled = true\n");
            g.Start();
            g.Do("open 1");
            g.Do("open 13");
            Assert.Contains("[popup] Explosion preview: KVN PG-7V warhead", g.Do("press 1"));
            Assert.DoesNotContain("[popup]", g.Do("press 1"));  // within the cooldown it waits...
            Assert.Contains("[popup] Explosion preview: KVN PG-7V warhead", g.Do("wait 1"));  // ...and comes once
            string each = g.Do("open 2");
            // The list holds one [function] entry per explosion type, and this run expects 24. The
            // later press 23 and press 15 pick entries from this same list.
            Assert.Equal(24, Regex.Matches(each, @"\[function\]").Count);
            Assert.Contains("Shahed-136 warhead  (big)", each);
            g.Do("wait 1");
            // Waiting 1 s before each press lets the preview cooldown pass, since the second press
            // 1 above showed that a press inside it is held back.
            Assert.Contains("[popup] Explosion preview: M433 HEDP", g.Do("press 23"));
            g.Do("wait 1");
            Assert.Contains("[popup] Explosion preview: Molotov", g.Do("press 15"));
            Assert.DoesNotContain("VELMENIX Fire at", g.Do("wait 0.5") + g.Do("scene"));   // a preview lights no real fire
            // Picking a type in the settings shows it off: Settings > Weapons & effects > Explosions > Preview type.
            foreach (var c in new[] { "back", "back", "open 17", "open 5", "open 2" }) g.Do(c);
            g.Do("wait 1");
            // set 1 changes the preview type, and the change alone must show a preview of the new
            // type.
            Assert.Contains("[popup] Explosion preview: VOG-25 TBG thermobaric", g.Do("set 1 VOG25_TBG"));
            Assert.DoesNotContain("[popup]", g.Do("set 1 VOG25_Grenade"));   // waits out the cooldown, and then
            // host is given a random port from 40000 to 59999. Assert.Single then requires exactly
            // one "Previews off" popup in the next second.
            g.Do("host " + (40000 + new Random().Next(20000)));               // hosting turns previews off (host_previews)
            Assert.Single(Regex.Matches(g.Do("wait 1"), @"\[popup\] Previews off"));
            g.Quit();
        }

        [Fact]
        public void SmokePreviewsLooksAndClearing()
        {
            var g = new GameRun();
            g.Start();
            g.Do("open 1");
            g.Do("open 14");
            // press 3 starts a smoke preview. After 1 s the scene must hold the Mavic FX Smoke
            // object.
            string o = g.Do("press 3") + g.Do("wait 1") + g.Do("scene");
            Assert.Contains("[popup] Smoke preview: White screen (HC)", o);
            Assert.Contains("Mavic FX Smoke", o);
            string look = g.Do("open 1");
            Assert.Contains("Use: 4 Fine specks", look);
            // The look page must show "4 Fine specks" in use, and press 5 must report that look's
            // texture being made.
            Assert.Contains("Smoke look \"4 Fine specks\" texture made", g.Do("press 5"));
            g.Do("back");
            g.Do("press 14");                                   // Clear smoke and fire
            // Clearing keeps the smoke object in the scene, inactive and at the origin, so the
            // check names both.
            Assert.Contains("Mavic FX Smoke at (0.00, 0.00, 0.00) (inactive)", g.Do("wait 0.5") + g.Do("scene"));
            g.Quit();
        }

        [Fact]
        public void TheTargetRangeSaysHowFarAndBlastsDestroyTargets()
        {
            var g = new GameRun();
            g.Start();
            g.Do("open 1");
            g.Do("open 15");
            Assert.Contains("[popup] Target range: 10 targets about 30 m in front of you.", g.Do("press 1"));
            string s = g.Do("scene");
            // The trailing space counts only names that carry a suffix after "Mavic Target", one
            // per target.
            Assert.Equal(10, Regex.Matches(s, "Mavic Target ").Count);
            Assert.Contains("[popup] Strike stats", g.Do("press 5"));
            g.Do("press 2");                                    // Remove targets
            Assert.DoesNotContain("Mavic Target ", g.Do("scene"));
            // A lookup by name must also fail after removal, not just the scene listing.
            Assert.Contains("No object Mavic Target Truck", g.Do("scene Mavic Target Truck"));
            g.Quit();
        }

        [Fact]
        public void ShotsBringTheDroneDown()
        {
            var g = Spawned();
            g.Do("wait 0.5");
            string o = "";
            // Ten fire commands are sent and their outputs joined, so the popup is found whichever
            // shot brings the drone down.
            for (int i = 0; i < 10; i++) o += g.Do("fire");
            Assert.Contains("[popup] Drone down: Shot down by you", o);
            g.Do("wait 3");
            // Below 0.5 m after 3 s shows the drone really fell, not only that the hit was
            // reported.
            Assert.True(At(g.Do("scene"), "Mavic Drone").y < 0.5f);
            g.Quit();
        }

        [Fact]
        public void AShotIntoThePayloadSetsItOffAndSaysSo()
        {
            var g = Spawned();
            // Straight up for 1 s, then hover. The drone keeps its spawn offset in front but rises
            // above the head.
            g.Do("vr ly=1"); g.Do("wait 1"); g.Do("vr none"); g.Do("wait 2");
            // From the head (1.7 m up) the player looks up at the payload mount, so the shot meets it from below.
            var m = At(g.Do("scene Mavic Drone"), "PayloadMount");
            // Only y and z are used, which assumes the mount lies straight ahead at x near 0. For
            // example, a mount at y 2.7 and z 1.5 gives atan2(1.0, 1.5) ≈ 33.7°, sent as "look 0
            // -33.7". Invariant formatting keeps the decimal point a dot in every culture.
            g.Do(FormattableString.Invariant($"look 0 {-Math.Atan2(m.y - 1.7f, m.z) * 180 / Math.PI:0.0}"));
            Assert.Contains("[popup] Drone down: Payload hit - drone destroyed", g.Do("fire") + g.Do("wait 0.5"));
            g.Quit();
        }

        [Fact]
        public void AMolotovLightsGroundFireThatSpreadsOnlyWhenFireIsOn()
        {
            // Each call is a whole game: hover, pick the Molotov, drop it, wait the given seconds
            // and count the fire objects. Quitting inside the call keeps the three runs apart.
            int Fires(string settings, float seconds)
            {
                var g = Over(settings);
                g.Do("open 12");
                g.Do("press 8");                                // Molotov cocktail
                g.Do("back");
                g.Do("vr rt=1"); g.Do("wait 0.2"); g.Do("vr rt=0");
                int n = Regex.Matches(g.Do("wait " + seconds) + g.Do("scene"), "VELMENIX Fire at").Count;
                g.Quit();
                return n;
            }
            // With fire off, a Molotov must leave no fire after 4 s.
            Assert.Equal(0, Fires("", 4));
            int early = Fires("fire_enabled = true\n", 4), later = Fires("fire_enabled = true\n", 20);
            // Spreading is read as more fires at 20 s than at 4 s in a separate run. For example,
            // 3 then 9 passes, and 3 then 3 fails.
            Assert.True(early > 0 && later > early, $"fires at 4 s {early}, at 20 s {later}");
        }
        /// <summary>
        /// Reads the volume from the first motor line of hear output. When there is no such line,
        /// as with "(silence)", it returns 0, which the hover &gt; 0 check rejects. Parsing uses
        /// the invariant culture, so "0.42" reads the same everywhere.
        /// </summary>
        static float Volume(string heard)
        {
            var m = Regex.Match(heard, @"Mavic motor volume ([\d.]+) pitch ([\d.]+)");
            return m.Success ? float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0f;
        }

        [Fact]
        public void TheMotorSoundFollowsThrustAndDistance()
        {
            var g = Spawned();
            // The hover level is read after 0.5 s. Holding ly for 1 s gives climbing thrust, which
            // must come out louder.
            float hover = Volume(g.Do("wait 0.5") + g.Do("hear"));
            g.Do("vr ly=1");
            float climb = Volume(g.Do("wait 1") + g.Do("hear"));
            Assert.True(hover > 0f && climb > hover, $"hover {hover}, climb {climb}");
            g.Do("vr none");
            g.Do("press 5");                                    // stop flying: heard from the body now
            g.Do("walk 0 -150");
            Assert.Contains("(silence)", g.Do("wait 0.5") + g.Do("hear"));   // past the hearing distance
            g.Quit();
        }

        [Fact]
        public void ATargetIsMarkedAtTheCrosshairAndCleared()
        {
            var g = Over();
            // a=1 tilts the camera down, as in the camera test, so the crosshair meets the ground
            // for press 3 to mark.
            g.Do("vr a=1");                                     // camera down at the ground
            g.Do("wait 1");
            g.Do("vr none");
            g.Do("open 15");
            string marked = g.Do("press 3") + g.Do("wait 0.1") + g.Do("screen");
            Assert.Matches(@"Target marked \d+ m", marked);
            Assert.Contains("label \"TGT ", marked);                  // the marker on the HUD
            // press 4 clears the mark, and the TGT label must then be gone from the HUD.
            Assert.DoesNotContain("label \"TGT ", g.Do("press 4") + g.Do("wait 0.1") + g.Do("screen"));
            g.Quit();
        }
        [Fact]
        public void TheDronesLookFollowsSizeColourGuardsAndLights()
        {
            // Each Look call is a full session through SpawnAndRead, so the plain and dressed runs
            // never share a game.
            string Look(string settings) => SpawnAndRead(settings, "wait 0.5", "scene Mavic Drone");
            string plain = Look(""), dressed = Look("drone_scale = 2.0\ndrone_color = \"Red\"\nprop_guards = true\nnav_lights = false\n");
            // The position text, including -0.00, is the same in both runs. Only the root's scale
            // follows drone_scale.
            Assert.Contains("Mavic Drone at (-0.00, 1.70, 1.50) scale 1", plain);
            Assert.Contains("Mavic Drone at (-0.00, 1.70, 1.50) scale 2", dressed);
            // The colour checks stop before alpha, so only RGB is fixed.
            Assert.Contains("Body at (-0.00, 1.70, 1.50) scale 0.09 color RGBA(0.420, 0.440, 0.470", plain);   // grey
            Assert.Contains("color RGBA(0.580, 0.100, 0.100", dressed);                                      // red
            Assert.DoesNotContain("Guard at", plain);
            // 48 guard objects at 12 posts a rotor means four rotors.
            Assert.Equal(48, Regex.Matches(dressed, "Guard at").Count);                                       // 12 posts a rotor
            Assert.Matches(@"Led0 at .* color RGBA\(1\.000, 0\.100", plain);                                  // lit
            Assert.Matches(@"Led0 at .* color RGBA\(0\.000, 0\.000, 0\.000", dressed);                       // dark
        }
        [Fact]
        public void ABlastAmongTheTargetsDestroysThemAndTrucksCookOff()
        {
            // Targets and the explosion point in front of the player are both at 8 m, so the real
            // 152 mm blast lands among the targets.
            var g = WithSettings("target_distance = 8.0\npreview_distance = 8.0\nexplosion_type = \"Artillery_152mm\"\n");
            g.Start();
            g.Do("open 1");
            g.Do("open 15");
            g.Do("press 1");                                    // Spawn targets
            g.Do("back");
            g.Do("open 13");
            g.Do("press 3");                                    // Real explosion in front of me
            g.Do("wait 10");
            g.Do("back");
            g.Do("open 15");
            // blasts counts every explosion. More than one means at least one target went off
            // after the real blast, which is the cook-off. The second group must show at least one
            // destroyed target.
            var m = Regex.Match(g.Do("press 5"), @"blasts (\d+), NPC hits \d+, targets destroyed (\d+)");
            Assert.True(m.Success);
            Assert.True(int.Parse(m.Groups[1].Value) > 1, "no truck cooked off: " + m.Value);
            Assert.True(int.Parse(m.Groups[2].Value) > 0, m.Value);
            g.Do("press 6");                                    // Reset strike stats
            // After the reset, the stats page must show the blast count back at 0.
            Assert.Contains("blasts 0", g.Do("press 5"));
            g.Quit();
        }
        [Fact]
        public void AHandGrenadeGoesOffItsDelayAfterLanding()
        {
            var g = Over("hand_grenade_delay = 3.0\n");
            g.Do("open 12");
            g.Do("press 1");                                    // F-1
            g.Do("back");
            g.Do("vr rt=1"); g.Do("wait 0.2"); g.Do("vr rt=0");
            // Timing from the trigger release: at 2.5 s the grenade has landed (about 1.5 s) but
            // only about 1 s of its 3 s delay has run, so there is no scorch yet. At 5.0 s it must
            // have gone off.
            string landed = g.Do("wait 2.5") + g.Do("scene");   // down after about 1.5 s, still ticking
            Assert.Contains("BWS F-1 frag grenade", landed);
            Assert.DoesNotContain("Mavic Scorch", landed);
            Assert.Contains("Mavic Scorch", g.Do("wait 2.5") + g.Do("scene"));
            g.Quit();
        }
        [Fact]
        public void WalkingIntoTheFireSetsThePlayerAlight()
        {
            var g = Over("fire_enabled = true\n");
            g.Do("open 12");
            g.Do("press 8");                                    // Molotov cocktail
            g.Do("back");
            g.Do("vr rt=1"); g.Do("wait 0.2"); g.Do("vr rt=0");
            g.Do("wait 3");
            // Walking 11 m forward is expected to reach the fire under the hovering drone.
            g.Do("walk 0 11");
            string o = g.Do("wait 2") + g.Do("scene");
            Assert.Contains("[popup] You're on fire!", o);
            // Any health other than full shows that the burning did damage.
            Assert.DoesNotContain("player health 100/100", o);
            g.Quit();
        }
    }
}
