using MavicDrone.Drone;
using MavicDrone.FX;
using MavicDrone.Input;
using MavicDrone.Net;
using MavicDrone.Settings;
using UnityEngine;

namespace MavicDrone.Screens;

/// <summary>
/// The flight HUD, drawn as 2D layers composited onto the feed (VR) or the window/inset (desktop).
/// All geometry is screen-fraction coordinates so layouts line up at any feed resolution.
/// </summary>
internal static class MavicHud
{
    static readonly Color White = new(1f, 1f, 1f, 0.95f);

    static readonly Color Dim = new(1f, 1f, 1f, 0.62f);

    static readonly Color Faint = new(1f, 1f, 1f, 0.25f);

    static readonly Color Panel = new(0f, 0f, 0f, 0.42f);

    static readonly Color Green = new(0.18f, 0.74f, 0.40f, 0.92f);

    static readonly Color Yellow = new(1.00f, 0.74f, 0.06f, 0.95f);

    static readonly Color Red = new(0.92f, 0.22f, 0.18f, 0.95f);

    static readonly Color Blue = new(0.24f, 0.60f, 1.00f, 0.95f);

    static readonly Color Black = new(0f, 0f, 0f, 0.90f);

    static float A;

    static float K;

    static float Op;
    static float _sx = 1f, _sy = 1f;   // VR safe-area frame scale (1 on desktop)

    static bool _raw;                  // current layers are a screen-space overlay, not the HUD frame

    static bool _wasRecording;

    static float _recSince;

    /// <summary>Lay the whole HUD for one flight. forDesktop = the window or the cockpit inset,
    /// where no VR safe-area compression applies.</summary>
    public static void Build(DroneRig d, bool forDesktop)
    {
        A = FeedComposer.Aspect;
        SafeArea(forDesktop, d);
        // K carries _sx, so element sizes shrink with the horizontal compression. Vertical
        // placement uses _sy only through MapY.
        K = S.HudScale * _sx;
        Op = S.HudOpacity;
        float m = 0.030f;
        TopBar(d, m);
        LeftColumn(d, m);
        RightColumn(d, m);
        BottomBar(d, m);
        Rangefinder(d);
        Extras(d);
        Toast(d);
        // The controls hint is desktop only and shows only while piloting.
        if (forDesktop && S.HudControlsHint && DroneManager.Piloting)
        {
            Hint();
        }
    }

    /// <summary>A head-locked VR screen can be wider than the pilot's view, so compress the frame into
    /// the pilot's field of view, measured against the frame's own angular size at its distance.
    /// Desktop and other anchors use the full frame.</summary>
    static void SafeArea(bool forDesktop, DroneRig d)
    {
        // This is reset on every build, so a desktop build never inherits the compression from a
        // previous VR build.
        _sx = _sy = 1f;
        if (forDesktop || !S.VrScreen || S.VrScreenAnchor.Value != VrAnchor.HeadLocked)
        {
            return;
        }

        // The field of view is clamped to 20..150° so the tangent stays finite and positive. With
        // Fov 90, FirstPersonSize 1 and A ≈ 1.778, half = 1 and frameHalfX ≈ 1.778.
        float half = Mathf.Tan(Mathf.Clamp(S.Fov, 20f, 150f) * 0.5f * Mathf.Deg2Rad) * S.FirstPersonSize;
        float frameHalfX = half * A;             // the frame's true half-width at this distance
        float spread = S.HudSpread;              // standard: 36° H × 29° V of padded pilot view
        float pilotX = Mathf.Tan(Mathf.Clamp(36f * spread, 10f, 80f) * Mathf.Deg2Rad);
        float pilotY = Mathf.Tan(Mathf.Clamp(29f * spread, 8f, 80f) * Mathf.Deg2Rad);
        // Both scales only ever shrink the layout, never enlarge it, and never go below a fifth.
        // The Max(0.01) keeps a zero-sized frame from dividing by zero. With spread 1 and the
        // numbers above, _sx = tan36°/1.778 ≈ 0.41 and _sy = tan29°/1 ≈ 0.55.
        _sx = Mathf.Clamp(pilotX / Mathf.Max(0.01f, frameHalfX), 0.2f, 1f);
        _sy = Mathf.Clamp(pilotY / Mathf.Max(0.01f, half), 0.2f, 1f);
    }

    /// <summary>Remap a standard-frame x (edges at 0 and A) into the VR safe area around centre.</summary>
    static float MapX(float x)
    {
        // Positions are pulled toward the frame centre. For example, with A = 1.778 and _sx = 0.5,
        // x = 0 becomes 0.889 − 0.889 × 0.5 ≈ 0.444. While _raw is set, coordinates pass through
        // unchanged.
        return _raw ? x : A * 0.5f + (x - A * 0.5f) * _sx;
    }

    /// <summary>Remap a standard-frame y (edges at 0 and 1) into the VR safe area around centre.</summary>
    static float MapY(float y)
    {
        return _raw ? y : 0.5f + (y - 0.5f) * _sy;
    }

    static (string text, Color col) Status(DroneRig d)
    {
        switch (d.Status)
        {
            case DroneStatus.ReturningHome:
                return ("Returning to Home", Yellow);
            case DroneStatus.Landing:
                return ("Landing", Yellow);
            case DroneStatus.SignalLost:
                return ("Aircraft Disconnected", Red);
            case DroneStatus.BatteryDead:
                return ("Battery Depleted", Red);
        }

        if (Rules.BatteryOn && d.Battery <= S.LowBatteryWarning)
        {
            return ("Low Battery", Yellow);
        }

        if (d.SignalQuality < 0.35f)
        {
            return ("Weak Signal", Yellow);
        }

        return DroneManager.Piloting ? ("In Flight (GPS)", Green) : ("Ready to Go (GPS)", Green);
    }

    /// <summary>Top strip: back · status pill · (right to left) menu dots, flight time, battery %, battery icon,
    /// HD and RC link bars, GPS satellite count.</summary>
    static void TopBar(DroneRig d, float m)
    {
        Box(0f, 0f, A, 0.15f * K, new Color(0f, 0f, 0f, 0.55f), FeedTextures.FadeDown);

        float y = m + 0.022f * K;
        float s = 0.030f * K;
        Text("<", m, y, TextAnchor.MiddleLeft, 0.050f * K, Dim);
        (string st, Color sc) = Status(d);
        float ph = 0.046f * K;
        float pw = TextW(st, s) + 0.040f * K;
        float px0 = m + 0.040f * K;
        Pill(px0, y - ph / 2f, pw, ph, sc);
        Text(st, px0 + pw / 2f, y, TextAnchor.MiddleCenter, s, White);

        float right = A - m;
        for (int i = 0; i < 3; i++)
        {
            Disc(right - 0.005f * K - i * 0.015f * K, y, 0.004f * K, White);
        }

        right -= 0.06f * K;

        if (S.HudBattery)
        {
            float batt = Rules.BatteryOn ? d.Battery : 100f;
            // White above the warning level, yellow above the auto-return level (at least 5%), red
            // otherwise. It is always white when battery rules are off.
            Color bc = !Rules.BatteryOn || batt > S.LowBatteryWarning ? White
                : batt > Mathf.Max(5f, S.AutoReturnBattery) ? Yellow : Red;
            // Flight time left is proportional to charge. For example, 50% of a 20-minute battery
            // gives 600 s, shown as 10'00". Max(0) keeps a negative charge from giving a negative
            // time.
            int left = Mathf.Max(0, Mathf.RoundToInt(batt / 100f * Rules.BatteryMinutes * 60f));
            string time = Rules.BatteryOn ? $"{left / 60}'{left % 60:00}\"" : "--'--\"";
            Text(time, right, y, TextAnchor.MiddleRight, s, White);
            right -= TextW(time, s) + 0.016f * K;
            // Rounding up means any remaining charge shows at least 1%.
            string pct = $"{Mathf.CeilToInt(batt)}%";
            Text(pct, right, y, TextAnchor.MiddleRight, s, bc);
            right -= TextW(pct, s) + 0.010f * K;
            BatteryIcon(right, y, batt / 100f, bc);
            right -= 0.06f * K + 0.03f * K;
        }

        float sig = d.SignalQuality;
        // The HD link reads slightly below RC. sig 1 gives 1, sig 0.5 gives 0.475, and sig below
        // about 0.048 gives 0.
        right -= Bars(right, y, Mathf.Clamp01(sig * 1.05f - 0.05f), "HD") + 0.03f * K;
        right -= Bars(right, y, sig, "RC") + 0.03f * K;
        Gps(right, y, s);
    }

    /// <summary>Five rising signal bars right-aligned at the cursor, label to their left; returns the width used.</summary>
    static float Bars(float right, float cy, float q, string label)
    {
        float w = 0.0055f * K;
        float p = 0.003f * K;
        float b0 = cy + 0.013f * K;
        // The −0.01 absorbs float error at exact multiples. q = 0.6 lights 3 bars, not 4. Any q ≥
        // 0.002 lights at least one bar, and q = 0 lights none.
        int lit = Mathf.Clamp(Mathf.CeilToInt(q * 5f - 0.01f), 0, 5);
        float cx = right;
        for (int i = 4; i >= 0; i--)
        {
            float h = (0.009f + i * 0.0042f) * K;
            cx -= w;
            Box(cx, b0 - h, w, h, i < lit ? White : Faint);
            cx -= p;
        }

        float sz = 0.020f * K;
        Text(label, cx - 0.004f * K, cy, TextAnchor.MiddleRight, sz, Dim);
        return right - cx + 0.004f * K + TextW(label, sz);
    }

    /// <summary>Satellite count (a slowly drifting 17–21) with a drawn satellite glyph to its left.</summary>
    static void Gps(float right, float cy, float ts)
    {
        // Noise in about 0..1, scaled by 4 and rounded, yields 17–21.
        int sats = 17 + Mathf.RoundToInt(Mathf.PerlinNoise(Time.time * 0.03f, 3.7f) * 4f);
        string count = sats.ToString();
        Text(count, right, cy, TextAnchor.MiddleRight, ts, White);
        float gx = right - TextW(count, ts) - 0.012f * K;
        float body = 0.011f * K;
        Box(gx - body, cy - body / 2f, body, body, White);
        Box(gx - body - 0.013f * K, cy - 0.003f * K, 0.011f * K, 0.006f * K, White);
        Box(gx + 0.002f * K, cy - 0.003f * K, 0.011f * K, 0.006f * K, White);
        Box(gx - body / 2f - 0.001f * K, cy + body / 2f, 0.002f * K, 0.006f * K, White);
    }

    /// <summary>Outlined battery with a terminal nub and a fill for the charge fraction.</summary>
    static void BatteryIcon(float right, float cy, float frac, Color c)
    {
        float bw = 0.05f * K;
        float bh = 0.024f * K;
        float t = 0.0028f * K;
        float nub = 0.004f * K;
        float x = right - nub - bw;
        float y = cy - bh / 2f;
        Box(x, y, bw, t, c);
        Box(x, y + bh - t, bw, t, c);
        Box(x, y, t, bh, c);
        Box(x + bw - t, y, t, bh, c);
        Box(x + bw, cy - bh * 0.22f, nub, bh * 0.44f, c);
        float fillW = bw - 4f * t;
        Box(x + 2f * t, y + 2f * t, fillW * Mathf.Clamp01(frac), bh - 4f * t, c);
    }

    /// <summary>Left column: take-off/land and return-to-home buttons, plus the gimbal pitch ladder
    /// while a tilt is being shown.</summary>
    static void LeftColumn(DroneRig d, float m)
    {
        float cx = m + 0.040f * K;
        float r = 0.032f * K;
        RoundButton(cx, 0.40f, r, Panel);
        bool spin = DroneManager.Piloting && d.MotorsOn;
        float sz = 0.022f * K;
        // The triangle flips 180° while the motors spin, turning take-off into land.
        Box(cx - sz / 2f, 0.40f - sz / 2f - 0.004f * K, sz, sz, White, FeedTextures.TriangleSolid, spin ? 180f : 0f);
        Box(cx - sz / 2f, 0.40f + sz / 2f + 0.001f * K, sz, 0.003f * K, White);

        bool returning = d.Status == DroneStatus.ReturningHome;
        RoundButton(cx, 0.52f, r, returning ? new Color(Yellow.r, Yellow.g, Yellow.b, 0.75f) : Panel);
        Text("H", cx, 0.52f, TextAnchor.MiddleCenter, 0.034f * K, returning ? Black : White);

        // Gimbal pitch ladder beside the H ring, faded out shortly after the tilt readout expires.
        float lStrip = Mathf.Clamp01((d.Camera.TiltShownUntil - Time.time) / 0.4f);
        if (!S.HudZoom || lStrip <= 0f)
        {
            return;
        }

        float sx = cx + 0.075f * K;                       // ladder x (well right of the H ring)
        const float SY0 = 0.30f, SY1 = 0.68f;            // ladder top..bottom screen fractions
        float tMax = S.TiltMax, tMin = S.TiltMin;         // ladder ends track the live hard limits
        float Map(float tilt)                             // pitch → y: tMax at top, tMin at bottom
        {
            return Mathf.Lerp(SY0, SY1, Mathf.InverseLerp(tMax, tMin, tilt));
        }

        Box(sx - 0.0015f * K, SY0, 0.003f * K, SY1 - SY0, Fade(Dim, lStrip));   // ladder spine
        // The level tick is drawn only when 0° lies inside the tilt limits.
        if (0f <= tMax && 0f >= tMin)
        {
            Box(sx - 0.009f * K, Map(0f) - 0.0015f * K, 0.018f * K, 0.003f * K, Fade(White, lStrip));
        }

        // InverseLerp clamps, so a −90° outside the limits sits at the ladder end.
        Box(sx - 0.006f * K, Map(-90f) - 0.0015f * K, 0.012f * K, 0.003f * K, Fade(Dim, lStrip)); // tick at -90°
        // The dot is clamped onto the ladder, while the label shows the unclamped pitch.
        float ay = Map(Mathf.Clamp(d.Camera.Pitch, tMin, tMax));
        Disc(sx, ay, 0.011f * K, Fade(White, lStrip));
        Text($"{Mathf.RoundToInt(d.Camera.Pitch)}°", sx + 0.020f * K, ay, TextAnchor.MiddleLeft, 0.028f * K, Fade(White, lStrip));
    }

    /// <summary>Right column: zoom readout, camera button, record button with its running timer,
    /// and a framed triangle button below.</summary>
    static void RightColumn(DroneRig d, float m)
    {
        float cx = A - m - 0.050f * K;
        if (S.HudZoom)
        {
            float zoom = d.Camera.Zoom;
            // Switching at 9.95 avoids a "10.0x" that one decimal would produce.
            string zt = zoom < 9.95f ? $"{zoom:0.0}x" : $"{zoom:0}x";   // 1 decimal under 10
            float zw = 0.08f * K;
            float zh = 0.042f * K;
            float zy = 0.29f;
            Pill(cx - zw / 2f, zy - zh / 2f, zw, zh, Panel);
            Text(zt, cx, zy, TextAnchor.MiddleCenter, 0.028f * K, zoom > 1.05f ? Yellow : White);
        }

        float ey = 0.385f;
        RoundButton(cx, ey, 0.025f * K, Panel);
        Box(cx - 0.013f * K, ey - 0.0075f * K, 0.017f * K, 0.015f * K, White);
        float esz = 0.011f * K;
        Box(cx + 0.004f * K, ey - esz / 2f, esz, esz, White, FeedTextures.TriangleSolid, -90f);
        bool rec = S.HudRecDot && DroneManager.Piloting && d.MotorsOn;
        // The timer starts only on the off-to-on edge. The static flag persists between builds, so
        // the timer keeps running while rec stays true.
        if (rec && !_wasRecording)
        {
            _recSince = Time.time;
        }

        _wasRecording = rec;

        float recY = 0.5f;
        float rr = 0.045f * K;
        Box(cx - rr, recY - rr, 2f * rr, 2f * rr, White, FeedTextures.Ring);
        if (rec)
        {
            float sq = 0.026f * K;
            Box(cx - sq / 2f, recY - sq / 2f, sq, sq, Red);
            int rsec = (int)(Time.time - _recSince);
            // For example, 3725 s reads 01:02:05.
            string rt = $"{rsec / 3600:00}:{rsec / 60 % 60:00}:{rsec % 60:00}";
            float ry = recY + rr + 0.03f * K;
            // The dot is lit for 0.65 s of every second.
            if (Mathf.Repeat(Time.time, 1f) < 0.65f)
            {
                Disc(cx - 0.012f * K - 0.040f * K, ry, 0.0055f * K, Red);
            }

            Text(rt, cx - 0.042f * K, ry, TextAnchor.MiddleLeft, 0.024f * K, White);
        }
        else
        {
            Disc(cx, recY, rr * 0.74f, Red);
        }

        float gy = 0.645f;
        float gw = 0.034f * K;
        float gt = 0.0026f * K;
        float gx0 = cx - gw / 2f;
        float gy0 = gy - gw / 2f;
        Box(gx0, gy0, gw, gt, White);
        Box(gx0, gy0 + gw - gt, gw, gt, White);
        Box(gx0, gy0, gt, gw, White);
        Box(gx0 + gw - gt, gy0, gt, gw, White);
        float gs = 0.013f * K;
        Box(cx - gs / 2f + 0.001f * K, gy - gs / 2f, gs, gs, White, FeedTextures.TriangleSolid, 90f);
    }

    static void BottomBar(DroneRig d, float m)
    {
        Box(0f, 1f - 0.18f * K, A, 0.18f * K, new Color(0f, 0f, 0f, 0.5f), FeedTextures.FadeUp);

        bool imperial = S.UnitSystem.Value == Units.Imperial;
        if (S.HudHeading)
        {
            MapCircle(d, m);
        }

        Vector3 dp = d.Go.transform.position;
        Vector3 vel = d.Body.velocity;
        float x0 = m + (S.HudHeading ? 0.21f * K : 0f);

        float yTop = 1f - m - 0.055f * K;
        float yBot = 1f - m - 0.008f * K;
        float cx = x0;
        if (S.HudDistance)
        {
            float dist = (dp - DroneManager.HeadPosition).magnitude;
            // Only the distance item advances the cursor; altitude follows it on the same row. The
            // speed row restarts at x0.
            cx += Item("D", Dist(dist, imperial), cx, yTop);
        }

        if (S.HudAltitude)
        {
            // Altitude is relative to home height, so it is negative below home.
            Item("H", Dist(dp.y - d.Home.y, imperial), cx, yTop);
        }

        if (S.HudSpeed)
        {
            // Horizontal speed uses x and z only, while V.S keeps its sign.
            float hs = new Vector2(vel.x, vel.z).magnitude;
            cx = x0;
            cx += Item("H.S", Speed(hs, imperial), cx, yBot);
            Item("V.S", Speed(vel.y, imperial), cx, yBot);
        }

        // Camera settings chip; ISO rises as the brightness setting drops.
        int iso = Mathf.Clamp(Mathf.RoundToInt(100f / Mathf.Max(0.3f, S.Brightness)), 100, 400);
        Text($"4K 30   ISO {iso}   1/500   EV 0", A - m, yBot, TextAnchor.LowerRight, 0.022f * K, Dim);
        if (S.HudPayload)
        {
            Payload(d, A - m, 1f - m - 0.05f * K);
        }

        if (S.HudStats)
        {
            Text($"DROPS {Stats.Drops}   HITS {Stats.NpcHits}   KILLS {Stats.TargetsDestroyed}", A - m, 1f - m - 0.095f * K, TextAnchor.MiddleRight, 0.020f * K, Dim);
        }
    }

    /// <summary>Centre warnings below the status strip (thermal mode, damage, fire), the thermal toggle
    /// hint and the payload reload status.</summary>
    static void Extras(DroneRig d)
    {
        float extraY = 0.155f;
        if (Thermal.Active)
        {
            Text("IR  WHITE HOT", A / 2f, extraY, TextAnchor.MiddleCenter, 0.026f * K, White);
            extraY += 0.040f * K;
        }

        if (d.Downed)
        {
            Text("AIRCRAFT DOWN", A / 2f, extraY, TextAnchor.MiddleCenter, 0.030f * K, Red);
            extraY += 0.040f * K;
        }
        else if (d.Damaged)
        {
            // Max(1) keeps a DroneHealth below 1 from dividing by zero or inflating the
            // percentage.
            Text(
                $"AIRCRAFT DAMAGED {Mathf.CeilToInt(d.Health / Mathf.Max(1f, S.DroneHealth) * 100f)}%",
                A / 2f,
                extraY,
                TextAnchor.MiddleCenter,
                0.024f * K,
                Yellow);
            extraY += 0.04f * K;
        }

        if (Burning.OnFire)
        {
            Text("YOU ARE ON FIRE - STOP FLYING AND ROLL", A / 2f, extraY, TextAnchor.MiddleCenter, 0.024f * K, Red);
        }

        if (DroneManager.Piloting && Rules.ThermalAllowed)
        {
            string irHint = DroneInput.ActiveDevice == "Gamepad" ? "TOUCHPAD" : "R-GRIP + B";
            Text((Thermal.Active ? "IR ON   " : "IR OFF   ") + irHint, A - 0.030f, 0.97f - 0.175f * K, TextAnchor.MiddleRight, 0.019f * K, Thermal.Active ? White : Dim);
        }

        if (S.HudPayload)
        {
            string? reloadText = d.ReloadStatus(out bool reloadWarn);
            if (reloadText != null)
            {
                Text(reloadText, A - 0.030f, 0.97f - 0.135f * K, TextAnchor.MiddleRight, 0.020f * K, reloadWarn ? Yellow : Dim);
            }
        }
    }

    /// <summary>Aim rangefinder readout beside the reticle, plus the marked-target overlay.</summary>
    static void Rangefinder(DroneRig d)
    {
        if (!S.HudRangefinder || d.Camera.Cam == null)
        {
            return;
        }

        bool imperial = S.UnitSystem.Value == Units.Imperial;
        // Aim is tested up to 2000 m, and a miss shows "---".
        string meters = d.AimPoint(2000f, out RaycastHit ah) ? Dist(ah.distance, imperial) : "---";
        Text("RNG " + meters, A / 2f + 0.03f * K, 0.5f + 0.045f * K, TextAnchor.MiddleLeft, 0.022f * K, White);
        if (!d.HasMark)
        {
            return;
        }

        // The marker is placed from the camera's viewport, so it must skip the safe-area remap.
        // The finally block restores _raw even if drawing throws, since every later draw depends
        // on it.
        _raw = true;
        try
        {
            TargetMarker(d, imperial);
        }
        finally
        {
            _raw = false;
        }
    }

    /// <summary>Marked-point crosshair + readout at the target's screen position (raw overlay).</summary>
    static void TargetMarker(DroneRig d, bool imperial)
    {
        Vector3 vp = d.Camera.Cam.WorldToViewportPoint(d.Mark);
        float meters = (d.Mark - d.Camera.Cam.transform.position).magnitude;
        // A z ≤ 0 means the point is behind the camera. Its x and y would then be mirrored, so it
        // is treated as off screen.
        if (vp.z <= 0f || vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f)
        {
            Text("TGT " + Dist(meters, imperial) + " (off screen)", A / 2f, 0.27f, TextAnchor.MiddleCenter, 0.022f * K, Red);
            return;
        }

        float sx = vp.x * A;
        // Viewport y grows upward and frame y grows downward, hence the flip.
        float sy = 1f - vp.y;
        float s = 0.022f * K;
        Color c = Red;
        Box(sx - s / 2f, sy - s / 2f, s, s, c, FeedTextures.Frame, 45f);
        Box(sx - 0.002f * K, sy - 0.002f * K, 0.004f * K, 0.004f * K, c);
        Text("TGT " + Dist(meters, imperial), sx + s * 0.8f, sy - s * 0.8f, TextAnchor.LowerLeft, 0.020f * K, c);
    }

    /// <summary>Small label + value readout; returns the advance.</summary>
    static float Item(string label, string value, float x, float y)
    {
        float ls = 0.022f * K;
        float vs = 0.034f * K;
        Text(label, x, y - 0.002f * K, TextAnchor.LowerLeft, ls, Dim);
        float lx = x + TextW(label, ls) + 0.008f * K;
        Text(value, lx, y, TextAnchor.LowerLeft, vs, White);
        return Mathf.Max(0.17f * K, lx - x + TextW(value, vs) + 0.03f * K);
    }

    /// <summary>Circular minimap, north up: home (yellow H) and pilot (blue) placed around the drone,
    /// with the drone's heading arrow at the centre. The range grows to keep both in view.</summary>
    static void MapCircle(DroneRig d, float m)
    {
        float r = 0.085f * K;
        float cx = m + r;
        float cy = 1f - m - r;
        Disc(cx, cy, r, Panel);
        Box(cx - r, cy - r, 2f * r, 2f * r, Dim, FeedTextures.RingThin);
        Box(cx - r * 0.85f, cy - 0.001f * K, r * 1.7f, 0.002f * K, Faint);
        Box(cx - 0.001f * K, cy - r * 0.85f, 0.002f * K, r * 1.7f, Faint);
        Text("N", cx, cy - r + 0.017f * K, TextAnchor.MiddleCenter, 0.022f * K, Dim);

        Vector3 dp = d.Go.transform.position;
        float far = Mathf.Max(Flat(d.Home - dp).magnitude, Flat(DroneManager.HeadPosition - dp).magnitude);
        // The range never drops below 20 m. The farthest of home and pilot lands at 0.82/1.2 ≈ 68%
        // of the radius. For example, 50 m gives a range of 60 and a placement of 0.68r.
        float range = Mathf.Max(20f, far * 1.2f);
        Vector2 Place(Vector3 world)
        {
            Vector2 off = Flat(world - dp);
            float dist = off.magnitude;
            // Below 5 cm the direction is undefined, since it is divided by dist, so the point is
            // placed at the centre.
            if (dist < 0.05f)
            {
                return new Vector2(cx, cy);
            }

            float pr = r * 0.82f * Mathf.Clamp01(dist / range);
            // World +z is drawn upward because frame y grows downward, which keeps north up.
            return new Vector2(cx + off.x / dist * pr, cy - off.y / dist * pr);
        }

        Vector2 home = Place(d.Home);
        Disc(home.x, home.y, 0.012f * K, Yellow);
        Text("H", home.x, home.y, TextAnchor.MiddleCenter, 0.016f * K, Black);
        Vector2 pilot = Place(DroneManager.HeadPosition);
        Disc(pilot.x, pilot.y, 0.0075f * K, Blue);
        float tri = 0.036f * K;
        Box(cx - tri / 2f, cy - tri / 2f, tri, tri, White, FeedTextures.Triangle, d.Heading);
    }

    /// <summary>Payload strip: INF or one chip per capacity slot (loaded ones coloured by type),
    /// then the selected type and drop mode.</summary>
    static void Payload(DroneRig d, float right, float cy)
    {
        float gs = 0.014f * K;
        float ggap = 0.006f * K;
        float cx = right;
        if (Rules.Infinite)
        {
            Text("INF", cx, cy, TextAnchor.MiddleRight, 0.026f * K, White);
            cx -= TextW("INF", 0.026f * K) + 0.014f * K;
        }
        else
        {
            // Slots are drawn right to left, so slot 0 ends up leftmost. Loaded entries beyond
            // Capacity are not shown.
            for (int i = Rules.Capacity - 1; i >= 0; i--)
            {
                cx -= gs;
                // The ×1.8 brightens the type colour but also scales alpha, so alpha is set
                // explicitly next.
                Color fill = i < d.Loaded.Count ? Grenades.ColorOf(d.Loaded[i]) * 1.8f : Faint;
                fill.a = i < d.Loaded.Count ? 0.95f : Faint.a;
                Box(cx, cy - gs / 2f, gs, gs, fill);
                cx -= ggap;
            }

            cx -= 0.008f * K;
        }

        string mode = S.DropModeSetting.Value == DropMode.Single ? ""
            : S.DropModeSetting.Value == DropMode.Pair ? " x2" : " SALVO";
        Text(Grenades.Label(d.Selected) + mode, cx, cy, TextAnchor.MiddleRight, 0.026f * K, White);
    }

    /// <summary>Transient HUD message above the bars.</summary>
    static void Toast(DroneRig d)
    {
        if (string.IsNullOrEmpty(d.Message))
        {
            return;
        }

        string shown = Sentence(d.Message);
        float sz = 0.028f * K;
        float h = 0.050f * K;
        float w = TextW(shown, sz) + 0.060f * K;
        // The toast height scales with K, unlike most other rows.
        float y = 0.20f * K;
        // The alert keywords are matched on the original upper-case message, before Sentence
        // lowercases it.
        bool alert = d.Message.Contains("LOW") || d.Message.Contains("LOST") || d.Message.Contains("EMPTY") || d.Message.Contains("NO ");
        Pill(A / 2f - w / 2f, y - h / 2f, w, h, new Color(0f, 0f, 0f, 0.6f));
        Text(shown, A / 2f, y, TextAnchor.MiddleCenter, sz, alert ? Yellow : White);
    }

    static void Hint()
    {
        bool pad = DroneInput.ActiveDevice == "Gamepad";
        string text = pad
            ? "R-stick move  L-stick height/turn  R1/L1 tilt  D-pad zoom/type  R2 drop  Triangle reload  Touchpad thermal  Circle mark  Cross drop mode  L3 preview"
            : "R-stick move  L-stick height/turn  B/A tilt  Y/X zoom  L-grip type  L-trigger load  R-grip+B thermal  R-grip+L-trigger recenter  R-trigger (full pull) drop";
        Text(text, A / 2f, 0.14f * K, TextAnchor.UpperCenter, 0.017f * K, Dim);
    }

    static void Box(float x, float y, float w, float h, Color c, Texture? tex = null, float rotation = 0f)
    {
        Box(x, y, w, h, c, tex, rotation, new Rect(0f, 0f, 1f, 1f));
    }

    /// <summary>Queue a quad in frame coordinates; anything narrower than the full frame is remapped
    /// into the safe area around its own centre.</summary>
    static void Box(float x, float y, float w, float h, Color c, Texture? tex, float rotation, Rect uv)
    {
        c.a *= Op;
        // Full-width strips (width A) are not remapped, so the top and bottom fades still span the
        // whole frame. Only the centre of a narrower quad is moved; its size is kept.
        if (w < A * 0.9f)
        {
            x = MapX(x + w * 0.5f) - w * 0.5f;
            y = MapY(y + h * 0.5f) - h * 0.5f;
        }
        FeedComposer.Quads.Add(new OverlayQuad
        {
            Tex = tex != null ? tex : Materials.White,
            Rect = new Rect(x / A, y, w / A, h),
            Uv = uv,
            Color = c,
            Rotation = rotation,
        });
    }

    static void Disc(float cx, float cy, float r, Color c)
    {
        Box(cx - r, cy - r, 2f * r, 2f * r, c, FeedTextures.Disc);
    }

    /// <summary>The "round button" look: a filled disc plus a faint white ring.</summary>
    static void RoundButton(float cx, float cy, float r, Color fill)
    {
        Disc(cx, cy, r, fill);
        Box(cx - r, cy - r, 2f * r, 2f * r, new Color(1f, 1f, 1f, 0.35f), FeedTextures.RingThin);
    }

    /// <summary>Rounded pill = center rect + two half-disc endcaps.</summary>
    static void Pill(float x, float y, float w, float h, Color c)
    {
        float r = h / 2f;
        // When w < h the middle collapses to zero width and the two caps form a disc.
        Box(x + r, y, Mathf.Max(0f, w - h), h, c);
        // Each cap samples one half of the disc texture through the uv rect.
        Box(x, y, r, h, c, FeedTextures.Disc, 0f, new Rect(0f, 0f, 0.5f, 1f));
        Box(x + w - r, y, r, h, c, FeedTextures.Disc, 0f, new Rect(0.5f, 0f, 0.5f, 1f));
    }

    /// <summary>Queue a text item at a frame position, remapped into the safe area.</summary>
    static void Text(string s, float x, float y, TextAnchor anchor, float size, Color c)
    {
        c.a *= Op;
        x = MapX(x);
        y = MapY(y);
        FeedComposer.Texts.Add(new OverlayText
        {
            Text = s,
            Pos = new Vector2(x / A, y),
            Anchor = anchor,
            Size = size,
            Color = c,
        });
    }

    static float TextW(string s, float size)
    {
        // For example, "100%" at size 0.03 is estimated at 0.0744 wide.
        return s.Length * size * 0.62f;  // monospace estimate
    }

    static Vector2 Flat(Vector3 v)
    {
        return new Vector2(v.x, v.z);
    }

    static Color Fade(Color c, float k)
    {
        c.a *= k;
        return c;
    }

    static string Dist(float meters, bool imperial)
    {
        // Metric shows one decimal under 100 m (42.37 → "42.4m", 150.6 → "151m"). Abs applies the
        // same rule to negative altitudes. Imperial always shows whole feet at 3.281 ft per metre.
        return imperial ? $"{meters * 3.281f:0}ft" : Mathf.Abs(meters) < 100f ? $"{meters:0.0}m" : $"{meters:0}m";
    }

    static string Speed(float ms, bool imperial)
    {
        // 2.237 mph per m/s, always one decimal.
        return imperial ? $"{ms * 2.237f:0.0}mph" : $"{ms:0.0}m/s";
    }

    /// <summary>First letter upper case, the rest lower case.</summary>
    static string Sentence(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }

        string l = s.ToLowerInvariant();
        // Null or empty input is returned unchanged above.
        return char.ToUpperInvariant(l[0]) + l[1..];
    }
}
