/*
 * Defines a fixed table of smoke devices, each a set of colour and emission settings whose unset
 * fields fall back to the class defaults. Callers pick a row by index through Get, which clamps an
 * out-of-range index to the first or last row. The rows are shared instances, so changing one
 * affects every later user.
 */
using UnityEngine;

namespace MavicDrone.FX
{
    // The distinct smoke devices. Each gets its own colour, rate and airtime instead of
    // one shared "smoke", so a new device is a row here.
    internal sealed class SmokeProfile
    {
        public string Name;
        public Color Color;
        /// <summary>
        /// Every row overrides Rate and Life, so their defaults of 8 and 20 are never used by the
        /// table itself. Only row 9 changes Duration from its default of 1.
        /// </summary>
        public float Rate = 8f;
        public float Size = 1f;
        public float Life = 20f;
        public float Rise = 0.5f;
        public float Spread = 1f;
        /// <summary>
        /// Only row 2 lowers Opacity, to 0.95; every other row keeps 1.
        /// </summary>
        public float Opacity = 1f;
        public float Duration = 1f;
        /// <summary>
        /// Burst stays at 6 unless a row sets it: rows 1 and 2 use 4, and row 9 uses 70 together
        /// with a Duration of 0.30.
        /// </summary>
        public int Burst = 6;

        /// <summary>
        /// A row's position is the index passed to Get. Rows 3 to 8 differ only in their name and
        /// colour.
        /// </summary>
        public static readonly SmokeProfile[] All =
        {
            // 0 HC white screen
            new SmokeProfile { Name = "White screen (HC)", Color = new Color(0.86f, 0.86f, 0.84f), Rate = 9f, Size = 1.1f, Life = 22f, Rise = 0.45f, Spread = 1.1f },
            // 1 grey battlefield smoke
            new SmokeProfile { Name = "Grey battlefield smoke", Color = new Color(0.50f, 0.49f, 0.47f), Rate = 7f, Size = 1.2f, Life = 26f, Rise = 1.3f, Spread = 0.8f, Burst = 4 },
            // 2 black oil smoke
            new SmokeProfile { Name = "Black oil smoke", Color = new Color(0.09f, 0.085f, 0.08f), Rate = 6.5f, Size = 1.25f, Life = 24f, Rise = 2.3f, Spread = 0.6f, Burst = 4, Opacity = 0.95f },
            // 3-8 signalling smoke, by colour
            new SmokeProfile { Name = "Red signal smoke", Color = new Color(0.86f, 0.14f, 0.10f), Rate = 10f, Size = 0.9f, Life = 16f, Rise = 0.35f, Spread = 1.2f },
            new SmokeProfile { Name = "Green signal smoke", Color = new Color(0.22f, 0.72f, 0.28f), Rate = 10f, Size = 0.9f, Life = 16f, Rise = 0.35f, Spread = 1.2f },
            new SmokeProfile { Name = "Yellow signal smoke", Color = new Color(0.96f, 0.84f, 0.22f), Rate = 10f, Size = 0.9f, Life = 16f, Rise = 0.35f, Spread = 1.2f },
            new SmokeProfile { Name = "Violet signal smoke", Color = new Color(0.56f, 0.26f, 0.78f), Rate = 10f, Size = 0.9f, Life = 16f, Rise = 0.35f, Spread = 1.2f },
            new SmokeProfile { Name = "Orange signal smoke", Color = new Color(1.00f, 0.50f, 0.12f), Rate = 10f, Size = 0.9f, Life = 16f, Rise = 0.35f, Spread = 1.2f },
            new SmokeProfile { Name = "Blue signal smoke", Color = new Color(0.22f, 0.42f, 0.95f), Rate = 10f, Size = 0.9f, Life = 16f, Rise = 0.35f, Spread = 1.2f },
            // 9 a short, wide burst screen
            new SmokeProfile { Name = "Tactical burst screen", Color = new Color(0.80f, 0.80f, 0.78f), Rate = 5f, Size = 1.6f, Life = 26f, Rise = 0.6f, Spread = 2.2f, Burst = 70, Duration = 0.30f },
        };

        /// <summary>
        /// With ten rows, Get(-1) returns row 0 and Get(15) returns row 9, the burst screen.
        /// </summary>
        public static SmokeProfile Get(int i) => All[Mathf.Clamp(i, 0, All.Length - 1)];
    }
}
