/*
 * Holds every mod setting as a typed Setting object that adds itself to a shared list when
 * constructed, then ties each one to a MelonPreferences entry when Init runs. Reads return the
 * cached field, through Value or the implicit operators. Writes clamp where a range exists, copy
 * into the bound entry, mark the store dirty and raise Changed. MarkDirty schedules a save 1.5 s
 * ahead and Tick performs it once that time has passed, while SaveNow writes at once. Before Init
 * the category is null, so setters keep values in memory only and Tick never saves.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MavicDrone.Settings
{
    /// <summary>
    /// All mod settings: a typed Setting per value, grouped by category for the BoneMenu pages.
    /// Values read through the implicit operators (if (Keep) / float x = Turn)
    /// </summary>
    public static class DroneSettings
    {
        /// <summary>
        /// Filled by Register in construction order, which is also the order Init binds entries and
        /// ResetAll resets them.
        /// </summary>
        public static readonly List<Setting> All = new List<Setting>();
        /// <summary>
        /// Each category appears once, in the order its first setting registered; settings in
        /// categories A, B, A give [A, B].
        /// </summary>
        public static readonly List<string> CategoryOrder = new List<string>();

        /// <summary>
        /// Identifier of the one MelonPreferences category that every entry below is created in.
        /// </summary>
        public const string PrefsCategory = "MavicDrone";

        /// <summary>
        /// _prefs stays null until Init; _dirty and _saveAt describe the pending delayed save that
        /// Tick checks.
        /// </summary>
        static MelonPreferences_Category _prefs;
        static bool _dirty;
        static float _saveAt;

        /// <summary>
        /// Called from the Setting base constructor, so it runs before the subclass constructor
        /// body has set Default or the value.
        /// </summary>
        internal static void Register(Setting setting)
        {
            All.Add(setting);
            if (!CategoryOrder.Contains(setting.Category))
                CategoryOrder.Add(setting.Category);
        }

        // ---- init -----------------------------------------------------------------------

        public static void Init()
        {
            // Forces S's static initializer to run now if it has not already, so any settings
            // created there are already in All when the binding loop runs; a second call has no
            // further effect.
            RuntimeHelpers.RunClassConstructor(typeof(S).TypeHandle);

            _prefs = MelonPreferences.CreateCategory(PrefsCategory, "Mavic Drone");

            // Bind creates each entry with its default; an entry already stored in the preferences
            // file comes back with the stored value instead.
            foreach (var s in All) s.Bind(_prefs);

            // These three string entries are not Setting objects, so they are not in All and
            // ResetAll and ResetCategory never touch them.
            CustomBarcodes = new[]
            {
                _prefs.CreateEntry("custom_barcode_1", "", "Mod grenade 1 barcode",
                    "Barcode of a grenade from another mod (Custom 1 slot). Leave empty to skip."),
                _prefs.CreateEntry("custom_barcode_2", "", "Mod grenade 2 barcode",
                    "Barcode for the Custom 2 slot."),
                _prefs.CreateEntry("custom_barcode_3", "", "Mod grenade 3 barcode",
                    "Barcode for the Custom 3 slot."),
            };

            // The trailing true is is_hidden, which keeps this entry, the Discord flag and the
            // config version out of the normal preferences listing.
            _pilots = _prefs.CreateEntry("host_pilot_list", "", "Fusion host pilot list",
                "Who may fly (player id = 1 Mavic, 2 FPV, 3 both). Set in BoneMenu > VELMENIX Mavic Drone > Fusion host > Pilots.",
                true);
            _discord = _prefs.CreateEntry("discord_opened", false, "Discord opened", "The VELMENIX Discord invite was opened on first start.", true);

            // ---- config update for older config files --------------------------------
            // Settings that became bad defaults get reset once on update, the config version
            // is saved in the file.
            var ver = _prefs.CreateEntry("config_version", 1, "Config version", "Used by the mod to update old settings. Don't edit.", true);
            // The steps are cumulative and each one raises ver.Value so the later blocks see the
            // new number: a fresh file starts at 1, runs every step and ends at 10, while a file
            // at 7 runs only the steps for 8, 9 and 10.
            if (ver.Value < 2) // crosshair settings moved to the new small cross
            {
                // Each reset goes through the Value setter, so it writes the bound entry, calls
                // MarkDirty and raises Changed; where no menu element exists yet, RefreshElement
                // does nothing.
                S.CrossStyle.ResetToDefault();
                S.CrossGap.ResetToDefault();
                S.CrossLength.ResetToDefault();
                ver.Value = 2;
                Log.Msg("Updated the crosshair settings to the new small cross.");
            }
            if (ver.Value < 3) // the headset screen grew, the old smaller size is reset
            {
                S.VrScreen.ResetToDefault();
                S.VrScreenAnchor.ResetToDefault();
                S.VrDistance.ResetToDefault();
                S.VrWidth.ResetToDefault();
                S.VrHeightOffset.ResetToDefault();
                S.BlockPlayerInput.ResetToDefault();
                ver.Value = 3;
                Log.Msg("Updated the headset screen to the new bigger size.");
            }
            if (ver.Value < 4) // the headset view is now the immersive drone view
            {
                S.VrScreenAnchor.ResetToDefault();
                S.VrScreen.ResetToDefault();
                S.Fov.ResetToDefault();
                ver.Value = 4;
                Log.Msg("Headset view switched to Immersive (through the drone camera).");
            }
            // Resets the same three settings as the step before it; a file below 4 runs both
            // blocks and ends with the same defaults.
            if (ver.Value < 5) // the headset view is now first person
            {
                S.VrScreenAnchor.ResetToDefault();
                S.VrScreen.ResetToDefault();
                S.Fov.ResetToDefault();
                ver.Value = 5;
                Log.Msg("Headset view switched to first person (like the KVN drone).");
            }
            if (ver.Value < 6) // flight, damage and sound retune
            {
                // Typing the array as Setting lets settings of different value types be reset
                // through the base method in one loop.
                foreach (Setting n in new Setting[] { S.MaxSpeed, S.MaxAscent, S.MaxDescent, S.MaxYawRate, S.SportMultiplier, S.ExplosionDamage, S.AudioRange })
                    n.ResetToDefault();
                ver.Value = 6;
                Log.Msg("Updated flight, damage and sound settings for 0.5.0.");
            }
            if (ver.Value < 7) // drop cooldown and drop mode reset
            {
                S.DropCooldown.ResetToDefault();
                S.DropModeSetting.ResetToDefault();
                ver.Value = 7;
            }
            if (ver.Value < 8) // reload distance reset
            {
                S.ReloadDistance.ResetToDefault();
                ver.Value = 8;
            }
            if (ver.Value < 9) // battery, signal and reload retune
            {
                foreach (Setting n in new Setting[] { S.BatteryMinutes, S.SignalRange, S.HostBatteryMinutes, S.HostMaxRange, S.HostReloads })
                    n.ResetToDefault();
                ver.Value = 9;
                Log.Msg("Updated battery, signal and reload settings for 0.6.0.");
            }
            if (ver.Value < 10) // Discord invite on menu open reset
            {
                S.DiscordOnMenuOpen.ResetToDefault();
                ver.Value = 10;
            }

            // One immediate write stores the new config_version, any newly created entries and the
            // resets. It does not clear _dirty, so the MarkDirty calls made by the resets let Tick
            // write once more about 1.5 s later.
            _prefs.SaveToFile(false);
            Log.Msg($"Loaded {All.Count} settings in {CategoryOrder.Count} categories.");
        }

        /// <summary>The raw host pilot list value (empty when not set).</summary>
        public static string PilotListRaw
        {
            // Before Init _pilots is null, so the getter returns an empty string and the setter
            // drops the write.
            get => _pilots?.Value ?? "";
            // A null value is stored as an empty string, and the write is saved through the
            // delayed path rather than at once.
            set { if (_pilots != null) { _pilots.Value = value ?? ""; MarkDirty(); } }
        }

        /// <summary>
        /// Starts as an empty array so callers can loop over it before Init without a null check;
        /// Init replaces it with the three entries.
        /// </summary>
        static MelonPreferences_Entry<string>[] _customBarcodes = Array.Empty<MelonPreferences_Entry<string>>();
        public static MelonPreferences_Entry<string>[] CustomBarcodes
        {
            get => _customBarcodes;
            private set => _customBarcodes = value;
        }

        // first start flag and the host pilot list, bound in Init
        static MelonPreferences_Entry<bool> _discord;
        static MelonPreferences_Entry<string> _pilots;

        /// <summary>Returns true only once, on first start, and marks the Discord invite as opened.</summary>
        public static bool FirstStartDiscord()
        {
            // Returns false before Init and whenever the flag is already stored as true; the first
            // true result saves at once, so the flag reaches the file without waiting for Tick.
            if (_discord == null || _discord.Value) return false;
            _discord.Value = true;
            SaveNow();
            return true;
        }

        // ---- saving ---------------------------------------------------------------------

        public static void MarkDirty() { _dirty = true; _saveAt = Time.realtimeSinceStartup + 1.5f; }

        /// <summary>
        /// Each MarkDirty pushes _saveAt to 1.5 s after the current time, so a burst of changes
        /// gives one save: changes at 10.0 s and 11.0 s set _saveAt to 12.5 s, and the first Tick
        /// at or after 12.5 s writes once. realtimeSinceStartup is unaffected by time scale, and
        /// nothing is saved unless Tick is called repeatedly.
        /// </summary>
        public static void Tick()
        {
            if (_dirty && _prefs != null && Time.realtimeSinceStartup >= _saveAt)
            {
                // Cleared before the write, so a change made after this point starts a new
                // countdown.
                _dirty = false;
                _prefs.SaveToFile(false);
            }
        }

        public static void SaveNow()
        {
            // Cancels any pending delayed save, since this write already covers it.
            _dirty = false;
            _prefs?.SaveToFile(false);
        }

        // ---- reset ----------------------------------------------------------------------

        public static void ResetCategory(string category)
        {
            // Only Setting objects are reset, not the barcode, pilot list or hidden entries; an
            // unknown category resets nothing but still saves.
            foreach (var s in All)
                if (s.Category == category) s.ResetToDefault();
            SaveNow();
        }

        public static void ResetAll()
        {
            // Each reset raises that setting's Changed before the single save at the end.
            foreach (var s in All) s.ResetToDefault();
            SaveNow();
        }

        public static int CountIn(string category)
        {
            // Linear count over All; an unknown category gives 0.
            int n = 0;
            foreach (var s in All) if (s.Category == category) n++;
            return n;
        }
    }

    // ==================================================================================
    //  setting types
    // ==================================================================================

    public abstract class Setting
    {
        /// <summary>
        /// Id becomes the entry identifier in Bind, so it has to be unique within the preferences
        /// category; Name labels both the entry and the BoneMenu control.
        /// </summary>
        public string Id { get; }
        public string Name { get; }
        public string Category { get; }
        public string Description { get; }

        protected Setting(string category, string id, string name, string description)
        {
            // A null description becomes empty, so neither the tooltip check nor the enum options
            // text ever sees null.
            Category = category; Id = id; Name = name; Description = description ?? string.Empty;
            DroneSettings.Register(this);
        }

        /// <summary>Raised whenever the value is set.</summary>
        public event Action Changed;
        /// <summary>
        /// A listener exception is caught and logged, so it never escapes to the setter that raised
        /// the event, though it stops the remaining handlers of that invocation.
        /// </summary>
        protected void RaiseChanged() { try { Changed?.Invoke(); } catch (Exception e) { Log.Error("Setting '" + Name + "' change", e); } }

        /// <summary>
        /// Bind ties the object to its stored entry, AddToPage builds its menu control, and
        /// RefreshElement pushes the current value into that control after a change made outside
        /// the menu.
        /// </summary>
        internal abstract void Bind(MelonPreferences_Category prefs);
        internal abstract BoneLib.BoneMenu.Element AddToPage(BoneLib.BoneMenu.Page page, Color color);
        public abstract void ResetToDefault();
        internal abstract void RefreshElement();
        public abstract string ValueText { get; }
    }

    /// <summary>
    /// A float kept between Min and Max; reads use the cached _value, and the entry only mirrors it
    /// once bound.
    /// </summary>
    public sealed class FloatSetting : Setting
    {
        public float Default { get; }
        public float Min { get; }
        public float Max { get; }
        public float Step { get; }
        float _value;

        MelonPreferences_Entry<float> _entry;
        BoneLib.BoneMenu.FloatElement _element;

        public FloatSetting(string category, string id, string name, float def, float min, float max, float step, string description = null)
            : base(category, id, name, description)
        {
            // _value starts at the default, so reads before Init return it.
            Default = def; Min = min; Max = max; Step = step; _value = def;
        }

        public float Value
        {
            get => _value;
            set
            {
                // With Min 0 and Max 10, setting 12 stores 10 in both the field and the entry;
                // Changed fires even when the value is unchanged.
                _value = Mathf.Clamp(value, Min, Max);
                if (_entry != null) _entry.Value = _value;
                DroneSettings.MarkDirty();
                RaiseChanged();
            }
        }
        public static implicit operator float(FloatSetting s) => s._value;

        internal override void Bind(MelonPreferences_Category prefs)
        {
            _entry = prefs.CreateEntry(Id, Default, Name, Description);
            // A stored value outside the range is clamped in memory only; the entry keeps the old
            // number until the next set writes back.
            _value = Mathf.Clamp(_entry.Value, Min, Max);
        }

        internal override BoneLib.BoneMenu.Element AddToPage(BoneLib.BoneMenu.Page page, Color color)
        {
            // The callback routes menu changes through Value, so they clamp, save and raise
            // Changed the same way writes from code do.
            _element = page.CreateFloat(Name, color, _value, Step, Min, Max, v => Value = v);
            if (!string.IsNullOrEmpty(Description)) _element.ElementTooltip = Description;
            return _element;
        }

        /// <summary>
        /// Value updates only the field and the entry; RefreshElement then moves the menu control
        /// to the default.
        /// </summary>
        public override void ResetToDefault() { Value = Default; RefreshElement(); }
        internal override void RefreshElement() { if (_element != null) _element.Value = _value; }
        /// <summary>
        /// The format drops trailing zeros and keeps at most two decimals: 2 shows as 2, 1.5 as 1.5
        /// and 0.333 as 0.33.
        /// </summary>
        public override string ValueText => _value.ToString("0.##");
    }

    /// <summary>
    /// Follows the same flow as FloatSetting with an integer range; the menu step is fixed at 1.
    /// </summary>
    public sealed class IntSetting : Setting
    {
        public int Default { get; }
        public int Min { get; }
        public int Max { get; }
        int _value;

        MelonPreferences_Entry<int> _entry;
        BoneLib.BoneMenu.IntElement _element;

        public IntSetting(string category, string id, string name, int def, int min, int max, string description = null)
            : base(category, id, name, description)
        {
            Default = def; Min = min; Max = max; _value = def;
        }

        public int Value
        {
            get => _value;
            set
            {
                _value = Mathf.Clamp(value, Min, Max);
                if (_entry != null) _entry.Value = _value;
                DroneSettings.MarkDirty();
                RaiseChanged();
            }
        }
        public static implicit operator int(IntSetting s) => s._value;

        internal override void Bind(MelonPreferences_Category prefs)
        {
            _entry = prefs.CreateEntry(Id, Default, Name, Description);
            // As with floats, an out-of-range stored value is clamped only in memory.
            _value = Mathf.Clamp(_entry.Value, Min, Max);
        }

        internal override BoneLib.BoneMenu.Element AddToPage(BoneLib.BoneMenu.Page page, Color color)
        {
            _element = page.CreateInt(Name, color, _value, 1, Min, Max, v => Value = v);
            if (!string.IsNullOrEmpty(Description)) _element.ElementTooltip = Description;
            return _element;
        }

        public override void ResetToDefault() { Value = Default; RefreshElement(); }
        internal override void RefreshElement() { if (_element != null) _element.Value = _value; }
        public override string ValueText => _value.ToString();
    }

    /// <summary>
    /// Has no range, so values are stored exactly as given.
    /// </summary>
    public sealed class BoolSetting : Setting
    {
        public bool Default { get; }
        bool _value;

        MelonPreferences_Entry<bool> _entry;
        BoneLib.BoneMenu.BoolElement _element;

        public BoolSetting(string category, string id, string name, bool def, string description = null)
            : base(category, id, name, description)
        {
            Default = def; _value = def;
        }

        public bool Value
        {
            get => _value;
            set
            {
                _value = value;
                if (_entry != null) _entry.Value = _value;
                DroneSettings.MarkDirty();
                RaiseChanged();
            }
        }
        public static implicit operator bool(BoolSetting s) => s._value;

        internal override void Bind(MelonPreferences_Category prefs)
        {
            _entry = prefs.CreateEntry(Id, Default, Name, Description);
            _value = _entry.Value;
        }

        internal override BoneLib.BoneMenu.Element AddToPage(BoneLib.BoneMenu.Page page, Color color)
        {
            _element = page.CreateBool(Name, color, _value, v => Value = v);
            if (!string.IsNullOrEmpty(Description)) _element.ElementTooltip = Description;
            return _element;
        }

        public override void ResetToDefault() { Value = Default; RefreshElement(); }
        internal override void RefreshElement() { if (_element != null) _element.Value = _value; }
        public override string ValueText => _value ? "On" : "Off";
    }

    /// <summary>
    /// Stores the enum as its name string rather than a number, so the saved text follows member
    /// names, not their numeric values.
    /// </summary>
    public sealed class EnumSetting<T> : Setting where T : struct, Enum
    {
        public T Default { get; }
        T _value;

        MelonPreferences_Entry<string> _entry;
        BoneLib.BoneMenu.EnumElement _element;

        public EnumSetting(string category, string id, string name, T def, string description = null)
            : base(category, id, name, description)
        {
            Default = def; _value = def;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                if (_entry != null) _entry.Value = _value.ToString();
                DroneSettings.MarkDirty();
                RaiseChanged();
            }
        }
        public static implicit operator T(EnumSetting<T> s) => s._value;

        /// <summary>Fires when the player picks a value in the BoneMenu.</summary>
        public event Action PickedInMenu;

        internal override void Bind(MelonPreferences_Category prefs)
        {
            // The appended list of valid names goes only into the entry description; the tooltip
            // still uses Description unchanged.
            _entry = prefs.CreateEntry(Id, Default.ToString(), Name, Description + " Options: " + string.Join(", ", Enum.GetNames(typeof(T))));
            // Parsing ignores case. An unknown or empty name falls back to Default in memory while
            // the entry keeps its text, and a numeric string also parses, even one that matches no
            // named member.
            _value = Enum.TryParse(_entry.Value, true, out T parsed) ? parsed : Default;
        }

        internal override BoneLib.BoneMenu.Element AddToPage(BoneLib.BoneMenu.Page page, Color color)
        {
            _element = page.CreateEnum(Name, color, _value, v =>
            {
                // The menu hands back the value as Enum, so it is cast through object to T.
                Value = (T)(object)v;
                // PickedInMenu fires only from this callback, after Changed, so listeners can tell
                // a menu pick apart from resets and writes from code.
                try { PickedInMenu?.Invoke(); } catch (Exception e) { Log.Error("Setting '" + Name + "' change", e); }
            });
            if (!string.IsNullOrEmpty(Description)) _element.ElementTooltip = Description;
            return _element;
        }

        public override void ResetToDefault() { Value = Default; RefreshElement(); }
        internal override void RefreshElement() { if (_element != null) _element.Value = _value; }
        public override string ValueText => _value.ToString();
    }
}
