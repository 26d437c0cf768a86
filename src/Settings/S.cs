/*
 * Declares the mod's options as static readonly setting objects, one field per option, grouped by
 * the category constants at the top. Every declaration passes a category, a snake_case key, a
 * display label and a default, and numeric options also pass bounds (float ones add a step), with
 * an optional help string last. The class has no methods and no logic. Its initializers read only
 * constants, literals and enum values, so C#'s textual order of static field initialization puts
 * no ordering demands on them. The host-rule group largely mirrors local options with its own
 * defaults and ranges.
 */
using MavicDrone.Drone;
using MavicDrone.FX;
using UnityEngine;

namespace MavicDrone.Settings
{
    /// <summary>
    /// All mod settings in one place.
    /// </summary>
    public static class S
    {
        /// <summary>
        /// Category texts shared by every setting in a group. Being const, they are compiled into
        /// each use, so the static field initializers below can reference them regardless of where
        /// they sit. Editing one string changes the category text of every setting that passes it.
        /// </summary>
        private const string Flight = "Flight";
        private const string Controls = "Controls";
        private const string Cam = "Camera";
        private const string Feed = "Feed look";
        private const string Crosshair = "Crosshair";
        private const string Hud = "HUD";
        private const string Screens = "Screens";
        /// <summary>
        /// This constant's text differs from its name, as do several others here (Cam, Feed, Mp,
        /// Host). Match a setting to its group by the constant passed as the first argument, not by
        /// the section comments.
        /// </summary>
        private const string Payload = "Grenades";
        private const string Blast = "Explosions";
        private const string SmokeCat = "Smoke";
        private const string FireCat = "Fire";
        private const string DamageCat = "Drone damage";
        private const string Mp = "Multiplayer";
        private const string Host = "Fusion host";
        /// <summary>
        /// This constant carries the target range category text. The signal range options do not
        /// use it; they are filed under Battery, whose text also mentions range.
        /// </summary>
        private const string Range = "Target range";
        private const string Battery = "Battery & range";
        private const string Audio = "Audio";
        private const string Look = "Drone look";
        private const string General = "General";

        // ---------------- Flight ----------------
        public static readonly BoolSetting AutoHover = new BoolSetting(Flight, "auto_hover", "Auto hover", true,
            "Drone holds its height and position when you let go of the sticks.");
        /// <summary>
        /// Every FloatSetting here lists its default before two bounds and then a step, and the
        /// default always lies between those bounds. Here 6 sits in 1 to 20, moving by 0.5, which
        /// gives (20 − 1) / 0.5 = 38 steps or 39 positions.
        /// </summary>
        public static readonly FloatSetting HoverStrength = new FloatSetting(Flight, "hover_strength", "Hover strength", 6f, 1f, 20f, 0.5f,
            "How hard auto-hover corrects drift.");
        public static readonly BoolSetting PositionHold = new BoolSetting(Flight, "position_hold", "Position hold", true,
            "Brake to a stop when the move stick is centered.");
        /// <summary>
        /// Worked against the speed multipliers below: 15 × 1.4 gives 21 for the sport default, 15
        /// × 0.35 gives 5.25 for cine, and 15 × 0.3 gives 4.5 for precision. These are only
        /// products of the shown defaults; how they combine at run time is decided elsewhere.
        /// </summary>
        public static readonly FloatSetting MaxSpeed = new FloatSetting(Flight, "max_speed", "Max speed (m/s)", 15f, 1f, 30f, 0.5f,
            "Mavic 3 Normal mode: 15 m/s.");
        /// <summary>
        /// Climb and descent limits are separate fields with identical ranges, so changing one
        /// leaves the other as it was.
        /// </summary>
        public static readonly FloatSetting MaxAscent = new FloatSetting(Flight, "max_ascent", "Max climb (m/s)", 6f, 0.5f, 15f, 0.5f,
            "Mavic 3: 6 m/s (8 in Sport).");
        public static readonly FloatSetting MaxDescent = new FloatSetting(Flight, "max_descent", "Max descent (m/s)", 6f, 0.5f, 15f, 0.5f);
        /// <summary>
        /// At the 150 deg/s default a full 360 degree turn takes 2.4 s; at the upper bound of 360
        /// it takes one second.
        /// </summary>
        public static readonly FloatSetting MaxYawRate = new FloatSetting(Flight, "max_yaw_rate", "Max turn rate (deg/s)", 150f, 10f, 360f, 10f);
        public static readonly FloatSetting Acceleration = new FloatSetting(Flight, "acceleration", "Acceleration", 8f, 0.5f, 30f, 0.5f);
        public static readonly FloatSetting Braking = new FloatSetting(Flight, "braking", "Braking", 10f, 0.5f, 30f, 0.5f);
        /// <summary>
        /// The turn acceleration range starts at 60 and runs to 1440 in steps of 30, so it cannot
        /// be set to zero.
        /// </summary>
        public static readonly FloatSetting YawAcceleration = new FloatSetting(Flight, "yaw_acceleration", "Turn acceleration", 540f, 60f, 1440f, 30f);
        /// <summary>
        /// EnumSetting takes no bounds or step; the enum type supplies the choices, and the fourth
        /// argument is the starting value.
        /// </summary>
        public static readonly EnumSetting<FlightMode> Mode = new EnumSetting<FlightMode>(Flight, "flight_mode", "Flight mode", FlightMode.Normal,
            "Sport is faster, Cine is slow and smooth.");
        /// <summary>
        /// Sport and cine multipliers sit on opposite sides of 1: the sport range 1 to 4 can only
        /// hold or raise speed, and the cine range 0.1 to 1 can only hold or lower it.
        /// </summary>
        public static readonly FloatSetting SportMultiplier = new FloatSetting(Flight, "sport_multiplier", "Sport speed x", 1.4f, 1f, 4f, 0.1f,
            "Mavic 3 Sport: 21 m/s.");
        public static readonly FloatSetting CineMultiplier = new FloatSetting(Flight, "cine_multiplier", "Cine speed x", 0.35f, 0.1f, 1f, 0.05f);
        public static readonly FloatSetting PrecisionMultiplier = new FloatSetting(Flight, "precision_multiplier", "Precision speed x", 0.3f, 0.05f, 1f, 0.05f,
            "Speed while holding precision (Quest right grip / PS5 L2).");
        /// <summary>
        /// This local ceiling defaults to 120 m, while the host-rule ceiling further down defaults
        /// to 100 m with a range of 10 to 500. The two are stored as separate fields with their own
        /// keys.
        /// </summary>
        public static readonly FloatSetting MaxAltitude = new FloatSetting(Flight, "max_altitude", "Max altitude (m)", 120f, 5f, 500f, 5f,
            "Height above the launch point.");
        /// <summary>
        /// A lower bound of 0 lets the clearance be switched off entirely, unlike most distance
        /// settings here, which start above zero.
        /// </summary>
        public static readonly FloatSetting GroundClearance = new FloatSetting(Flight, "ground_clearance", "Ground clearance (m)", 0.25f, 0f, 3f, 0.05f,
            "Auto-hover keeps at least this gap to the ground.");
        public static readonly BoolSetting ObstacleBrake = new BoolSetting(Flight, "obstacle_brake", "Obstacle braking", false,
            "Stops the drone before it flies into walls.");
        public static readonly BoolSetting WindEnabled = new BoolSetting(Flight, "wind_enabled", "Wind", false);
        public static readonly FloatSetting WindStrength = new FloatSetting(Flight, "wind_strength", "Wind strength (m/s)", 1.5f, 0f, 10f, 0.25f);
        /// <summary>
        /// The upper bound is 345, one 15-degree step short of 360, so the slider never yields 360,
        /// which would point the same way as 0.
        /// </summary>
        public static readonly FloatSetting WindDirection = new FloatSetting(Flight, "wind_direction", "Wind direction (deg)", 45f, 0f, 345f, 15f);
        public static readonly FloatSetting TiltVisual = new FloatSetting(Flight, "tilt_visual", "Body tilt (deg)", 20f, 0f, 45f, 1f,
            "How far the drone leans when moving.");
        public static readonly BoolSetting Collisions = new BoolSetting(Flight, "collisions", "Collisions", true);
        public static readonly FloatSetting ReturnHomeSpeed = new FloatSetting(Flight, "return_home_speed", "Return home speed", 8f, 1f, 25f, 0.5f);
        /// <summary>
        /// Range 0.5 to 30 m in 0.5 m steps, which gives 60 steps or 61 positions. The help text
        /// measures it from the player's head, not from the launch point used by the altitude limit
        /// above.
        /// </summary>
        public static readonly FloatSetting ReturnHomeHeight = new FloatSetting(Flight, "return_home_height", "Return home height (m)", 3f, 0.5f, 30f, 0.5f,
            "Height above your head the drone flies back at.");
        public static readonly BoolSetting RealisticFlight = new BoolSetting(Flight, "realistic_flight", "Realistic flight", true,
            "Flies like a real Mavic 3: it tilts to speed up and brake, air drag sets the top speed, gusts push it and the GPS hold catches it again.");
        /// <summary>
        /// Per its own help text, sport adds 5 degrees, so the 30 default becomes 35. The field's
        /// range of 10 to 45 covers only this base value.
        /// </summary>
        public static readonly FloatSetting MaxTilt = new FloatSetting(Flight, "max_tilt", "Max tilt (deg)", 30f, 10f, 45f, 1f,
            "Normal mode tilt limit (Sport +5, Cine 20). More tilt = faster and quicker to stop.");
        /// <summary>
        /// A time constant in seconds; with bounds of 0.05 to 0.8, the slowest allowed setting is
        /// sixteen times the fastest.
        /// </summary>
        public static readonly FloatSetting AttitudeResponse = new FloatSetting(Flight, "attitude_response", "Tilt response (s)", 0.2f, 0.05f, 0.8f, 0.05f,
            "How long the drone takes to lean into a move. Real Mavic about 0.2 s.");
        /// <summary>
        /// A unitless share from 0 to 1; the 0.3 default sits at 30% of the range.
        /// </summary>
        public static readonly FloatSetting Turbulence = new FloatSetting(Flight, "turbulence", "Air turbulence", 0.3f, 0f, 1f, 0.05f,
            "Small wobbles and drift in the air, stronger with wind.");

        // ---------------- Controls ----------------
        public static readonly EnumSetting<InputMode> Input = new EnumSetting<InputMode>(Controls, "input_mode", "Input device", InputMode.Auto,
            "Auto uses whichever controller you touched last (Quest controllers or PS5 pad).");
        /// <summary>
        /// Grip and trigger thresholds share the range 0.1 to 0.95, so a full press of 1.0 always
        /// clears either one.
        /// </summary>
        public static readonly FloatSetting GripThreshold = new FloatSetting(Controls, "grip_threshold", "Grip threshold", 0.6f, 0.1f, 0.95f, 0.05f,
            "How hard to squeeze grip to pick a grenade type or fly slow.");
        /// <summary>
        /// The deadzone range tops out at 0.5, so at most half of the stick's travel can be
        /// ignored.
        /// </summary>
        public static readonly FloatSetting Deadzone = new FloatSetting(Controls, "deadzone", "Stick deadzone", 0.12f, 0f, 0.5f, 0.01f);
        /// <summary>
        /// Expo runs from 0 to 1. Per its help text, higher values give finer control near center.
        /// </summary>
        public static readonly FloatSetting Expo = new FloatSetting(Controls, "expo", "Stick expo", 0.3f, 0f, 1f, 0.05f,
            "Higher = finer control near center.");
        public static readonly FloatSetting MoveSensitivity = new FloatSetting(Controls, "move_sensitivity", "Move sensitivity", 1f, 0.1f, 2f, 0.05f);
        public static readonly FloatSetting LiftSensitivity = new FloatSetting(Controls, "lift_sensitivity", "Up/down sensitivity", 1f, 0.1f, 2f, 0.05f);
        public static readonly FloatSetting YawSensitivity = new FloatSetting(Controls, "yaw_sensitivity", "Turn sensitivity", 1f, 0.1f, 2f, 0.05f);
        public static readonly BoolSetting InvertForward = new BoolSetting(Controls, "invert_forward", "Invert forward/back", false);
        public static readonly BoolSetting InvertStrafe = new BoolSetting(Controls, "invert_strafe", "Invert left/right", false);
        public static readonly BoolSetting InvertLift = new BoolSetting(Controls, "invert_lift", "Invert up/down", false);
        public static readonly BoolSetting InvertYaw = new BoolSetting(Controls, "invert_yaw", "Invert turning", false);
        /// <summary>
        /// A single swap flag, rather than per-axis remapping; the four inversion flags above are
        /// independent of it.
        /// </summary>
        public static readonly BoolSetting SwapSticks = new BoolSetting(Controls, "swap_sticks", "Swap sticks", false,
            "Move on the left stick, height and turning on the right.");
        public static readonly BoolSetting BlockPlayerInput = new BoolSetting(Controls, "block_player_input", "Freeze body while piloting", true,
            "Stops your character walking and jumping while you fly.");
        public static readonly BoolSetting VrTriggerDrop = new BoolSetting(Controls, "vr_trigger_drop", "Drop with VR right trigger", true,
            "Quest, Valve Index and other VR controllers drop a grenade with a firm pull of the right trigger while you fly. Turn off to drop only with a gamepad (PS5 R2 / Xbox RT).");
        /// <summary>
        /// The floor of 0.5 keeps the drop pull at or above half travel whatever the user picks,
        /// and at the ceiling of 1 only a complete pull reaches it. This value is kept separate
        /// from the general trigger threshold below.
        /// </summary>
        public static readonly FloatSetting VrDropPull = new FloatSetting(Controls, "vr_drop_pull", "VR drop pull", 0.9f, 0.5f, 1f, 0.05f,
            "How far to pull the right trigger to drop (0.9 = almost all the way), so resting a finger on it never drops.");
        public static readonly FloatSetting TriggerThreshold = new FloatSetting(Controls, "trigger_threshold", "Trigger threshold", 0.6f, 0.1f, 0.95f, 0.05f);
        /// <summary>
        /// IntSetting takes no step argument, unlike FloatSetting; with bounds 0 and 3 it offers
        /// four slots.
        /// </summary>
        public static readonly IntSetting GamepadIndex = new IntSetting(Controls, "gamepad_index", "Gamepad slot", 0, 0, 3,
            "Which PS5/PS4 pad to use if several are connected (also the XInput slot).");
        /// <summary>
        /// The range starts at 0, so the hold time can be set to nothing.
        /// </summary>
        public static readonly FloatSetting PilotToggleHold = new FloatSetting(Controls, "pilot_toggle_hold", "Pilot toggle hold (s)", 0.6f, 0f, 2f, 0.1f,
            "Hold left stick click (Quest) or Options (PS5) this long to start/stop flying.");
        public static readonly BoolSetting Haptics = new BoolSetting(Controls, "haptics", "Rumble", true,
            "Rumble when a grenade drops or the battery is low.");

        // ---------------- Camera ----------------
        public static readonly BoolSetting HideOwnDrone = new BoolSetting(Cam, "hide_own_drone", "Hide the drone in its own camera", true,
            "The camera picture never shows the drone's own body, props or hanging munitions. Everyone else still sees your drone.");
        /// <summary>
        /// The help text calls this value vertical; a horizontal angle would also depend on the
        /// feed aspect set below.
        /// </summary>
        public static readonly FloatSetting Fov = new FloatSetting(Cam, "fov", "Field of view", 95f, 30f, 140f, 1f,
            "Vertical, in degrees. 95 = the KVN drone's first person view, which fills the whole headset.");
        public static readonly BoolSetting HeadLook = new BoolSetting(Cam, "head_look", "Head look", false,
            "First person: turning your head turns the drone camera. Recenter with Square (PS5) or right grip + left trigger (Quest).");
        /// <summary>
        /// Both head-look limits may be set to 0, the bottom of their ranges. Yaw can reach 180 but
        /// pitch stops at 90.
        /// </summary>
        public static readonly FloatSetting HeadLookYaw = new FloatSetting(Cam, "head_look_yaw", "Head look max left/right", 120f, 0f, 180f, 5f);
        public static readonly FloatSetting HeadLookPitch = new FloatSetting(Cam, "head_look_pitch", "Head look max up/down", 80f, 0f, 90f, 5f);
        public static readonly BoolSetting Thermal = new BoolSetting(Cam, "thermal", "Thermal camera", false,
            "White-hot thermal view: the world goes grey and players and NPCs glow. Touchpad (PS5) or right grip + B (Quest) toggles it.");
        public static readonly FloatSetting ThermalGlow = new FloatSetting(Cam, "thermal_glow", "Thermal body glow", 0.85f, 0.2f, 1f, 0.05f);
        public static readonly FloatSetting ThermalContrast = new FloatSetting(Cam, "thermal_contrast", "Thermal contrast", 1.4f, 0.5f, 3f, 0.1f);
        public static readonly BoolSetting FullQualityFeed = new BoolSetting(Cam, "full_quality_feed", "Full quality picture", true,
            "Stops Bonelab from rendering the edges of the drone picture at low resolution (blocky pixels in VR).");
        /// <summary>
        /// The min and max zoom ranges overlap between 1 and 4, so these declarations alone do not
        /// keep the minimum at or below the maximum. Code reading both should not assume they are
        /// ordered.
        /// </summary>
        public static readonly FloatSetting MinZoom = new FloatSetting(Cam, "min_zoom", "Min zoom", 1f, 1f, 4f, 0.5f);
        public static readonly FloatSetting MaxZoom = new FloatSetting(Cam, "max_zoom", "Max zoom", 8f, 1f, 30f, 0.5f);
        public static readonly FloatSetting ZoomSpeed = new FloatSetting(Cam, "zoom_speed", "Zoom speed", 2f, 0.25f, 8f, 0.25f);
        /// <summary>
        /// Doubling from the default minimum of 1 reaches the default maximum of 8 in three
        /// presses: 1, 2, 4, 8.
        /// </summary>
        public static readonly BoolSetting SteppedZoom = new BoolSetting(Cam, "stepped_zoom", "Stepped zoom", false,
            "Each press doubles or halves the zoom.");
        public static readonly FloatSetting TiltSpeed = new FloatSetting(Cam, "tilt_speed", "Tilt speed (deg/s)", 60f, 10f, 180f, 5f);
        /// <summary>
        /// Lowest tilt is capped at 0 and highest tilt starts at 0, so the lowest can never exceed
        /// the highest. At the defaults the span is −90 to 20, or 110 degrees.
        /// </summary>
        public static readonly FloatSetting TiltMin = new FloatSetting(Cam, "tilt_min", "Tilt lowest (deg)", -90f, -90f, 0f, 5f);
        public static readonly FloatSetting TiltMax = new FloatSetting(Cam, "tilt_max", "Tilt highest (deg)", 20f, 0f, 45f, 5f);
        /// <summary>
        /// This range reaches 30, which is above the 20 degree default for the highest tilt, and
        /// −60 sits inside the default span. A start value is not held within the tilt limits by
        /// these declarations.
        /// </summary>
        public static readonly FloatSetting StartTilt = new FloatSetting(Cam, "start_tilt", "Starting tilt (deg)", -60f, -90f, 30f, 5f);
        public static readonly BoolSetting InvertTilt = new BoolSetting(Cam, "invert_tilt", "Invert tilt buttons", false);
        public static readonly BoolSetting Stabilize = new BoolSetting(Cam, "stabilize", "Gimbal stabilizer", true,
            "Camera stays level when the drone leans.");
        public static readonly BoolSetting SnapDownButton = new BoolSetting(Cam, "snap_down_button", "Snap-down button", true,
            "Right stick click (Quest) or R3 (PS5) points the camera straight down.");

        /// <summary>
        /// These feed options still pass Cam as their category, despite the blank line that sets
        /// them apart from the options above.
        /// </summary>
        public static readonly EnumSetting<FeedResolution> Resolution = new EnumSetting<FeedResolution>(Cam, "resolution", "Feed resolution", FeedResolution.Medium720p,
            "Higher costs more performance.");
        public static readonly EnumSetting<FeedAspect> Aspect = new EnumSetting<FeedAspect>(Cam, "aspect", "Feed aspect", FeedAspect.Wide16x9);
        public static readonly EnumSetting<FeedMsaa> Msaa = new EnumSetting<FeedMsaa>(Cam, "msaa", "Feed anti-aliasing", FeedMsaa.X2);
        public static readonly FloatSetting NearClip = new FloatSetting(Cam, "near_clip", "Near clip (m)", 0.05f, 0.01f, 1f, 0.01f);
        /// <summary>
        /// At the defaults, far over near clip is 1000 / 0.05 = 20000. Raising near clip or
        /// lowering far clip shrinks that ratio.
        /// </summary>
        public static readonly FloatSetting FarClip = new FloatSetting(Cam, "far_clip", "View distance (m)", 1000f, 50f, 5000f, 50f);

        // ---------------- Feed look ----------------
        public static readonly BoolSetting Grain = new BoolSetting(Feed, "grain", "Film grain", true);
        /// <summary>
        /// Like the other strength values in this group, the amount runs from 0 to 1, separate from
        /// its on/off flag. The flag and the amount are separate fields.
        /// </summary>
        public static readonly FloatSetting GrainAmount = new FloatSetting(Feed, "grain_amount", "Grain amount", 0.25f, 0f, 1f, 0.05f);
        public static readonly BoolSetting Scanlines = new BoolSetting(Feed, "scanlines", "Scanlines", false);
        public static readonly BoolSetting Vignette = new BoolSetting(Feed, "vignette", "Vignette", true);
        public static readonly FloatSetting VignetteStrength = new FloatSetting(Feed, "vignette_strength", "Vignette strength", 0.5f, 0f, 1f, 0.05f);
        public static readonly EnumSetting<FeedTint> Tint = new EnumSetting<FeedTint>(Feed, "tint", "Color tint", FeedTint.None);
        public static readonly FloatSetting Brightness = new FloatSetting(Feed, "brightness", "Brightness", 1f, 0.3f, 1.5f, 0.05f);
        public static readonly BoolSetting SignalStatic = new BoolSetting(Feed, "signal_static", "Static at range edge", true,
            "Feed breaks up as you near max signal range.");
        /// <summary>
        /// Separate from its flag on the previous setting; a 0 here is allowed even while that flag
        /// is on.
        /// </summary>
        public static readonly FloatSetting StaticStrength = new FloatSetting(Feed, "static_strength", "Static strength", 0.8f, 0f, 1f, 0.05f);
        public static readonly BoolSetting Jitter = new BoolSetting(Feed, "jitter", "Analog jitter", false,
            "Small shake of the picture, like an analog video link.");
        public static readonly BoolSetting LowBatteryFlicker = new BoolSetting(Feed, "low_battery_flicker", "Low battery flicker", true);

        // ---------------- Crosshair ----------------
        public static readonly BoolSetting CrosshairEnabled = new BoolSetting(Crosshair, "crosshair", "Crosshair", true);
        /// <summary>
        /// The cross style is chosen by enum, while its size, gap and thickness are float fields
        /// below, shared across styles as the length help text says.
        /// </summary>
        public static readonly EnumSetting<CrosshairStyle> CrossStyle = new EnumSetting<CrosshairStyle>(Crosshair, "crosshair_style", "Style", CrosshairStyle.Cross,
            "Cross is a small sight in the middle. FullLines draws thin lines across the whole feed.");
        /// <summary>
        /// Red, green and blue each run from 0 to 1 with a default of 1, giving white; the opacity
        /// below defaults to 0.85 and cannot go under 0.05.
        /// </summary>
        public static readonly FloatSetting CrossR = new FloatSetting(Crosshair, "crosshair_r", "Red", 1f, 0f, 1f, 0.05f);
        public static readonly FloatSetting CrossG = new FloatSetting(Crosshair, "crosshair_g", "Green", 1f, 0f, 1f, 0.05f);
        public static readonly FloatSetting CrossB = new FloatSetting(Crosshair, "crosshair_b", "Blue", 1f, 0f, 1f, 0.05f);
        public static readonly FloatSetting CrossOpacity = new FloatSetting(Crosshair, "crosshair_opacity", "Opacity", 0.85f, 0.05f, 1f, 0.05f);
        /// <summary>
        /// By its help text the 2 px default is meant for a 1080-pixel-tall feed. Scaled to the
        /// 720p default resolution, that is 2 × 720 / 1080 ≈ 1.33 px.
        /// </summary>
        public static readonly FloatSetting CrossThickness = new FloatSetting(Crosshair, "crosshair_thickness", "Thickness (px)", 2f, 0.5f, 10f, 0.5f,
            "Measured on a 1080p-high feed.");
        /// <summary>
        /// Steps of 2 px from 0 give only even gaps.
        /// </summary>
        public static readonly FloatSetting CrossGap = new FloatSetting(Crosshair, "crosshair_gap", "Center gap (px)", 6f, 0f, 100f, 2f);
        /// <summary>
        /// A share of feed height, so the default 0.03 is 32.4 px on a 1080-pixel-tall feed and
        /// 21.6 px on a 720-pixel-tall one. The 0.5 ceiling is half the feed height.
        /// </summary>
        public static readonly FloatSetting CrossLength = new FloatSetting(Crosshair, "crosshair_length", "Arm length", 0.03f, 0.005f, 0.5f, 0.005f,
            "Size of the Cross, Box and Brackets styles, as a share of feed height.");
        public static readonly BoolSetting CrossOutline = new BoolSetting(Crosshair, "crosshair_outline", "Dark outline", true,
            "Keeps the lines visible over snow and bright ground.");
        public static readonly BoolSetting CenterDot = new BoolSetting(Crosshair, "center_dot", "Center dot", false);
        public static readonly FloatSetting CenterDotSize = new FloatSetting(Crosshair, "center_dot_size", "Center dot size (px)", 4f, 1f, 20f, 1f);
        public static readonly BoolSetting ImpactPredictor = new BoolSetting(Crosshair, "impact_predictor", "Impact predictor", false,
            "Extra marker where a dropped grenade would land right now.");
        public static readonly BoolSetting RangeTicks = new BoolSetting(Crosshair, "range_ticks", "Tick marks", false);

        // ---------------- HUD ----------------
        public static readonly BoolSetting HudEnabled = new BoolSetting(Hud, "hud", "HUD", true);
        /// <summary>
        /// Each HUD element has its own flag, independent of the master HUD flag above them.
        /// </summary>
        public static readonly BoolSetting HudAltitude = new BoolSetting(Hud, "hud_altitude", "Height (H)", true);
        public static readonly BoolSetting HudSpeed = new BoolSetting(Hud, "hud_speed", "Speeds (H.S, V.S)", true);
        public static readonly BoolSetting HudDistance = new BoolSetting(Hud, "hud_distance", "Distance (D)", true);
        public static readonly BoolSetting HudBattery = new BoolSetting(Hud, "hud_battery", "Battery and flight time", true);
        public static readonly BoolSetting HudPayload = new BoolSetting(Hud, "hud_payload", "Grenade payload", true);
        public static readonly BoolSetting HudHeading = new BoolSetting(Hud, "hud_heading", "Map circle", true,
            "North-up mini map with the drone arrow, you (blue) and home (H).");
        public static readonly BoolSetting HudZoom = new BoolSetting(Hud, "hud_zoom", "Zoom and gimbal", true,
            "Zoom pill, and the gimbal pitch slider while the camera tilts.");
        public static readonly EnumSetting<Units> UnitSystem = new EnumSetting<Units>(Hud, "units", "Units", Units.Metric);
        /// <summary>
        /// Scale runs from half size to double size, while opacity below cannot go under 0.1.
        /// </summary>
        public static readonly FloatSetting HudScale = new FloatSetting(Hud, "hud_scale", "HUD size", 1f, 0.5f, 2f, 0.1f);
        public static readonly FloatSetting HudOpacity = new FloatSetting(Hud, "hud_opacity", "HUD opacity", 0.9f, 0.1f, 1f, 0.05f);
        public static readonly BoolSetting HudControlsHint = new BoolSetting(Hud, "hud_controls_hint", "Controls hint (PC)", true);
        public static readonly BoolSetting HudRecDot = new BoolSetting(Hud, "hud_rec_dot", "Record button and timer", true,
            "Shutter shows recording with a timer while you fly.");
        public static readonly BoolSetting HudRangefinder = new BoolSetting(Hud, "hud_rangefinder", "Laser rangefinder", true,
            "Distance to whatever the crosshair points at, and the marked target (Circle on PS5, right grip + right stick click on Quest).");
        public static readonly BoolSetting HudStats = new BoolSetting(Hud, "hud_stats", "Strike stats", true,
            "Drops, blasts, NPC hits and destroyed targets this level.");

        // ---------------- Screens ----------------
        public static readonly BoolSetting VrScreen = new BoolSetting(Screens, "vr_screen", "VR screen", true);
        /// <summary>
        /// The default anchor is FirstPerson; the size, spread and hand-hiding options that follow
        /// are described by their help texts in terms of that view.
        /// </summary>
        public static readonly EnumSetting<VrAnchor> VrScreenAnchor = new EnumSetting<VrAnchor>(Screens, "vr_anchor", "Headset view", VrAnchor.FirstPerson,
            "FirstPerson: you see through the drone's eyes like the KVN drone (the picture fills your whole view). Head: floating screen. LeftWrist: wrist monitor. World: screen left in place.");
        /// <summary>
        /// With 1 as true scale, the bounds allow the view to shrink to half or grow by half.
        /// </summary>
        public static readonly FloatSetting FirstPersonSize = new FloatSetting(Screens, "first_person_size", "First person view size", 1f, 0.5f, 1.5f, 0.05f,
            "1 = true scale (the picture covers exactly the camera's field of view).");
        public static readonly FloatSetting HudSpread = new FloatSetting(Screens, "hud_spread", "First person HUD spread", 1f, 0.5f, 1.5f, 0.05f,
            "How far the HUD sits from the centre in first person. Lower it if text is cut off at the edges of your headset.");
        public static readonly BoolSetting HideBody = new BoolSetting(Screens, "hide_body", "Hide your hands in drone view", true,
            "Hides your own hands and body from your eyes while you look through the drone. The drone camera still sees you.");
        /// <summary>
        /// Distance and width are in metres. The height and sideways offsets that follow run from
        /// −1 to 1 and default to 0, which leaves the screen unshifted.
        /// </summary>
        public static readonly FloatSetting VrDistance = new FloatSetting(Screens, "vr_distance", "VR screen distance (m)", 1.1f, 0.3f, 4f, 0.05f);
        public static readonly FloatSetting VrWidth = new FloatSetting(Screens, "vr_width", "VR screen width (m)", 1.5f, 0.2f, 3f, 0.05f);
        public static readonly FloatSetting VrHeightOffset = new FloatSetting(Screens, "vr_height_offset", "VR screen height", 0f, -1f, 1f, 0.05f);
        public static readonly FloatSetting VrSideOffset = new FloatSetting(Screens, "vr_side_offset", "VR screen sideways", 0f, -1f, 1f, 0.05f);
        /// <summary>
        /// Range 0 to 30 in whole steps; its help text makes 0 a special case, not merely a small
        /// amount of lag.
        /// </summary>
        public static readonly FloatSetting VrFollowSmoothing = new FloatSetting(Screens, "vr_follow_smoothing", "VR screen follow lag", 8f, 0f, 30f, 1f,
            "0 locks the screen to your head. Higher is smoother.");
        public static readonly BoolSetting VrOnlyWhenPiloting = new BoolSetting(Screens, "vr_only_piloting", "VR screen only while flying", true);
        public static readonly FloatSetting VrOpacity = new FloatSetting(Screens, "vr_opacity", "VR screen opacity", 1f, 0.2f, 1f, 0.05f);
        /// <summary>
        /// The wrist screen has its own width, separate from the 1.5 m default of the head-anchored
        /// screen.
        /// </summary>
        public static readonly FloatSetting WristWidth = new FloatSetting(Screens, "wrist_width", "Wrist screen width (m)", 0.18f, 0.08f, 0.5f, 0.01f);
        public static readonly EnumSetting<DesktopMode> Desktop = new EnumSetting<DesktopMode>(Screens, "desktop_mode", "PC monitor view", DesktopMode.PictureInPicture,
            "What the drone feed looks like on your computer screen.");
        /// <summary>
        /// A share of the monitor from 0.15 to 0.8; the corner is a separate enum.
        /// </summary>
        public static readonly FloatSetting PipSize = new FloatSetting(Screens, "pip_size", "PC picture-in-picture size", 0.35f, 0.15f, 0.8f, 0.05f);
        public static readonly EnumSetting<ScreenCorner> PipCorner = new EnumSetting<ScreenCorner>(Screens, "pip_corner", "PC picture-in-picture corner", ScreenCorner.TopRight);
        public static readonly BoolSetting DesktopOnlyWhenPiloting = new BoolSetting(Screens, "desktop_only_piloting", "PC view only while flying", true);

        // ---------------- Grenades and blasts ----------------
        public static readonly IntSetting Capacity = new IntSetting(Payload, "capacity", "Grenade slots", 4, 1, 12);
        public static readonly BoolSetting StartLoaded = new BoolSetting(Payload, "start_loaded", "Spawn fully loaded", true);
        public static readonly EnumSetting<GrenadeKind> StartMunition = new EnumSetting<GrenadeKind>(Payload, "start_munition", "Munition to spawn with", GrenadeKind.VOG25,
            "What the drone carries when you spawn it. Pick it before spawning (also: BoneMenu > Munitions).");
        /// <summary>
        /// This flag and the drop mode setting further down both affect drop mode; that setting's
        /// default of Single matches what this flag starts new drones in.
        /// </summary>
        public static readonly BoolSetting SingleOnSpawn = new BoolSetting(Payload, "single_on_spawn", "Start in single drop mode", true,
            "Every new drone drops one grenade per press until you change the drop mode in flight.");
        /// <summary>
        /// The host-rule permission for infinite grenades is a separate field in the host group,
        /// and it defaults to off.
        /// </summary>
        public static readonly BoolSetting InfiniteGrenades = new BoolSetting(Payload, "infinite_grenades", "Infinite grenades", false,
            "Ignored in a Fusion lobby unless the host allows it.");
        public static readonly BoolSetting ReloadNeedsPlayer = new BoolSetting(Payload, "reload_needs_player", "Reload only near you", true,
            "Loading grenades only works when the drone is close to you.");
        /// <summary>
        /// Measured to the nearest of head, chest or either hand, by its help text, so reaching out
        /// with a hand can bring the drone into range.
        /// </summary>
        public static readonly FloatSetting ReloadDistance = new FloatSetting(Payload, "reload_distance", "Reload distance (m)", 6f, 0.5f, 20f, 0.5f,
            "How close the drone must be to you (your head, chest or either hand) to reload.");
        public static readonly BoolSetting AutoReload = new BoolSetting(Payload, "auto_reload", "Auto reload near you", true,
            "Fly the drone back within the reload distance of you (or land it next to you) and it fills up by itself after half a second, flying or not.");
        /// <summary>
        /// The local cooldown defaults to 0.8 s, while the host-rule minimum defaults to 1 s with a
        /// range up to 10.
        /// </summary>
        public static readonly FloatSetting DropCooldown = new FloatSetting(Payload, "drop_cooldown", "Drop cooldown (s)", 0.8f, 0f, 3f, 0.1f,
            "Minimum time between two drops, so one press never drops two grenades.");
        public static readonly BoolSetting InheritVelocity = new BoolSetting(Payload, "inherit_velocity", "Keep drone speed on drop", true,
            "Dropping while moving throws the grenade forward, like a real drop.");
        /// <summary>
        /// The key string here differs from the field name, so a search for the field name will not
        /// find the stored key.
        /// </summary>
        public static readonly FloatSetting FuseTime = new FloatSetting(Payload, "hand_grenade_delay", "F-1 / RGD-5 delay after landing (s)", 3.2f, 0f, 10f, 0.1f,
            "Hand grenades go off this long after they hit the ground. 0 = on impact.");
        public static readonly BoolSetting RealisticFall = new BoolSetting(Payload, "realistic_fall", "Realistic fall", true,
            "Dropped munitions wobble and spin as they fall like in real drone footage: finned rounds rock and roll nose-down, hand grenades tumble, everything bounces when it lands.");
        /// <summary>
        /// Worked with the weights in its help text: F-1 at 600 g becomes 150 g at the 0.25 floor
        /// and 2.4 kg at the 4 ceiling.
        /// </summary>
        public static readonly FloatSetting MunitionWeight = new FloatSetting(Payload, "munition_weight", "Munition weight x", 1f, 0.25f, 4f, 0.25f,
            "Every munition has its real weight (F-1 600 g, VOG-25 250 g, M433 230 g). This multiplies it.");
        public static readonly BoolSetting ShowPayload = new BoolSetting(Payload, "show_payload", "Show grenades on drone", true);
        public static readonly FloatSetting CustomSpawnScale = new FloatSetting(Payload, "custom_spawn_scale", "Mod grenade scale", 1f, 0.25f, 3f, 0.05f,
            "Size of grenades spawned from a mod barcode.");
        /// <summary>
        /// Declared with the other grenade options, though the field is named DropModeSetting; the
        /// enum it uses is DropMode.
        /// </summary>
        public static readonly EnumSetting<DropMode> DropModeSetting = new EnumSetting<DropMode>(Payload, "drop_mode", "Drop mode", DropMode.Single,
            "Single drops one, Pair drops two, Salvo empties the whole payload. Change in flight with Cross (PS5) or right grip + left grip (Quest).");
        /// <summary>
        /// Worked with the default four slots, a salvo has three gaps: 3 × 0.25 = 0.75 s. With the
        /// 12-slot maximum it has 11 gaps, or 2.75 s.
        /// </summary>
        public static readonly FloatSetting SalvoInterval = new FloatSetting(Payload, "salvo_interval", "Salvo spacing (s)", 0.25f, 0.05f, 2f, 0.05f);
        /// <summary>
        /// Ignoring drag, a fall of 0.15 s under standard gravity of 9.81 m/s² covers 0.5 × 9.81 ×
        /// 0.15² ≈ 0.11 m. A value of 0 is within range.
        /// </summary>
        public static readonly FloatSetting ArmingTime = new FloatSetting(Payload, "arming_time", "Fuze arming time (s)", 0.15f, 0f, 2f, 0.05f,
            "Impact fuzes only arm after falling this long, so they can't go off on the drone.");
        /// <summary>
        /// The 0 default means no duds; the 0.5 ceiling is one in two.
        /// </summary>
        public static readonly FloatSetting DudChance = new FloatSetting(Payload, "dud_chance", "Dud chance", 0f, 0f, 0.5f, 0.01f,
            "Share of munitions that don't go off, like real field-modified rounds.");
        public static readonly BoolSetting FinStabilized = new BoolSetting(Payload, "fin_stabilized", "Tail fins fly nose-down", true,
            "VOG-25, TBG and M433 drop rounds turn nose-first into the wind like real 3D-printed tail fins.");

        /// <summary>
        /// Explosion options use Blast, and smoke and fire further down use their own constants,
        /// even though the section comment above groups grenades and blasts together.
        /// </summary>
        public static readonly EnumSetting<ExplosionKind> ExplosionType = new EnumSetting<ExplosionKind>(Blast, "explosion_type", "Preview type", ExplosionKind.KVN_PG7V,
            "23 realistic explosions from the KVN drone mod plus the VOG-25, TBG and M433. Picking one sets off a harmless preview in front of you (or at the drone crosshair while flying).");
        public static readonly BoolSetting PreviewOnPick = new BoolSetting(Blast, "preview_on_pick", "Preview when picking a type", true);
        /// <summary>
        /// Its help text applies this distance only when not flying; while flying the preview goes
        /// to the crosshair instead.
        /// </summary>
        public static readonly FloatSetting PreviewDistance = new FloatSetting(Blast, "preview_distance", "Preview distance (m)", 13f, 4f, 60f, 1f,
            "How far in front of you the preview goes off when you're not flying.");
        public static readonly FloatSetting ExplosionSize = new FloatSetting(Blast, "explosion_size", "Explosion size", 1f, 0.2f, 4f, 0.1f);
        public static readonly EnumSetting<DropBlastLook> DropBlast = new EnumSetting<DropBlastLook>(Blast, "drop_blast_look", "Drop blast look", DropBlastLook.FireballAndDust,
            "How the drone's munitions go off. FireballAndDust: a yellow fireball that cools into a dense tan dust cloud, like big-blast drone footage but smaller. QuickPuff: the older quick grey-tan puff. Damage is the same either way.");
        public static readonly FloatSetting SmokeAmount = new FloatSetting(Blast, "smoke_amount", "Smoke amount", 1f, 0.1f, 3f, 0.1f);
        /// <summary>
        /// The host-rule damage multiplier in the host group defaults to 1 and spans 0.1 to 3.
        /// Together with this field's 0 to 6 range, the product of the two ranges spans 0 to 18.
        /// </summary>
        public static readonly FloatSetting ExplosionDamage = new FloatSetting(Blast, "explosion_damage", "Damage multiplier", 2.5f, 0f, 6f, 0.1f,
            "2.5 = a drop grenade kills anyone right next to it and badly hurts people a few metres away.");
        /// <summary>
        /// The heavy-damage range (0.5 to 20) and the damage-fade range (1 to 60) overlap, so these
        /// declarations do not keep the heavy radius inside the fade radius. At the defaults it is
        /// half of it, 6 of 12 m.
        /// </summary>
        public static readonly FloatSetting LethalRadius = new FloatSetting(Blast, "lethal_radius", "Heavy damage radius (m)", 6f, 0.5f, 20f, 0.25f,
            "For the KVN PG-7V warhead. Each munition scales it (VOG-25 about 3 m).");
        public static readonly FloatSetting DamageRadius = new FloatSetting(Blast, "damage_radius", "Damage radius (m)", 12f, 1f, 60f, 0.5f,
            "Blast damage fades out to here (PG-7V size, scaled per munition).");
        public static readonly FloatSetting BlastForce = new FloatSetting(Blast, "blast_force", "Blast force", 1f, 0f, 5f, 0.1f,
            "How hard things and ragdolls get thrown.");
        public static readonly BoolSetting DamagePlayer = new BoolSetting(Blast, "damage_player", "Damage the player", true);
        public static readonly BoolSetting DamageNpcs = new BoolSetting(Blast, "damage_npcs", "Damage NPCs", true);
        public static readonly BoolSetting CoverProtects = new BoolSetting(Blast, "cover", "Cover reduces damage", true,
            "Walls between you and the blast take some of it.");
        public static readonly BoolSetting Shrapnel = new BoolSetting(Blast, "shrapnel", "Shrapnel", true,
            "Real fragments fly out at ~200 m/s, kick up dust and sparks and hurt what they hit.");
        /// <summary>
        /// An int with a floor of 0, so the count can be zeroed while the shrapnel flag stays on.
        /// </summary>
        public static readonly IntSetting ShrapnelCount = new IntSetting(Blast, "shrapnel_count", "Shrapnel fragments", 80, 0, 200);
        /// <summary>
        /// At the roughly 200 m/s speed in the shrapnel help text, the 35 m default range is
        /// covered in about 0.175 s, and the 120 m ceiling in 0.6 s.
        /// </summary>
        public static readonly FloatSetting ShrapnelRange = new FloatSetting(Blast, "shrapnel_range", "Shrapnel range (m)", 35f, 5f, 120f, 5f);
        public static readonly FloatSetting ShrapnelDamage = new FloatSetting(Blast, "shrapnel_damage", "Shrapnel damage", 1f, 0f, 5f, 0.1f);
        public static readonly BoolSetting SmokeFacesCamera = new BoolSetting(Blast, "smoke_faces_camera", "Smoke faces every camera", true,
            "Turns each smoke puff toward whichever camera draws it (headset and drone camera). Turn off only if it causes problems.");
        public static readonly BoolSetting ScorchMarks = new BoolSetting(Blast, "scorch_marks", "Scorch marks", true,
            "Dark burn mark on the ground where it went off (stays 3 minutes).");
        /// <summary>
        /// Mix is the default sound choice, chosen by enum like the other look options here.
        /// </summary>
        public static readonly EnumSetting<CloseBlastSound> CloseSound = new EnumSetting<CloseBlastSound>(Blast, "close_sound", "Close blast sound", CloseBlastSound.Mix,
            "The sharp crack you hear close to a blast. Mix picks one of your two recordings (and the KVN one) at random.");
        public static readonly BoolSetting BlastShakesFeed = new BoolSetting(Blast, "blast_shakes_feed", "Blast shakes drone camera", true);
        public static readonly BoolSetting BlastHitsDrone = new BoolSetting(Blast, "blast_hits_drone", "Blasts hit your drone", true,
            "A blast right next to the drone knocks its motors out (it falls); further away it gets pushed.");
        public static readonly BoolSetting HitMarkers = new BoolSetting(Blast, "hit_markers", "Hit confirmation", true,
            "Pop-up on the feed when a blast hits NPCs or targets.");

        /// <summary>
        /// SmokeCat holds the look of all smoke, while the SMOKE munition type is the separate
        /// field right after it.
        /// </summary>
        public static readonly EnumSetting<SmokeStyle> SmokeLook = new EnumSetting<SmokeStyle>(SmokeCat, "smoke_look", "Smoke look", SmokeStyle.Mix,
            "How all smoke is drawn: WispyPuffs, WindStreaks, Billowing, FineSpecks, PlumeRibbon, CurlSwirls, SunLit, SoftVolume, DustAndVeil, or Mix (fine swirling specks + dust skirt). Picking one shows a preview.");
        public static readonly EnumSetting<SmokeKind> SmokeType = new EnumSetting<SmokeKind>(SmokeCat, "smoke_type", "Smoke grenade type", SmokeKind.WhiteScreen,
            "What the SMOKE munition makes. Picking one shows a harmless preview.");
        public static readonly BoolSetting SmokePreviewOnPick = new BoolSetting(SmokeCat, "smoke_preview_on_pick", "Preview when picking a type", true);
        /// <summary>
        /// This breeze has its own strength and direction, separate from the flight wind options,
        /// which default to off.
        /// </summary>
        public static readonly FloatSetting SmokeWind = new FloatSetting(SmokeCat, "smoke_wind", "Breeze (m/s)", 2.5f, 0f, 10f, 0.25f,
            "Smoke always drifts with a light breeze, like in real footage. Flight wind adds to it.");
        /// <summary>
        /// The bound of 355 is one 5-degree step short of 360, the same pattern as the flight wind
        /// direction with its 15-degree steps.
        /// </summary>
        public static readonly FloatSetting SmokeWindDirection = new FloatSetting(SmokeCat, "smoke_wind_direction", "Breeze direction (deg)", 70f, 0f, 355f, 5f);
        public static readonly FloatSetting SmokeTurbulence = new FloatSetting(SmokeCat, "smoke_turbulence", "Turbulence", 0.6f, 0f, 1.5f, 0.05f,
            "Swirls and billows in the smoke.");
        /// <summary>
        /// Runs from 10 s to 2 minutes in 5 s steps.
        /// </summary>
        public static readonly FloatSetting SmokeDuration = new FloatSetting(SmokeCat, "smoke_duration", "Smoke grenade time (s)", 40f, 10f, 120f, 5f);
        public static readonly FloatSetting SmokeDensity = new FloatSetting(SmokeCat, "smoke_density", "Smoke grenade thickness", 1f, 0.3f, 2.5f, 0.1f);

        /// <summary>
        /// Fire is the one damage-dealing effect here that defaults to off; the options below shape
        /// it once it is on.
        /// </summary>
        public static readonly BoolSetting FireEnabled = new BoolSetting(FireCat, "fire_enabled", "Fire", false,
            "Lasting fire after blasts: burning ground, flying burning debris and catching fire. Off by default because it can make explosions lag. The blast's own flash and fireball always show.");
        /// <summary>
        /// 0.08 is an 8% chance, roughly one blast in 12.5.
        /// </summary>
        public static readonly FloatSetting FireChance = new FloatSetting(FireCat, "fire_chance", "Chance of fire", 0.08f, 0f, 1f, 0.01f,
            "How often the ground keeps burning after a blast (Molotov and TBG always burn more).");
        public static readonly FloatSetting FireDuration = new FloatSetting(FireCat, "fire_duration", "Fire duration (s)", 45f, 5f, 300f, 5f);
        public static readonly BoolSetting FireSpreads = new BoolSetting(FireCat, "fire_spreads", "Fire spreads", true,
            "Burning ground creeps outward and lights new spots next to it.");
        public static readonly FloatSetting FireSpreadRate = new FloatSetting(FireCat, "fire_spread_rate", "Spread speed", 1f, 0.2f, 3f, 0.1f);
        /// <summary>
        /// An int from 4 to 80 that caps how many spots burn at once.
        /// </summary>
        public static readonly IntSetting MaxFires = new IntSetting(FireCat, "max_fires", "Max burning spots", 24, 4, 80);
        public static readonly FloatSetting FireDamage = new FloatSetting(FireCat, "fire_damage", "Fire damage", 2f, 0f, 6f, 0.1f,
            "Standing in flames. 1 = the KVN mod's old value.");
        public static readonly BoolSetting BurnPlayer = new BoolSetting(FireCat, "burn_player", "You catch fire", true,
            "Walking into flames or a fireball sets you on fire. Roll on the ground (Ragdoll mod) to put it out.");
        /// <summary>
        /// At the defaults, 5 %/s for 25 s totals 125%, more than a full bar if nothing stops the
        /// burn first. The ceilings of 30 %/s and 120 s allow far more.
        /// </summary>
        public static readonly FloatSetting BurnDamage = new FloatSetting(FireCat, "burn_damage", "Burning damage (%/s)", 5f, 0f, 30f, 0.5f,
            "Health lost each second while you are on fire.");
        public static readonly FloatSetting BurnTime = new FloatSetting(FireCat, "burn_time", "Burns out after (s)", 25f, 5f, 120f, 5f,
            "If you don't roll, the flames die down by themselves after this.");
        public static readonly BoolSetting BurnNpcs = new BoolSetting(FireCat, "burn_npcs", "NPCs catch fire", true);

        // ---------------- Drone damage ----------------
        public static readonly BoolSetting Shootable = new BoolSetting(DamageCat, "shootable", "Can be shot down", true,
            "Bullets hit the drone. Enough hits and it loses power and falls smoking.");
        /// <summary>
        /// At the defaults, two bullets at 34 total 68 and three total 102, so the third crosses
        /// the health of 100.
        /// </summary>
        public static readonly IntSetting DroneHealth = new IntSetting(DamageCat, "drone_health", "Drone health", 100, 10, 500);
        public static readonly FloatSetting HitDamage = new FloatSetting(DamageCat, "hit_damage", "Damage per bullet", 34f, 1f, 100f, 1f);
        public static readonly BoolSetting PayloadDetonates = new BoolSetting(DamageCat, "payload_detonates", "Hit payload explodes", true,
            "A bullet in a hanging grenade sets it off.");
        public static readonly BoolSetting DamageSmoke = new BoolSetting(DamageCat, "damage_smoke", "Smoke when damaged", true);

        // ---------------- Multiplayer ----------------
        public static readonly BoolSetting FusionSync = new BoolSetting(Mp, "fusion_sync", "Fusion sync", true,
            "In a Fusion lobby other players see your drone, its drops and explosions, and can shoot it down. Everyone needs this mod.");
        /// <summary>
        /// At the default of 15 per second, updates are about 66.7 ms apart; the bounds give 200 ms
        /// at 5 per second and 25 ms at 40.
        /// </summary>
        public static readonly IntSetting SyncRate = new IntSetting(Mp, "sync_rate", "Sync rate (per second)", 15, 5, 40);

        // ---------------- Fusion host rules ----------------
        public static readonly BoolSetting HostRules = new BoolSetting(Host, "host_rules", "Use host rules", true,
            "When you host a Fusion lobby these rules are sent to every player and their drones obey them.");
        /// <summary>
        /// The host battery caps at 60 minutes with a default of 30, while the local battery above
        /// runs to 180 with a default of 45.
        /// </summary>
        public static readonly FloatSetting HostBatteryMinutes = new FloatSetting(Host, "host_battery_minutes", "Battery life (min)", 30f, 1f, 60f, 1f,
            "Flight time of every drone in your lobby.");
        public static readonly BoolSetting HostReloadNearPilot = new BoolSetting(Host, "host_reload_near_pilot", "Reload by flying back to the pilot", true,
            "Off = no reloading at all in flight.");
        /// <summary>
        /// Here 0 is the bottom of the range and means unlimited, so this field cannot express zero
        /// reloads. Per its help text, the reload flag on the line above covers that case.
        /// </summary>
        public static readonly IntSetting HostReloads = new IntSetting(Host, "host_reloads", "Reloads allowed (0 = unlimited)", 0, 0, 20,
            "Times each player can refill the payload per level by flying back to themselves. 0 = as often as they like. A new drone always starts full.");
        /// <summary>
        /// This mirrors the local signal range further down, which has the same 5000 default and
        /// 20000 ceiling but a floor of 20 instead of 30.
        /// </summary>
        public static readonly FloatSetting HostMaxRange = new FloatSetting(Host, "host_max_range", "Max flight distance (m)", 5000f, 30f, 20000f, 50f,
            "Beyond this the drone loses signal and flies home.");
        public static readonly FloatSetting HostMaxAltitude = new FloatSetting(Host, "host_max_altitude", "Max altitude (m)", 100f, 10f, 500f, 5f);
        public static readonly BoolSetting HostBigExplosions = new BoolSetting(Host, "host_big_explosions", "Allow big explosions", false,
            "Off = artillery, mortars, mines, Shahed, Lancet, thermobaric RPG, fuel and C4 blasts are blocked (also as previews).");
        /// <summary>
        /// Same 1 to 12 range and default of 4 as the local slot count.
        /// </summary>
        public static readonly IntSetting HostMaxSlots = new IntSetting(Host, "host_max_slots", "Max grenade slots", 4, 1, 12);
        public static readonly BoolSetting HostInfinite = new BoolSetting(Host, "host_infinite", "Allow infinite grenades", false);
        public static readonly BoolSetting HostModGrenades = new BoolSetting(Host, "host_mod_grenades", "Allow mod grenades (barcodes)", false);
        public static readonly FloatSetting HostDropCooldown = new FloatSetting(Host, "host_drop_cooldown", "Min time between drops (s)", 1f, 0f, 10f, 0.25f);
        public static readonly FloatSetting HostDamage = new FloatSetting(Host, "host_damage", "Explosion damage x", 1f, 0.1f, 3f, 0.1f,
            "Multiplies every player's damage setting.");
        public static readonly BoolSetting HostHurtPlayers = new BoolSetting(Host, "host_hurt_players", "Explosions hurt players", true);
        public static readonly BoolSetting HostShootable = new BoolSetting(Host, "host_shootable", "Drones can be shot down", true);
        public static readonly BoolSetting HostPreviews = new BoolSetting(Host, "host_previews", "Allow explosion previews", false,
            "Previews are visible to you only, but they are still noise and light.");
        public static readonly BoolSetting HostThermal = new BoolSetting(Host, "host_thermal", "Allow thermal camera", true);
        public static readonly BoolSetting HostFireSpread = new BoolSetting(Host, "host_fire_spread", "Fire spreads", true);
        public static readonly BoolSetting HostTargets = new BoolSetting(Host, "host_targets", "Allow target range", false);
        /// <summary>
        /// The range reaches 300 s, or five minutes, in 5 s steps.
        /// </summary>
        public static readonly FloatSetting HostRespawnCooldown = new FloatSetting(Host, "host_respawn_cooldown", "Drone respawn wait (s)", 15f, 0f, 300f, 5f,
            "Time before a player can spawn a new drone after the last one.");
        public static readonly BoolSetting HostNewMavic = new BoolSetting(Host, "host_new_mavic", "New players may fly the Mavic", true,
            "Default for players not set in the Pilots list.");
        public static readonly BoolSetting HostNewFpv = new BoolSetting(Host, "host_new_fpv", "New players may fly FPV drones", true,
            "Default for players not set in the Pilots list (needs this mod on their game too).");
        /// <summary>
        /// As with the reload limit, 0 means unlimited here rather than no drones.
        /// </summary>
        public static readonly IntSetting HostDroneLimit = new IntSetting(Host, "host_drone_limit", "Drones per player (0 = unlimited)", 0, 0, 50,
            "How many Mavics each player may spawn in total. Set a different number per person on the Pilots page. Counts are saved, so leaving and rejoining (or restarting the game) doesn't reset them.");
        /// <summary>
        /// The key is "host_always", not the field name.
        /// </summary>
        public static readonly BoolSetting HostHostAlways = new BoolSetting(Host, "host_always", "Host can always fly", true);

        // ---------------- Target range ----------------
        public static readonly IntSetting TargetCount = new IntSetting(Range, "target_count", "Targets", 10, 1, 30);
        /// <summary>
        /// Targets sit between 8 and 150 m away, in 2 m steps.
        /// </summary>
        public static readonly FloatSetting TargetDistance = new FloatSetting(Range, "target_distance", "Distance (m)", 30f, 8f, 150f, 2f);
        public static readonly BoolSetting VehicleTargets = new BoolSetting(Range, "vehicle_targets", "Vehicles", true,
            "Trucks that blow up their fuel tank and burn when hit hard.");
        public static readonly BoolSetting InfantryTargets = new BoolSetting(Range, "infantry_targets", "Infantry dummies", true);
        public static readonly BoolSetting TargetsRespawn = new BoolSetting(Range, "targets_respawn", "Respawn destroyed targets", false,
            "Destroyed targets come back after 20 seconds.");

        // ---------------- Battery and range ----------------
        public static readonly BoolSetting BatteryEnabled = new BoolSetting(Battery, "battery", "Battery", true);
        /// <summary>
        /// 45 minutes is 2700 s. Spread evenly, that is about 100 / 2700 ≈ 0.037% per second before
        /// any extra drain at speed.
        /// </summary>
        public static readonly FloatSetting BatteryMinutes = new FloatSetting(Battery, "battery_minutes", "Flight time (min)", 45f, 1f, 180f, 1f,
            "How long one battery lasts. It also recharges when the drone sits still near you.");
        public static readonly FloatSetting SpeedDrain = new FloatSetting(Battery, "speed_drain", "Extra drain at speed", 0.5f, 0f, 3f, 0.1f);
        /// <summary>
        /// Warning and auto return share the range 0 to 50 in steps of 5, so nothing here keeps the
        /// warning above the return level. The defaults are 20 and 10.
        /// </summary>
        public static readonly FloatSetting LowBatteryWarning = new FloatSetting(Battery, "low_battery_warning", "Low battery warning (%)", 20f, 0f, 50f, 5f);
        public static readonly FloatSetting AutoReturnBattery = new FloatSetting(Battery, "auto_return_battery", "Auto return at (%)", 10f, 0f, 50f, 5f,
            "0 turns auto return off.");
        /// <summary>
        /// By the 15% in its help text, static starts at 5000 × 0.85 = 4250 m at the default, and
        /// at 17 m on the 20 m floor.
        /// </summary>
        public static readonly FloatSetting SignalRange = new FloatSetting(Battery, "signal_range", "Signal range (m)", 5000f, 20f, 20000f, 50f,
            "How far the drone can fly from you before the picture gets noisy (last 15%) and the signal is lost.");
        public static readonly EnumSetting<SignalLossAction> SignalLoss = new EnumSetting<SignalLossAction>(Battery, "signal_loss_action", "On signal loss", SignalLossAction.ReturnHome);
        public static readonly BoolSetting RechargeNearPlayer = new BoolSetting(Battery, "recharge_near_player", "Recharge near you", true);
        /// <summary>
        /// At 5 %/s a full recharge from empty takes 20 s; the bounds give 200 s at 0.5 and 2 s at
        /// 50.
        /// </summary>
        public static readonly FloatSetting RechargeRate = new FloatSetting(Battery, "recharge_rate", "Recharge (%/s)", 5f, 0.5f, 50f, 0.5f);

        // ---------------- Audio ----------------
        public static readonly BoolSetting AudioEnabled = new BoolSetting(Audio, "audio", "Sound", true);
        public static readonly FloatSetting MotorVolume = new FloatSetting(Audio, "motor_volume", "Motor volume", 0.6f, 0f, 1f, 0.05f);
        public static readonly FloatSetting MotorPitch = new FloatSetting(Audio, "motor_pitch", "Motor pitch", 1f, 0.5f, 2f, 0.05f);
        /// <summary>
        /// Hearing distance runs from 10 to 300 m in 5 m steps.
        /// </summary>
        public static readonly FloatSetting AudioRange = new FloatSetting(Audio, "audio_range", "Hearing distance (m)", 70f, 10f, 300f, 5f,
            "A real Mavic 3 is hard to hear past about 70 m: the sound fades, gets duller, and high up it is gone.");
        public static readonly FloatSetting ExplosionVolume = new FloatSetting(Audio, "explosion_volume", "Blast volume", 1f, 0f, 2f, 0.05f);
        public static readonly BoolSetting OnboardAudio = new BoolSetting(Audio, "onboard_audio", "Hear from inside the drone", true,
            "While you fly you hear what the drone hears: its own motors and explosions near the drone, instead of only what's near your body.");
        /// <summary>
        /// Onboard volume is separate from the 0.6 motor volume above and defaults lower, to 0.45.
        /// </summary>
        public static readonly FloatSetting OnboardVolume = new FloatSetting(Audio, "onboard_volume", "Drone motors inside (volume)", 0.45f, 0f, 1f, 0.05f);

        // ---------------- Drone look ----------------
        public static readonly FloatSetting DroneScale = new FloatSetting(Look, "drone_scale", "Drone size", 1f, 0.5f, 3f, 0.1f);
        public static readonly EnumSetting<DroneColor> BodyColor = new EnumSetting<DroneColor>(Look, "drone_color", "Body color", DroneColor.Grey);
        public static readonly FloatSetting RotorSpeed = new FloatSetting(Look, "rotor_speed", "Rotor spin speed", 1f, 0f, 3f, 0.1f);
        public static readonly BoolSetting NavLights = new BoolSetting(Look, "nav_lights", "Navigation lights", true);
        /// <summary>
        /// At 1 Hz the lights cycle once per second; the bounds give 5 s at 0.2 Hz and 0.2 s at 5
        /// Hz.
        /// </summary>
        public static readonly FloatSetting NavBlinkRate = new FloatSetting(Look, "nav_blink_rate", "Light blink rate (Hz)", 1f, 0.2f, 5f, 0.1f);
        public static readonly BoolSetting PropGuards = new BoolSetting(Look, "prop_guards", "Propeller guards", false);

        // ---------------- General ----------------
        public static readonly FloatSetting SpawnDistance = new FloatSetting(General, "spawn_distance", "Spawn distance (m)", 1.5f, 0.5f, 5f, 0.1f);
        /// <summary>
        /// Off by default, so a drone appears on level load only when the user turns this on.
        /// </summary>
        public static readonly BoolSetting AutoSpawn = new BoolSetting(General, "auto_spawn", "Spawn drone on level load", false);
        public static readonly BoolSetting Notifications = new BoolSetting(General, "notifications", "Notifications (pop-ups)", true,
            "Turn off to hide every pop-up message from this mod. Also at the top of BoneMenu > VELMENIX Mavic Drone.");
        public static readonly BoolSetting ShowVersionOnStart = new BoolSetting(General, "show_version_on_start", "Show version on start", true,
            "A pop-up with the mod's version and build date when the first level loads (like the KVN drone).");
        public static readonly EnumSetting<DiscordOnMenu> DiscordOnMenuOpen = new EnumSetting<DiscordOnMenu>(General, "discord_on_menu", "Open VELMENIX Discord with the menu", DiscordOnMenu.FirstTimeOnly,
            "FirstTimeOnly: the VELMENIX Discord invite opens in your browser the very first time you open VELMENIX Mavic Drone in BoneMenu, and never again. \"Join the VELMENIX Discord\" in the menu always works.");
        /// <summary>
        /// Off by default; it only adds console output and changes no flight or damage values.
        /// </summary>
        public static readonly BoolSetting DebugLogging = new BoolSetting(General, "debug_logging", "Debug log", false,
            "Writes extra info to the MelonLoader console.");
    }
}
