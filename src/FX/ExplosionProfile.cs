/*
 * Holds a fixed table of explosion presets, each a set of public counts and multipliers that the
 * rest of the mod reads. Callers pick a row by index through Get, which clamps an out-of-range
 * kind to the first or last row instead of throwing. Any field left out of a row's initializer
 * keeps the default declared on the class, so row 0 shows the baseline values. After the array
 * initializer runs, the static constructor rewrites several rows in place, so not every value
 * written in the table is final. Rows are shared mutable instances, so a change made through one
 * caller is seen by every later caller.
 */
using UnityEngine;

namespace MavicDrone.FX
{
    // One entry per warhead the mod can burst. Every visual value the fireball builder
    // uses comes from here, so individual weapons differ on purpose instead of
    // reusing one look. A new weapon is a single added line.
    internal sealed class ExplosionProfile
    {
        /// <summary>
        /// Label for the row; nothing in this class reads it, and rows are looked up by index,
        /// never by name.
        /// </summary>
        public string Name;

        /// <summary>
        /// Size and Flash default to 1, so a row that omits them keeps the baseline scale; the
        /// small-grenade pass in the static constructor later caps Flash at 0.6 for five rows.
        /// </summary>
        public float Size = 1f;
        public float Flash = 1f;

        /// <summary>
        /// The count defaults describe a mid-size burst: 7 fireballs, 70 sparks, 30 debris and 6
        /// burning patches. Rows 16, 17 and 23 set Fireballs to 0, and the static constructor caps
        /// the five small grenades at one.
        /// </summary>
        public int Fireballs = 7;
        public float FireballSize = 1f;
        public int Sparks = 70;
        public int Debris = 30;
        public int Burning = 6;
        public float Smoke = 1f;
        public float SmokeLife = 1f;
        public float Dust = 1f;
        public float Column = 1f;
        /// <summary>
        /// The default tint weights red above blue (1.1 against 0.9). Only rows 0, 1 and 18 keep
        /// it, because every other row sets Tint or has it overwritten by the static constructor.
        /// </summary>
        public Color Tint = new Color(1.1f, 1.02f, 0.9f);

        /// <summary>
        /// Across the table Bright runs from 0.35 on row 12 up to 3 on row 15; the grenade pass
        /// raises it to at least 1.45 for its five rows.
        /// </summary>
        public float Bright = 1f;
        // Share of fireballs that glow. Negative keeps the default.
        public float FireChance = -1f;
        public float FireSize = 1f;      // scale on the glowing ones
        public float Shrapnel = 1f;      // scales how far the debris is thrown

        /// <summary>
        /// Damage, Radius and Force are per-row multipliers on a base of 1. The static constructor
        /// scales Damage and Radius again for rows 3, 4, 5, 20 and 22, and separately for row 21.
        /// </summary>
        public float Damage = 1f;
        public float Radius = 1f;
        public float Force = 1f;

        /// <summary>
        /// Heavy rows sit below 1 on Pitch (0.55 on row 19) and light ones above it (1.6 on row
        /// 16). Linger is set to 0 only by the two harmless rows.
        /// </summary>
        public float Pitch = 1f;
        public float Loud = 1f;
        public float Linger = 1f;

        // Seconds of secondary fire after the burst; 0 = none.
        public int Secondary;

        /// <summary>
        /// True only for rows 16 and 17, and both of those rows also set Fireballs and Shrapnel to
        /// 0.
        /// </summary>
        public bool Harmless;
        /// <summary>
        /// Only row 16 sets this, to 35 s; every other row leaves it at 0.
        /// </summary>
        public float SmokeTime;     // seconds of smoke
        /// <summary>
        /// True only on row 15.
        /// </summary>
        public bool WhiteTrails;

        /// <summary>
        /// True only on row 23, the last row.
        /// </summary>
        public bool Video;

        /// <summary>
        /// Tint presets shared by several rows. Brown and Black both weight red above blue, while
        /// Grey is exactly (1, 1, 1).
        /// </summary>
        private static readonly Color Brown = new Color(1.15f, 1f, 0.82f);
        private static readonly Color Grey = new Color(1f, 1f, 1f);
        private static readonly Color Black = new Color(1f, 0.97f, 0.93f);

        /// <summary>
        /// A row's position is the kind number passed to Get and also the index the static
        /// constructor patches. Inserting a row in the middle therefore shifts every later kind and
        /// retargets those patches. Rows 7 and 8 have no index comment but still sit at those
        /// positions.
        /// </summary>
        public static readonly ExplosionProfile[] All =
        {
            // 0  RPG-7 PG-7V anti-armour round
            new ExplosionProfile { Name = "KVN PG-7V warhead" },
            // 1  RPG-7 PG-7VL anti-armour round
            new ExplosionProfile { Name = "RPG PG-7VL", Size = 1.1f, Flash = 1.3f, Fireballs = 8, Sparks = 90,
                Smoke = 0.9f, Shrapnel = 0.8f, Damage = 1.1f, Pitch = 0.97f },
            // 2  thermobaric round - a large, lingering orange ball
            new ExplosionProfile { Name = "Thermobaric TBG-7V", Size = 1.8f, Flash = 2.2f,
                Fireballs = 18, FireballSize = 1.6f, Sparks = 60, Debris = 35, Burning = 10,
                Smoke = 1.4f, SmokeLife = 1.3f, Dust = 1.6f, Column = 0.8f, Tint = Black,
                Bright = 0.75f, FireChance = 0.5f, FireSize = 1.4f, Shrapnel = 0.4f,
                Damage = 2.2f, Radius = 1.8f, Force = 2.2f, Pitch = 0.8f, Loud = 1.4f },
            // 3  VOG-17 grenade - a small pop
            new ExplosionProfile { Name = "VOG-17 grenade", Size = 0.45f, Flash = 0.6f, Fireballs = 2, FireballSize = 0.6f,
                Sparks = 30, Debris = 10, Burning = 0, Smoke = 0.45f, SmokeLife = 0.6f, Dust = 0.5f,
                Column = 0.4f, Tint = Grey, Bright = 1.2f, Shrapnel = 0.7f, Damage = 0.5f, Radius = 0.5f,
                Force = 0.4f, Pitch = 1.35f, Loud = 0.6f, Linger = 0.4f },
            // 4  F-1 hand grenade frag
            new ExplosionProfile { Name = "F-1 grenade", Size = 0.55f, Flash = 0.7f, Fireballs = 3, FireballSize = 0.7f,
                Sparks = 40, Debris = 14, Burning = 1, Smoke = 0.55f, SmokeLife = 0.7f, Dust = 0.7f,
                Column = 0.5f, Shrapnel = 1.2f, Damage = 0.6f, Radius = 0.55f, Force = 0.5f, Pitch = 1.25f, Loud = 0.7f, Linger = 0.5f },
            // 5  RGD-5 anti-personnel frag
            new ExplosionProfile { Name = "RGD-5 grenade", Size = 0.5f, Flash = 0.65f, Fireballs = 2, FireballSize = 0.65f,
                Sparks = 35, Debris = 12, Burning = 0, Smoke = 0.5f, SmokeLife = 0.65f, Dust = 0.6f,
                Column = 0.45f, Tint = Grey, Bright = 1.1f, Shrapnel = 0.9f, Damage = 0.5f, Radius = 0.5f,
                Force = 0.45f, Pitch = 1.3f, Loud = 0.65f, Linger = 0.4f },
            // 6  mortar / artillery
            new ExplosionProfile { Name = "82 mm mortar", Size = 1.4f, Flash = 1.2f, Fireballs = 6, Sparks = 60, Debris = 50,
                Burning = 4, Smoke = 1.3f, SmokeLife = 1.2f, Dust = 1.8f, Column = 2f, Tint = Brown,
                Bright = 1.1f, Shrapnel = 1.4f, Damage = 1.4f, Radius = 1.4f, Force = 1.5f, Pitch = 0.85f, Loud = 1.3f },
            new ExplosionProfile { Name = "120 mm mortar", Size = 2f, Flash = 1.5f, Fireballs = 8, Sparks = 80, Debris = 70,
                Burning = 6, Smoke = 1.8f, SmokeLife = 1.4f, Dust = 2.4f, Column = 2.8f, Tint = Brown,
                Shrapnel = 1.8f, Damage = 2f, Radius = 1.9f, Force = 2f, Pitch = 0.72f, Loud = 1.6f, Linger = 1.3f },
            new ExplosionProfile { Name = "152 mm artillery", Size = 2.8f, Flash = 2f, Fireballs = 10, FireballSize = 1.4f,
                Sparks = 100, Debris = 90, Burning = 8, Smoke = 2.6f, SmokeLife = 1.6f, Dust = 3f, Column = 3.5f,
                Tint = Brown, Bright = 0.85f, Shrapnel = 2.5f, Damage = 3f, Radius = 2.6f, Force = 3f, Pitch = 0.6f,
                Loud = 2f, Linger = 1.6f },
            // 9  TM-62 anti-tank mine - buried, so a heave of earth is most of the picture
            new ExplosionProfile { Name = "TM-62 anti-tank mine", Size = 2.4f, Flash = 1f, Fireballs = 5, Sparks = 40,
                Debris = 100, Burning = 3, Smoke = 2f, SmokeLife = 1.4f, Dust = 3.2f, Column = 4f, Tint = Brown,
                Bright = 1.2f, Shrapnel = 0.8f, Damage = 2.5f, Radius = 2f, Force = 3.5f, Pitch = 0.65f, Loud = 1.8f, Linger = 1.3f },
            // 10  C4 - a fast, bright burst and little flame
            new ExplosionProfile { Name = "C4 charge", Size = 1.2f, Flash = 1.8f, Fireballs = 4, FireballSize = 0.8f,
                Sparks = 80, Debris = 40, Burning = 2, Smoke = 1f, SmokeLife = 0.9f, Dust = 1.2f, Tint = Grey,
                Bright = 1.7f, Shrapnel = 0.3f, Damage = 1.5f, Radius = 1.3f, Force = 2f, Pitch = 0.95f, Loud = 1.3f },
            // 11  TNT block
            new ExplosionProfile { Name = "TNT block", Fireballs = 4, Flash = 1.2f, Sparks = 50, Burning = 2, Smoke = 1.2f, Tint = Grey,
                Bright = 0.6f, Shrapnel = 0.2f, Damage = 1.1f, Radius = 1.1f, Force = 1.5f, Loud = 1.1f },
            // 12  a vehicle / fuel tank that cooks off
            new ExplosionProfile { Name = "Vehicle fuel tank", Size = 2.2f, Flash = 1.6f, Fireballs = 22, FireballSize = 1.8f,
                Sparks = 60, Debris = 40, Burning = 14, Smoke = 2.4f, SmokeLife = 1.8f, Dust = 0.6f, Column = 0.3f,
                Tint = Black, Bright = 0.35f, FireChance = 1f, FireSize = 1.8f, Shrapnel = 0.5f, Damage = 1.6f, Radius = 1.6f,
                Force = 1.4f, Pitch = 0.75f, Loud = 1.5f, Linger = 1.6f },
            // 13  ammo cook-off - many small pops, not one ball
            new ExplosionProfile { Name = "Ammo cook-off", Size = 1.3f, Flash = 1.3f, Fireballs = 8, Sparks = 160, Debris = 40,
                Burning = 10, Smoke = 1.5f, SmokeLife = 1.4f, Tint = Grey, Bright = 0.6f, FireChance = 0.6f,
                Shrapnel = 1f, Damage = 1.3f, Radius = 1.2f, Secondary = 12, Pitch = 0.9f, Linger = 1.4f },
            // 14 Molotov - mostly burning liquid, little blast
            new ExplosionProfile { Name = "Molotov", Size = 0.8f, Flash = 0.5f, Fireballs = 10, FireballSize = 0.9f, Sparks = 20, Debris = 6,
                Burning = 8, Smoke = 0.6f, Dust = 0.2f, Column = 0f, Tint = Black, Bright = 0.4f, FireChance = 1f,
                FireSize = 1.5f, Shrapnel = 0f, Damage = 0.3f, Radius = 0.6f, Force = 0.2f, Pitch = 1.4f, Loud = 0.4f },
            // 15 white phosphorus
            new ExplosionProfile { Name = "White phosphorus", Size = 1.6f, Flash = 1.8f, Fireballs = 4, Sparks = 120, Debris = 10,
                Burning = 30, WhiteTrails = true, Smoke = 2.2f, SmokeLife = 1.6f, Dust = 0.6f, Column = 0.4f, Tint = Grey,
                Bright = 3f, FireChance = 0.7f, Shrapnel = 0.2f, Damage = 0.8f, Pitch = 0.9f, Linger = 1.5f },
            // 16 smoke grenade - no burst at all, just smoke, nothing that hurts
            new ExplosionProfile { Name = "Smoke grenade", Size = 0.6f, Flash = 0f, Fireballs = 0, Sparks = 0, Debris = 0,
                Burning = 0, Smoke = 0.4f, Dust = 0f, Column = 0f, Tint = Grey, Bright = 2.8f, SmokeTime = 35f, Harmless = true,
                Shrapnel = 0f, Pitch = 1.6f, Loud = 0.15f, Linger = 0f },
            // 17 dust impact - an inert round: a cloud of earth, no flash and no flame
            new ExplosionProfile { Name = "Dust impact (inert)", Flash = 0f, Fireballs = 0, Sparks = 10, Debris = 40, Burning = 0,
                Smoke = 0.2f, Dust = 2f, Column = 1.5f, Tint = Brown, Bright = 1.3f, Harmless = true, Shrapnel = 0f,
                Pitch = 1.2f, Loud = 0.5f, Linger = 0f },
            // 18 Lancet loitering munition warhead
            new ExplosionProfile { Name = "Lancet warhead", Size = 1.5f, Flash = 1.5f, Fireballs = 10, FireballSize = 1.2f,
                Sparks = 110, Debris = 45, Burning = 6, Smoke = 1.5f, SmokeLife = 1.3f, Dust = 1.4f, Column = 1.3f,
                Shrapnel = 1.6f, Damage = 1.8f, Radius = 1.5f, Force = 1.8f, Pitch = 0.85f, Loud = 1.4f },
            // 19 Shahed-136 / Geran-2 warhead
            new ExplosionProfile { Name = "Shahed-136 warhead", Size = 3.5f, Flash = 2.5f, Fireballs = 24, FireballSize = 2f,
                Sparks = 140, Debris = 100, Burning = 16, Smoke = 3f, SmokeLife = 1.8f, Dust = 2.6f, Column = 2.5f, Tint = Black,
                Bright = 0.7f, FireChance = 0.6f, FireSize = 2f, Shrapnel = 2.5f, Damage = 3.5f, Radius = 3f, Force = 3.5f,
                Pitch = 0.55f, Loud = 2.2f, Linger = 1.5f },
            // 20 VOG-25 40 mm grenade
            new ExplosionProfile { Name = "VOG-25 grenade", Size = 0.5f, Flash = 0.65f, Fireballs = 2, FireballSize = 0.65f, Sparks = 36, Debris = 12,
                Burning = 0, Smoke = 0.5f, SmokeLife = 0.65f, Dust = 0.6f, Column = 0.45f, Tint = Grey, Bright = 1.15f,
                Shrapnel = 0.85f, Damage = 0.55f, Radius = 0.5f, Force = 0.45f, Pitch = 1.3f, Loud = 0.65f, Linger = 0.4f },
            // 21 VOG-25 with a thermobaric filling
            new ExplosionProfile { Name = "VOG-25 TBG thermobaric", Size = 0.85f, Flash = 1.5f, Fireballs = 9, FireballSize = 1.2f, Sparks = 30, Debris = 16,
                Burning = 4, Smoke = 0.8f, SmokeLife = 0.9f, Dust = 0.9f, Column = 0.4f, Tint = Black, Bright = 0.7f,
                FireChance = 0.25f, FireSize = 0.8f, Shrapnel = 0.2f, Damage = 0.9f, Radius = 0.8f, Force = 1.1f,
                Pitch = 1.05f, Loud = 0.85f, Linger = 0.6f },
            // 22 M433 HEDP 40 mm grenade
            new ExplosionProfile { Name = "M433 HEDP", Size = 0.5f, Flash = 0.9f, Fireballs = 2, FireballSize = 0.6f, Sparks = 70, Debris = 14,
                Burning = 1, Smoke = 0.45f, SmokeLife = 0.6f, Dust = 0.6f, Column = 0.6f, Tint = Grey, Bright = 1.05f,
                Shrapnel = 0.9f, Damage = 0.7f, Radius = 0.5f, Force = 0.6f, Pitch = 1.25f, Loud = 0.7f, Linger = 0.4f },
            // 23 fireball + dust cloud with no burning patches
            new ExplosionProfile { Name = "Fireball + dust cloud", Size = 0.9f, Flash = 1.1f, Fireballs = 0, Sparks = 24, Debris = 26,
                Burning = 0, Smoke = 0.15f, SmokeLife = 0.8f, Dust = 1.4f, Column = 0.6f,
                Tint = new Color(1.12f, 1.04f, 0.9f), Bright = 1.4f, Shrapnel = 0.9f,
                Damage = 0.9f, Radius = 0.8f, Force = 0.8f, Pitch = 1f, Loud = 0.95f, Linger = 0.5f, Video = true },
        };

        /// <summary>
        /// Clamps rather than throws: with 24 rows, Get(-1) returns row 0 and Get(30) returns row
        /// 23. The caller receives the shared row itself, not a copy.
        /// </summary>
        public static ExplosionProfile Get(int kind) => All[Mathf.Clamp(kind, 0, All.Length - 1)];

        /// <summary>
        /// C# runs the All field initializer before this body, so every row exists by the time it
        /// is patched. The patching happens once, before the class is first used.
        /// </summary>
        static ExplosionProfile()
        {
            // The small grenades (kinds 3,4,5,20,22): brighter, one fireball, less flash,
            // and a little more damage, reach and shrapnel.
            Color hrTint = new Color(1.12f, 1.06f, 0.95f);
            // Row 3 traced through the loop: Bright becomes max(1.2, 1.45) = 1.45 and Fireballs
            // min(2, 1) = 1. Flash becomes min(0.6, 0.6) = 0.6 and Dust max(0.5, 0.9) = 0.9.
            // Damage becomes 0.5×1.45 = 0.725, Radius 0.5×1.15 = 0.575 and Shrapnel 0.7×1.2 =
            // 0.84.
            foreach (int i in new[] { 3, 4, 5, 20, 22 })
            {
                ExplosionProfile e = All[i];
                e.Tint = hrTint;
                // Max on Bright and Dust sets a floor, while Min on Fireballs and Flash sets a
                // cap. A row already past one of these limits keeps its own value.
                e.Bright = Mathf.Max(e.Bright, 1.45f);
                // SmokeLife is overwritten rather than limited, so whatever the table gives these
                // five rows is discarded.
                e.SmokeLife = 0.5f;
                e.Fireballs = Mathf.Min(e.Fireballs, 1);
                e.Flash = Mathf.Min(e.Flash, 0.6f);
                e.Dust = Mathf.Max(e.Dust, 0.9f);
                e.Damage *= 1.45f;
                e.Radius *= 1.15f;
                e.Shrapnel *= 1.2f;
            }
            // Row 21 stays out of the grenade loop and only has its damage and reach raised:
            // 0.9×1.35 gives 1.215 damage and 0.8×1.15 gives 0.92 radius.
            All[21].Damage *= 1.35f;
            All[21].Radius *= 1.15f;
        }
    }
}
