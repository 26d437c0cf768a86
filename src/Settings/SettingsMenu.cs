/*
 * Builds the mod's BoneMenu tree: a root page of drone actions, pages for munitions, explosion and
 * smoke previews, the target range and host rules, and a settings section built from the settings
 * registry. Pages that change at runtime, the pilot list and search results, are kept in static
 * fields and rebuilt by clearing them and adding entries again. The root page is also remembered
 * so the BoneMenu page-opened event can tell when it is shown and open the community invite as
 * often as the chosen mode allows. Build must run before any of this works, because every other
 * method returns early while its page field is still null.
 */
using MavicDrone.Drone;
using MavicDrone.Net;
using UnityEngine;

namespace MavicDrone.Settings;

/// <summary>
/// VELMENIX Mavic Drone's own BoneMenu page, built from the settings registry, with actions, previews,
/// host rules, pilots and every setting in pages by topic.
/// </summary>
internal static class SettingsMenu
{
    /// <summary>
    /// Used by both the page-open event and the always-visible root button.
    /// </summary>
    private const string DiscordInvite = "https://community.example/invite";

    /// <summary>
    /// Accent marks the root and settings pages, ActionColor harmless actions, Danger removals and
    /// resets, and HostColor every host-rule page.
    /// </summary>
    private static readonly Color Accent = new(0.95f, 0.62f, 0.20f);
    private static readonly Color ActionColor = new(0.55f, 0.85f, 1f);
    private static readonly Color Danger = new(1f, 0.40f, 0.35f);
    private static readonly Color Boom = new(1f, 0.5f, 0.25f);
    private static readonly Color HostColor = new(0.75f, 0.6f, 1f);

    /// <summary>
    /// Cleared and refilled by RunSearch on every query.
    /// </summary>
    private static BoneLib.BoneMenu.Page _results;
    /// <summary>
    /// Cleared and refilled by RefreshPilots; null until BuildHost creates it.
    /// </summary>
    private static BoneLib.BoneMenu.Page _pilots;
    /// <summary>
    /// Compared by reference in OnPageOpened, so only the root page itself triggers the invite and
    /// never a subpage.
    /// </summary>
    private static BoneLib.BoneMenu.Page _root;
    /// <summary>
    /// Static, so it lasts for the whole session; only the page-open path sets it, so pressing the
    /// root button does not count toward OncePerSession.
    /// </summary>
    private static bool _discordShown;

    /// <summary>
    /// Opens the Discord when the mod's main menu page is opened, through BoneMenu's own page event.
    /// DiscordOnMenuOpen decides how often: Never, OncePerSession, FirstTimeOnly or every time.
    /// </summary>
    private static void OnPageOpened(BoneLib.BoneMenu.Page page)
    {
        try
        {
            // BoneMenu raises this event for every page, so anything other than this mod's root
            // page is ignored.
            if (page == null || _root == null || page != _root)
                return;

            DiscordOnMenu mode = S.DiscordOnMenuOpen.Value;
            // Never stops here; OncePerSession stops after the first open this session. Any other
            // mode goes on to the first-start check below.
            if (mode == DiscordOnMenu.Never || (mode == DiscordOnMenu.OncePerSession && _discordShown))
                return;

            // FirstTimeOnly: open it only the very first time the mod is opened with no old settings file.
            if (mode == DiscordOnMenu.FirstTimeOnly && !DroneSettings.FirstStartDiscord())
                return;

            // Set before opening, so an OncePerSession mode is spent even if OpenURL then throws.
            _discordShown = true;
            UnityEngine.Application.OpenURL(DiscordInvite);
            Log.Msg("Opened the VELMENIX Discord invite (BoneMenu).");
        }
        catch (System.Exception e)
        {
            // Log.Once keeps a repeatedly failing link from flooding the log.
            Log.Once("Discord link", e);
        }
    }

    /// <summary>Setting categories folded into one page each, with a colour per page.</summary>
    private static readonly (string Page, Color Color, string[] Categories)[] Groups =
    {
        ("Flying", new Color(0.6f, 0.9f, 1f), new[] { "Flight", "Controls" }),
        ("Camera & view", new Color(1f, 0.9f, 0.6f), new[] { "Camera", "Screens", "HUD", "Crosshair", "Feed look" }),
        ("Weapons & effects", new Color(1f, 0.55f, 0.4f), new[] { "Grenades", "Explosions", "Smoke", "Fire" }),
        ("Drone", new Color(0.7f, 1f, 0.6f), new[] { "Battery & range", "Drone damage", "Audio", "Drone look" }),
        ("Multiplayer", HostColor, new[] { "Multiplayer", "Fusion host" }),
        ("Other", new Color(0.8f, 0.8f, 0.8f), new[] { "Target range", "General" }),
    };

    /// <summary>
    /// Builds the whole menu tree; the subpages are added in the order of the calls at the end,
    /// which is the order they appear.
    /// </summary>
    public static void Build()
    {
        // The title includes the version, so the page name changes between releases.
        BoneLib.BoneMenu.Page root = BoneLib.BoneMenu.Page.Root.CreatePage("VELMENIX Mavic Drone v" + MavicDroneMod.Version, Accent);
        // Stored before the page event is subscribed, so OnPageOpened can match the root from the
        // first event.
        _root = root;

        // The Discord is opened from the BoneMenu page event above.
        try { BoneLib.BoneMenu.Menu.OnPageOpened += OnPageOpened; } catch (System.Exception e) { Log.Warn("BoneMenu page hook: " + e.Message); }

        // Always available, not hidden inside the settings: one button to open the VELMENIX Discord, and the version a second time.
        root.CreateFunction("Join the VELMENIX Discord: community.example/invite", new Color(0.45f, 0.55f, 1f),
            () =>
            {
                // Opens the invite on every press, whatever DiscordOnMenuOpen is set to.
                try { UnityEngine.Application.OpenURL(DiscordInvite); Log.Msg("Opened the VELMENIX Discord invite (menu button)."); }
                catch (System.Exception e) { Log.Once("Discord link", e); }
            });
        // ShowVersion is passed directly as the button's action.
        root.CreateFunction("Version " + MavicDroneMod.Version + " (built " + MavicDroneMod.BuildDate + ")", Color.white, MavicDroneMod.ShowVersion);

        // The toggle starts from the current setting and writes straight back into it.
        root.CreateBool("Notifications", new Color(1f, 1f, 0.6f), S.Notifications, v => S.Notifications.Value = v);
        // The Current?. calls below do nothing when no drone exists, so these buttons are safe to
        // press before spawning.
        root.CreateFunction("Spawn drone", ActionColor, MavicDrone.Drone.DroneManager.Spawn);
        root.CreateFunction("Fly / stop flying", ActionColor, MavicDrone.Drone.DroneManager.TogglePilot);
        root.CreateFunction("Return home", ActionColor, () => MavicDrone.Drone.DroneManager.Current?.ReturnHome());
        root.CreateFunction("Land", ActionColor, () => MavicDrone.Drone.DroneManager.Current?.Land());
        root.CreateFunction("Load full payload", ActionColor, () => MavicDrone.Drone.DroneManager.Current?.LoadFull());
        root.CreateFunction("Recenter headset view", ActionColor, () => MavicDrone.Drone.DroneManager.Current?.Camera.Recenter());
        root.CreateFunction("Thermal on / off", ActionColor,
            () =>
            {
                // The host rule is checked on each press; when it forbids thermal the setting is
                // left unchanged.
                if (!Rules.ThermalAllowed) { MavicDrone.Drone.DroneManager.Notify("Thermal off", "The Fusion host has turned the thermal camera off."); return; }
                S.Thermal.Value = !S.Thermal.Value;
            });
        // Removal uses the Danger colour to stand apart from the other actions.
        root.CreateFunction("Remove drone", Danger, MavicDrone.Drone.DroneManager.Despawn);

        BuildMunitions(root);
        BuildExplosions(root);
        BuildSmoke(root);
        BuildTargets(root);
        BuildHost(root);
        BuildSettings(root);
    }

    // ------------------------------------------------------------------------------ pages

    private static void BuildMunitions(BoneLib.BoneMenu.Page root)
    {
        // One button per built-in grenade kind; each press selects it as the start munition and,
        // if a drone exists, loads it fully.
        BoneLib.BoneMenu.Page page = root.CreatePage("Munitions", new Color(1f, 0.6f, 0.45f));
        // Relies on enum order: every built-in kind sits below Custom1, so a built-in kind
        // declared after it would not get a button.
        for (GrenadeKind kind = GrenadeKind.F1; kind < GrenadeKind.Custom1; kind++)
        {
            // A for-loop variable is shared by all iterations, so without this copy every lambda
            // would see the value left after the loop ends, Custom1.
            GrenadeKind k = kind;
            page.CreateFunction(Grenades.FullName(k), Grenades.ColorOf(k),
                () =>
                {
                    // The selection is saved even with no drone, so it applies to the next spawn.
                    S.StartMunition.Value = k;
                    if (MavicDrone.Drone.DroneManager.Current == null) { MavicDrone.Drone.DroneManager.Notify("Munition selected", Grenades.FullName(k) + " - spawn the drone to carry it."); return; }
                    MavicDrone.Drone.DroneManager.Current.LoadAll(k);
                });
        }
        // Mod grenades come from barcodes rather than the built-in kinds listed above.
        page.CreateFunction("Load full: mod grenades (barcodes)", ActionColor,
            () =>
            {
                if (MavicDrone.Drone.DroneManager.Current == null) return;
                // Find returns the enum's zero value when no mod kind is available; the check
                // below treats that as none found only while Custom1 is above zero. Only the
                // first available mod kind is loaded.
                var modKind = Grenades.Available().Find(x => x >= GrenadeKind.Custom1);
                if (modKind >= GrenadeKind.Custom1) MavicDrone.Drone.DroneManager.Current.LoadAll(modKind);
                else MavicDrone.Drone.DroneManager.Notify("No mod grenades", "Put a barcode in custom_barcode_1 in UserData/MelonPreferences.cfg (and the host must allow them).");
            });
    }

    /// <summary>
    /// Offers harmless previews plus one real explosion that follows host rules.
    /// </summary>
    private static void BuildExplosions(BoneLib.BoneMenu.Page root)
    {
        BoneLib.BoneMenu.Page page = root.CreatePage("Explosions", Boom);
        // This button passes -1 while the per-type buttons below pass an index into
        // ExplosionProfile.All.
        page.CreateFunction("Preview selected type", Boom, () => FX.Explosion.Preview(-1));
        // The page title shows the profile count once, when it is built.
        BoneLib.BoneMenu.Page each = page.CreatePage($"Preview each type ({FX.ExplosionProfile.All.Length})", Boom);
        for (int i = 0; i < FX.ExplosionProfile.All.Length; i++)
        {
            int kind = i;
            // IsBig is asked per index, so the "(big)" marker follows the profile list.
            each.CreateFunction(FX.ExplosionProfile.All[i].Name + (FX.Explosion.IsBig(i) ? "  (big)" : ""), Boom, () => FX.Explosion.Preview(kind));
        }
        page.CreateFunction("Real explosion in front of me", Danger,
            () =>
            {
                // Both host permissions must hold; either one missing blocks the explosion with a
                // notice.
                if (!Rules.Previews || !Rules.CanFlyMavic) { MavicDrone.Drone.DroneManager.Notify("Blocked by host", "Not allowed in this lobby."); return; }
                // If no position in front of the player is found, nothing happens and no message
                // is shown.
                if (FX.Explosion.InFrontOfPlayer(S.PreviewDistance.Value, out UnityEngine.Vector3 where))
                    FX.Explosion.Explode(where, 1f, -1, true, (int)S.ExplosionType.Value);
            });
        page.CreateFunction("Clear smoke and fire", ActionColor, FX.Explosion.ClearEffects);
    }

    /// <summary>
    /// Two levels: a look subpage picks how smoke is drawn, and the main page previews each smoke
    /// profile.
    /// </summary>
    private static void BuildSmoke(BoneLib.BoneMenu.Page root)
    {
        BoneLib.BoneMenu.Page page = root.CreatePage("Smoke", new Color(0.85f, 0.85f, 0.85f));
        BoneLib.BoneMenu.Page look = page.CreatePage("Smoke look (how smoke is drawn)", new Color(0.8f, 0.9f, 1f));
        look.CreateFunction("Preview the current look", ActionColor, FX.Explosion.PreviewSmokeLook);
        for (int i = 0; i < FX.SmokeLook.All.Length; i++)
        {
            // Relies on SmokeStyle values matching the positions in SmokeLook.All, since the index
            // is cast straight to the enum.
            FX.SmokeStyle style = (FX.SmokeStyle)i;
            look.CreateFunction("Use: " + FX.SmokeLook.All[i].Name, new Color(0.85f, 0.92f, 1f),
                () => { S.SmokeLook.Value = style; FX.Explosion.PreviewSmokeLook(); });
        }
        look.CreateFunction("Preview a smoke grenade in this look", ActionColor, () => FX.Explosion.PreviewSmoke(-1));
        page.CreateFunction("Preview selected smoke", ActionColor, () => FX.Explosion.PreviewSmoke(-1));
        for (int i = 0; i < FX.SmokeProfile.All.Length; i++)
        {
            int kind = i;
            Color c = FX.SmokeProfile.All[i].Color;
            // Each channel is raised to at least 0.35 for the button colour; for example (0.05,
            // 0.05, 0.05) becomes (0.35, 0.35, 0.35) and (0.9, 0.2, 0.1) becomes (0.9, 0.35,
            // 0.35).
            Color shown = new(Mathf.Max(0.35f, c.r), Mathf.Max(0.35f, c.g), Mathf.Max(0.35f, c.b));
            page.CreateFunction("Preview: " + FX.SmokeProfile.All[i].Name, shown, () => FX.Explosion.PreviewSmoke(kind));
        }
        // Changes nothing; it only reports which profile SmokeType selects and where to change it.
        page.CreateFunction("Use selected for SMOKE grenades", ActionColor,
            () => MavicDrone.Drone.DroneManager.Notify("Smoke grenades", FX.SmokeProfile.Get((int)S.SmokeType.Value).Name + " (change in Settings > Weapons & effects > Smoke)"));
        page.CreateFunction("Clear smoke and fire", Danger, FX.Explosion.ClearEffects);
    }

    private static void BuildTargets(BoneLib.BoneMenu.Page root)
    {
        BoneLib.BoneMenu.Page page = root.CreatePage("Target range", new Color(0.6f, 1f, 0.6f));
        page.CreateFunction("Spawn targets", ActionColor, FX.TargetRange.Spawn);
        page.CreateFunction("Remove targets", Danger, FX.TargetRange.Clear);
        page.CreateFunction("Mark target at crosshair", ActionColor, () => MavicDrone.Drone.DroneManager.Current?.MarkAtCrosshair());
        page.CreateFunction("Clear target mark", ActionColor, () => MavicDrone.Drone.DroneManager.Current?.ClearMark());
        page.CreateFunction("Show strike stats", ActionColor, () => MavicDrone.Drone.DroneManager.Notify("Strike stats", FX.Stats.Summary));
        page.CreateFunction("Reset strike stats", Danger, FX.Stats.Reset);
    }

    /// <summary>
    /// Host status, the host-rule settings, the pilot list and a manual resend.
    /// </summary>
    private static void BuildHost(BoneLib.BoneMenu.Page root)
    {
        BoneLib.BoneMenu.Page page = root.CreatePage("Fusion host", HostColor);
        page.CreateFunction("Status", ActionColor,
            () =>
            {
                // Checked in order: library missing, not in a lobby, local host (rules on or off),
                // no rules received yet, else a summary. BatteryMinutes uses 0.# so 12.5 shows as
                // 12.5 and 12 as 12, and int.MaxValue reloads left reads as unlimited.
                string s = !MavicNet.Available ? "Fusion is not installed."
                    : !MavicNet.InServer ? "Not in a Fusion lobby. Host one and these rules go to every player."
                    : MavicNet.IsHost ? (S.HostRules.Value ? "You are the host. Your rules are sent to everyone." : "You are the host, but host rules are off.")
                    : Rules.Current == null ? "Waiting for the host's rules (the host needs this mod)."
                    : $"Host rules active: battery {Rules.Current.BatteryMinutes:0.#} min, range {Rules.Current.MaxRange:0} m, reloads {(Rules.Current.ReloadNearPilot ? (Rules.ReloadsLeft == int.MaxValue ? "unlimited" : Rules.ReloadsLeft + " left") : "off")}.";
                MavicDrone.Drone.DroneManager.Notify("Fusion host", s);
            });

        BoneLib.BoneMenu.Page host = page.CreatePage("Host rules", HostColor);
        // The same category also appears under Settings > Multiplayer, so these settings can be
        // edited from either page.
        AddCategory(host, "Fusion host", HostColor);

        // Assigned before RefreshPilots, which returns at once while this is null.
        _pilots = page.CreatePage("Pilots (who may fly)", HostColor);
        RefreshPilots();

        page.CreateFunction("Send rules now", ActionColor, () =>
        {
            // Called whether or not the local player is host; the notice then reports which case
            // applied.
            Rules.HostChanged();
            MavicDrone.Drone.DroneManager.Notify("Fusion host", MavicNet.IsHost ? "Rules sent." : "You are not the host.");
        });
    }

    /// <summary>
    /// Pilot page: the host sees everyone in the lobby and can allow each person to fly the Mavic or
    /// the FPV drone, with its own drone limit. The Refresh button rebuilds it, in case someone joins
    /// while it is open.
    /// </summary>
    private static void RefreshPilots()
    {
        if (_pilots == null) return;
        try
        {
            // Entry labels are fixed once created, so the whole page is cleared and rebuilt
            // instead of updated.
            _pilots.RemoveAll();
            _pilots.CreateFunction("Refresh player list", ActionColor, RefreshPilots);
            // Outside a lobby only the refresh button and this note remain.
            if (!MavicNet.InServer) { _pilots.CreateFunction("Not in a Fusion lobby", Color.gray, () => { }); return; }
            // A non-host still gets the player entries below, with this note above them.
            if (!MavicNet.IsHost) _pilots.CreateFunction("Only the host can change pilots", Color.gray, () => { });

            foreach (var (_, id, name) in MavicNet.Players())
            {
                // Copied so each lambda keeps this player's id.
                ulong pid = id;
                string who = name + (id == MavicNet.LocalPlatformId ? " (you)" : "");
                _pilots.CreateBool(who + ": Mavic", HostColor, PilotList.Get(pid, RuleSet.MavicBit), v => PilotList.Set(pid, RuleSet.MavicBit, v));
                _pilots.CreateBool(who + ": FPV drone", HostColor, PilotList.Get(pid, RuleSet.FpvBit), v => PilotList.Set(pid, RuleSet.FpvBit, v));
                // Starts at the stored limit and steps by 1 between -1 and 50.
                _pilots.CreateInt(who + ": drones (-1 = default, 0 = no limit)", HostColor, PilotList.GetLimit(pid), 1, -1, 50, v => PilotList.SetLimit(pid, v));
                _pilots.CreateFunction(who + $": used {PilotList.GetUsed(pid)} - reset", ActionColor,
                    () => { PilotList.ResetUsed(pid); RefreshPilots(); });
            }
        }
        catch (System.Exception e)
        {
            Log.Error("Pilot list", e);
        }
    }

    /// <summary>
    /// Every setting of the mod, in pages by topic, with a search page.
    /// </summary>
    private static void BuildSettings(BoneLib.BoneMenu.Page root)
    {
        // The total in the title is counted once, when the menu is built.
        BoneLib.BoneMenu.Page page = root.CreatePage($"Settings ({DroneSettings.All.Count})", Accent);

        // RunSearch runs with the entered text each time a search is submitted.
        page.CreateString("Search settings", new Color(1f, 1f, 0.6f), "", RunSearch);
        _results = page.CreatePage("Search results", new Color(1f, 1f, 0.6f));
        _results.CreateFunction("Type in 'Search settings' above", Color.gray, () => { });

        // Records which categories got a page inside a group, so the fallback loop below skips
        // them.
        var built = new System.Collections.Generic.HashSet<string>();
        foreach (var (groupName, color, cats) in Groups)
        {
            int count = 0;
            // The group title shows the sum of its categories' counts.
            foreach (string c in cats) count += DroneSettings.CountIn(c);
            BoneLib.BoneMenu.Page group = page.CreatePage($"{groupName} ({count})", color);
            foreach (string c in cats)
            {
                // Empty categories get no page and are not recorded in built, so if one is in
                // CategoryOrder the fallback loop still gives it a page.
                if (DroneSettings.CountIn(c) == 0) continue;
                BoneLib.BoneMenu.Page catPage = group.CreatePage($"{c} ({DroneSettings.CountIn(c)})", color);
                AddCategory(catPage, c, color);
                // Captured for the reset lambda so each page resets only its own category.
                string cat = c;
                catPage.CreateFunction("Reset this page", Danger, () => DroneSettings.ResetCategory(cat));
                built.Add(c);
            }
        }

        // Anything not grouped above still gets its own page.
        foreach (string c in DroneSettings.CategoryOrder)
        {
            // Any category in CategoryOrder that no group lists lands here, directly on the
            // settings page, in white.
            if (built.Contains(c)) continue;
            AddCategory(page.CreatePage($"{c} ({DroneSettings.CountIn(c)})", Color.white), c, Color.white);
        }

        // Both buttons sit after all category pages, at the bottom of the settings page.
        page.CreateFunction("Reset all settings", Danger, DroneSettings.ResetAll);
        page.CreateFunction("Save now", ActionColor, DroneSettings.SaveNow);
    }

    /// <summary>Puts every setting of a category onto a page.</summary>
    private static void AddCategory(BoneLib.BoneMenu.Page page, string category, Color color)
    {
        // Scans the whole registry for each category, keeping registry order within the page.
        foreach (Setting setting in DroneSettings.All)
        {
            if (setting.Category != category) continue;
            // A failing setting is logged and skipped, so the rest of the page is still built.
            try { setting.AddToPage(page, color); }
            catch (System.Exception e) { Log.Error("Setting '" + setting.Name + "' could not be added to BoneMenu.", e); }
        }
    }

    /// <summary>
    /// Rebuilds the search result page from the query, so it stays tiny instead of listing every
    /// setting of the mod. Every word of the query has to match the name, category, description or id.
    /// Up to 40 results.
    /// </summary>
    private static void RunSearch(string query)
    {
        // Returns until BuildSettings has created the results page.
        if (_results == null) return;
        try
        {
            // Old results are removed first, so each query starts from an empty page.
            _results.RemoveAll();
            // Null counts as empty; for example "  Smoke  Color" becomes ["smoke", "color"], with
            // the extra spaces dropped.
            string[] words = (query ?? "").ToLowerInvariant().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                _results.CreateFunction("Type a word to search for", Color.gray, () => { });
                BoneLib.BoneMenu.Menu.OpenPage(_results);
                return;
            }

            int found = 0;
            foreach (Setting setting in DroneSettings.All)
            {
                // All four fields are joined with spaces into one lowercase string, and each word
                // is matched as a substring of it.
                string hay = (setting.Name + " " + setting.Category + " " + setting.Description + " " + setting.Id).ToLowerInvariant();
                bool all = true;
                foreach (string w in words) if (!hay.Contains(w)) { all = false; break; }
                if (!all) continue;
                // The count rises before the add, so the 41st match ends the loop and at most 40
                // are shown.
                if (++found > 40) break;

                // An entry that fails to add is skipped silently but still counts toward the 40.
                try { setting.AddToPage(_results, new Color(1f, 1f, 0.7f)); }
                catch { }
            }

            // The query is shown as typed, not lowercased.
            if (found == 0)
                _results.CreateFunction("Nothing found for '" + query + "'", Color.gray, () => { });

            // The results page opens after every search, including the empty-query case above.
            BoneLib.BoneMenu.Menu.OpenPage(_results);
        }
        catch (System.Exception e)
        {
            // Errors anywhere in the rebuild are logged and the results page may be left partly
            // filled.
            Log.Error("Settings search", e);
        }
    }
}
