/*
 * Simulates one drone that a player flies. Spawn builds the GameObject, a Rigidbody without
 * gravity, the collider, model, camera and motor sound, then picks a starting grenade and may load
 * it. FixedTick updates battery and signal first, lets them and the sticks move Status between
 * Flying, ReturningHome, Landing, SignalLost and BatteryDead, then writes velocity and yaw through
 * either an eased simple model or RealisticStep. Tick runs every frame for reloads, drops,
 * marking, model rebuilds, tilt, rotor and light visuals, sound and the camera. OnShot and OnBlast
 * take damage and can call ShootDown, which drops the drone under gravity. Destroy tears
 * everything down and nulls Go, which makes both ticks return early.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using MavicDrone.Input;
using MavicDrone.Net;
using MavicDrone.Settings;
using UnityEngine;

namespace MavicDrone.Drone;

/// <summary>One drone instance: physics flight, rotors, battery, signal, stick camera and a quiet buzz.</summary>
internal sealed class DroneRig
{
    /// <summary>
    /// The root object made in Spawn. It is null before Spawn and after Destroy, and FixedTick,
    /// Tick, OnShot and OnBlast all return at once while it is null.
    /// </summary>
    public GameObject Go { get; private set; }
    /// <summary>
    /// While the motors run, FixedTick writes its velocity directly every tick. Gravity is switched
    /// on only once the motors stop.
    /// </summary>
    public Rigidbody Body { get; private set; }
    /// <summary>
    /// Sized from the model by ApplyModelShape and re-enabled or disabled every FixedTick from
    /// S.Collisions. AimPoint skips it, and DropOne hands it to Grenades.Drop.
    /// </summary>
    public BoxCollider Collider { get; private set; }
    public DroneCamera Camera { get; } = new();
    public DroneModel Model { get; } = new();

    /// <summary>
    /// Sticks steer the drone only in Flying. ReturningHome and Landing fly themselves, SignalLost
    /// holds, and BatteryDead turns MotorsOn off.
    /// </summary>
    public DroneStatus Status { get; private set; } = DroneStatus.Flying;
    /// <summary>
    /// Percent, kept in 0..100 by UpdateBattery.
    /// </summary>
    public float Battery { get; private set; } = 100f;
    /// <summary>
    /// Stays 1 up to 85% of Rules.SignalRange and falls linearly to 0 at the full range (see
    /// UpdateSignal).
    /// </summary>
    public float SignalQuality { get; private set; } = 1f;
    public float FlightTime { get; private set; }
    /// <summary>
    /// The spawn position. Only its y is read, as the base of the altitude ceiling; ReturningHome
    /// flies to the player's head, not here.
    /// </summary>
    public Vector3 Home { get; private set; }
    public float Heading => _yaw;
    /// <summary>
    /// Rotor effort in 0..1, eased every tick. It drives rotor spin speed and the motor sound.
    /// </summary>
    public float Thrust { get; private set; }

    /// <summary>
    /// Degrees, wrapped into [0, 360) in FixedTick.
    /// </summary>
    private float _yaw;
    /// <summary>
    /// Degrees per second. It moves toward the commanded rate by at most S.YawAcceleration per
    /// second.
    /// </summary>
    private float _yawRate;
    /// <summary>
    /// Counts down in FixedTick, and new drops are refused until it reaches 0. Spawn starts it at 1
    /// second.
    /// </summary>
    private float _dropCooldown;
    /// <summary>
    /// Latches so the warning and the auto return fire once per dip. Each is rearmed only after the
    /// battery climbs 5 points above its threshold.
    /// </summary>
    private bool _lowBatteryWarned;
    private bool _autoReturned;
    private AudioSource _motor;
    private AudioLowPassFilter _lowpass;
    /// <summary>
    /// Set after the first fill. From then on, reloads need Rules.ReloadAllowed and, under limited
    /// rules, cost a reload.
    /// </summary>
    private bool _loadedOnce;

    // ---------------------------------------------------------------- payload
    /// <summary>The grenade currently selected for dropping.</summary>
    public int SelectedIndex;
    /// <summary>
    /// The index is clamped into the list, so a stale index still picks a kind. With 4 available
    /// kinds and SelectedIndex 7, this returns av[3].
    /// </summary>
    public GrenadeKind Selected
    {
        get { var av = Grenades.Available(); return av[Mathf.Clamp(SelectedIndex, 0, av.Count - 1)]; }
    }

    /// <summary>Grenades carried right now (0..Capacity). New ones are added through Reload.</summary>
    public readonly System.Collections.Generic.List<GrenadeKind> Loaded = new();
    /// <summary>
    /// Pill objects parented under the payload mount. They are destroyed and rebuilt on every
    /// RefreshPayloadVisuals and destroyed in Destroy.
    /// </summary>
    private readonly System.Collections.Generic.List<GameObject> _payloadVisuals = new();
    /// <summary>
    /// Time.time after which Tick clears Message.
    /// </summary>
    private float _messageUntil;
    public string Message { get; private set; }

    // -------------------------------------------------------------- combat / damage
    public bool Downed { get; private set; }
    /// <summary>
    /// Spawn resets this to S.DroneHealth, so the 100 only holds before Spawn.
    /// </summary>
    public float Health { get; private set; } = 100f;
    /// <summary>
    /// True once downed or below 60% of S.DroneHealth, and Tick trails smoke while it holds. With
    /// DroneHealth 100, Health 55 counts as damaged.
    /// </summary>
    public bool Damaged => Downed || Health < Settings.S.DroneHealth * 0.6f;
    /// <summary>
    /// False once the battery is dead or the drone is downed. It gates flight, payload use, motor
    /// sound, rotor spin and battery drain.
    /// </summary>
    public bool MotorsOn => Status != DroneStatus.BatteryDead && !Downed;
    /// <summary>Live distance from the closest part of the player to the aircraft (hands,
    /// chest and head).</summary>
    public float PilotDistance { get; private set; } = 999f;
    /// <summary>
    /// Set by Lase from the camera ray and cleared by ClearMark or by a Lase that hits nothing.
    /// </summary>
    public bool HasMark { get; private set; }
    public Vector3 Mark { get; private set; }

    /// <summary>
    /// Casts from the drone camera along its forward through every layer, ignoring triggers, and
    /// keeps the nearest hit that is neither the drone's collider nor its body. RaycastAll returns
    /// hits in no set order, so the nearest is found by hand.
    /// </summary>
    public bool AimPoint(float maxDistance, out RaycastHit hit)
    {
        hit = default;
        if (Camera.Cam == null) return false;
        var t = Camera.Cam.transform;
        var all = Physics.RaycastAll(t.position, t.forward, maxDistance, ~0, QueryTriggerInteraction.Ignore);
        if (all == null) return false;
        float best = float.MaxValue; bool found = false;
        foreach (var h in all)
        {
            // Skips hits no closer than the best so far, along with the drone's own collider.
            if (h.collider == null || h.distance >= best || h.collider == Collider) continue;
            if (h.rigidbody != null && h.rigidbody == Body) continue;
            best = h.distance; hit = h; found = true;
        }
        return found;
    }

    public void ClearMark() => HasMark = false;

    /// <summary>
    /// Ignored with no drone, when already downed, or when Rules.Shootable is false. Every hit
    /// plays a sound, throws sparks, pushes the body and rumbles, then either detonates the payload
    /// or costs health.
    /// </summary>
    public void OnShot(Vector3 point, Vector3 dir, bool payloadHit, string by)
    {
        if (Go == null || Downed || !Rules.Shootable) return;
        // What happens when shot
        FX.FxAssets.PlayAt("SND_Hit", point, 0.9f, 1.5f, 60f);
        // Subtracting dir from a random unit vector biases the eight sparks back toward the
        // incoming shot.
        for (int i = 0; i < 8; i++)
            FX.FxParticles.Emit(FX.FxParticles.Kind.Spark, point,
                (UnityEngine.Random.onUnitSphere - dir) * UnityEngine.Random.Range(3f, 10f),
                0.03f, UnityEngine.Random.Range(0.1f, 0.35f), new Color(1f, 0.85f, 0.55f));
        Body.AddForce(dir.normalized * 1.5f, ForceMode.Impulse);
        DroneInput.Rumble(0.8f, 0.2f);

        // Only counts when S.PayloadDetonates is set and something is loaded. The front grenade,
        // the one DropOne would release next, is taken off before the blast.
        if (payloadHit && S.PayloadDetonates && Loaded.Count > 0)
        {
            // A bullet reaching the payload sets it off
            var kind = Loaded[0];
            Loaded.RemoveAt(0);
            RefreshPayloadVisuals();
            // The blast position is read before ShootDown. It falls back to the drone root when
            // the model has no payload mount.
            var at = Model.PayloadMount != null ? Model.PayloadMount.position : Go.transform.position;
            ShootDown("PAYLOAD HIT - DRONE DESTROYED");
            // Blast strength comes from Grenades.BlastOf for the detonated kind, cast to int.
            Log.Try("Payload detonation", () => FX.Explosion.Explode(at, 1f, -1, true, (int)Grenades.BlastOf(kind)));
            return;
        }

        // Each hit removes S.HitDamage. With DroneHealth 100 and HitDamage 25, the first hit shows
        // "HIT! DRONE 75%"; Max(1, …) keeps the division finite when DroneHealth is 0 or less.
        Health -= S.HitDamage;
        // A non-empty shooter name is uppercased into the message.
        if (Health <= 0f) ShootDown(string.IsNullOrEmpty(by) ? "DRONE SHOT DOWN" : "SHOT DOWN BY " + by.ToUpperInvariant());
        else Say($"HIT! DRONE {Mathf.CeilToInt(Health / Mathf.Max(1f, S.DroneHealth) * 100f)}%", 2f);
    }

    /// <summary>
    /// Runs once, guarded by Downed. It zeroes health, cancels any pending salvo, frees rotation
    /// with a random spin and turns gravity on. MotorsOn then turns false, so FixedTick takes its
    /// motors-off branch from the next tick.
    /// </summary>
    public void ShootDown(string why)
    {
        if (Downed) return;
        Downed = true;
        Health = 0f;
        _salvoLeft = 0;
        Body.useGravity = true;              // it falls like any battery death
        Body.freezeRotation = false;
        Body.angularVelocity = UnityEngine.Random.insideUnitSphere * 6f;
        Say(why, 6f);
        // Keeps the first character and lowercases the rest, so "DRONE SHOT DOWN" becomes "Drone
        // shot down".
        DroneManager.Notify("Drone down", why[..1] + why[1..].ToLowerInvariant());
        Log.Msg("Drone down: " + why);
    }

    /// <summary>
    /// Public entry to Lase.
    /// </summary>
    public void MarkAtCrosshair() => Lase();

    /// <summary>From the reload prompt: pick a kind and load the whole magazine with it.</summary>
    public void LoadAll(GrenadeKind kind)
    {
        // If kind is not available, the selection stays as it was and LoadFull uses the current
        // one.
        int idx = Grenades.Available().IndexOf(kind);
        if (idx >= 0) SelectedIndex = idx;
        LoadFull();
    }

    /// <summary>
    /// Works as a toggle. A hit within 3000 m sets the mark; a miss clears an existing mark, and
    /// otherwise reports no range.
    /// </summary>
    private void Lase()
    {
        if (AimPoint(3000f, out var hit))
        {
            HasMark = true;
            Mark = hit.point;
            Say($"TARGET MARKED {hit.distance:0} M", 2f);
            DroneInput.Rumble(0.2f, 0.06f);
        }
        else if (HasMark) { HasMark = false; Say("MARK CLEARED", 1.5f); }
        else Say("NO RANGE (SKY)", 1.5f);
    }

    // --------------------------------------------------------------- blasts
    /// <summary>An explosion: shove the drone and, when close enough, shoot it down; a blast further
    /// out only damages it.</summary>
    public void OnBlast(Vector3 pos, float heavy, float radius)
    {
        // Ignored with no drone or when S.BlastHitsDrone is off.
        if (Go == null || !S.BlastHitsDrone) return;
        // The reach is 1.5 × radius, and k falls linearly from 1 at the centre to 0 at the reach.
        // With radius 4 the reach is 6; at distance 3, k = 0.5 and the impulse is 4.5 ×
        // S.BlastForce, pointing away from the blast.
        var dist = Vector3.Distance(Go.transform.position, pos);
        if (dist > radius * 1.5f) return;
        float k = Mathf.Clamp01(1f - dist / (radius * 1.5f));
        Body.AddForce((Go.transform.position - pos).normalized * 9f * k * S.BlastForce, ForceMode.Impulse);
        DroneInput.Rumble(Mathf.Clamp01(k * 1.5f), 0.3f);
        // Kill zone: within max(1.5, heavy/4) metres, and only while the motors run. Heavy 10
        // gives 2.5 m.
        if (dist < Mathf.Max(1.5f, heavy * 0.25f) && MotorsOn)
        {
            ShootDown("DRONE DESTROYED BY THE BLAST");
            return;
        }
        // Outside the kill zone, damage applies only when k > 0.3, which is inside 70% of the
        // reach. It takes k × half of S.DroneHealth, so k 0.5 removes a quarter. A battery-dead
        // drone can still be hit here.
        if (k > 0.3f && !Downed)
        {
            Health -= S.DroneHealth * 0.5f * k;
            if (Health <= 0f) ShootDown("DRONE DESTROYED BY THE BLAST");
            else Say("BLAST DAMAGE", 1.5f);
        }
    }

    /// <summary>
    /// Must run before either tick. The camera is created after Model.Build because it needs the
    /// model's camera mount.
    /// </summary>
    public void Spawn(Vector3 position, float yaw)
    {
        Go = new GameObject("Mavic Drone");
        Go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
        Go.transform.localScale = Vector3.one * S.DroneScale;
        _yaw = yaw;
        Home = position;

        // Rigidbody moved by velocity, without gravity while the motors run
        Body = Go.AddComponent<Rigidbody>();
        // The velocity is set by hand each tick, so zero drag and no gravity leave the flight code
        // in full control.
        Body.useGravity = false;
        Body.mass = 0.9f;
        Body.drag = 0f;
        Body.angularDrag = 5f;
        Body.freezeRotation = true;            // attitude is ours, set by tilt + yaw
        Body.interpolation = RigidbodyInterpolation.Interpolate;
        // Speculative continuous detection cuts tunnelling through thin geometry when the hand-set
        // velocity is high.
        Body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;

        Collider = Go.AddComponent<BoxCollider>();

        Log.Step("drone model");
        Model.Build(Go.transform);
        ApplyModelShape();
        Log.Step("drone camera");
        Camera.Create(Go.transform, Model.CameraMount);
        Log.Step("drone sound");
        SetupAudio();
        Log.Step("drone ready");

        // Uses S.StartMunition if it is available, otherwise VOG25's index. If VOG25 is also
        // missing, IndexOf gives -1 and Max turns that into 0.
        var av = Grenades.Available();
        int idx = av.IndexOf(S.StartMunition.Value);
        SelectedIndex = idx >= 0 ? idx : Mathf.Max(0, av.IndexOf(GrenadeKind.VOG25));

        if (S.SingleOnSpawn) S.DropModeSetting.Value = DropMode.Single;   // "one per spawn" default
        // One second passes before the first drop is possible.
        _dropCooldown = 1f;

        Health = S.DroneHealth;
        // Fills to Rules.Capacity with the selected kind. Under limited rules it marks the free
        // load as used, so the next reload costs one.
        if (S.StartLoaded)
        {
            if (Rules.Limited) Rules.FreeLoadUsed = true;
            for (int i = 0; i < Rules.Capacity; i++) Loaded.Add(Selected);
            _loadedOnce = true;
        }
        RefreshPayloadVisuals();
    }

    /// <summary>
    /// Called after every Model.Build so the collider matches the current model.
    /// </summary>
    private void ApplyModelShape()
    {
        // Collider sized for this model (see DroneModel)
        Collider.center = Model.ColliderCenter;
        Collider.size = Model.ColliderSize;
    }

    private void SetupAudio()
    {
        // If setup leaves _motor null, UpdateAudio simply skips the sound.
        Log.Safe("Drone motor sound", () => _motor = MotorSound.Setup(Go, out _lowpass));
    }

    // ------------------------------------------------------------------ rig tick
    public void Say(string text, float seconds = 2.5f) { Message = text; _messageUntil = Time.time + seconds; }

    /// <summary>Flight, battery and signal - driven by the network tick, so it runs no matter who is
    /// at the sticks or holds the reposition grip.</summary>
    public void FixedTick(float dt, in DroneInputState input, bool controlled, Vector3 playerHead)
    {
        if (Go == null) return;
        // Set every tick so changing S.Collisions takes effect live.
        Collider.enabled = S.Collisions;

        // Battery and signal run first, so any status change they make already shapes this tick's
        // motion.
        UpdateBattery(dt, playerHead);
        UpdateSignal(playerHead);

        var vel = Body.velocity;
        var flat = Quaternion.Euler(0f, _yaw, 0f);
        // This branch returns before the yaw update, the cooldown countdown and FlightTime, so
        // none of them advance while the drone is dead or downed.
        if (!MotorsOn)
        {
            // Motors off: it falls and the rotors spin down
            Body.useGravity = true;
            Thrust = Mathf.MoveTowards(Thrust, 0f, dt);
            return;
        }
        Body.useGravity = false;

        // The sticks act only when this client is in control and Status is Flying.
        bool flying = controlled && Status == DroneStatus.Flying;

        // Any real flick on the sticks pulls a returning drone back into control
        if (controlled && Status == DroneStatus.ReturningHome && input.AnyStickInput
            && Battery > S.AutoReturnBattery && SignalQuality > 0f)
        { Status = DroneStatus.Flying; Say("RETURN HOME CANCELLED", 2.5f); flying = true; }

        // --- desired motion for this frame
        float mul = S.Mode.Value switch
        {
            FlightMode.Sport => S.SportMultiplier,
            FlightMode.Cine  => S.CineMultiplier,
            _                => 1f,
        };
        // Precision scales on top of the mode multiplier. For example, a Sport multiplier of 2 and
        // a precision multiplier of 0.3 give 0.6.
        if (flying && input.PrecisionHeld) mul *= S.PrecisionMultiplier;

        Vector3 desiredH;
        float desiredVy, yawCmd = 0f;
        // These flags choose between steering toward the desired values and the hover, brake or
        // drift rules further down.
        bool hasMoveInput = false, hasLiftInput = false;
        switch (Status)
        {
            case DroneStatus.ReturningHome:
            {
                // The target sits S.ReturnHomeHeight above the player's head.
                Vector3 to = playerHead + Vector3.up * S.ReturnHomeHeight - Go.transform.position;
                Vector3 flatTo = new Vector3(to.x, 0f, to.z);
                // Speed is proportional to distance: 1.2 × the horizontal gap, capped at
                // S.ReturnHomeSpeed. A gap of 5 m with a cap of 8 gives 6 m/s.
                desiredH = Vector3.ClampMagnitude(flatTo * 1.2f, S.ReturnHomeSpeed);
                // Vertical speed is 1.5 × the height error, clamped to the descent and ascent
                // limits.
                desiredVy = Mathf.Clamp(to.y * 1.5f, -S.MaxDescent, S.MaxAscent);
                // The drone turns to face the target only while it is more than 2 m away
                // horizontally, because the atan2 heading swings wildly near zero.
                if (flatTo.sqrMagnitude > 4f)
                {
                    float want = Mathf.Atan2(flatTo.x, flatTo.z) * Mathf.Rad2Deg;
                    // The yaw rate is 3 × the angle error, so 30° off gives 90°/s before the
                    // clamp.
                    yawCmd = Mathf.Clamp(Mathf.DeltaAngle(_yaw, want) * 3f, -S.MaxYawRate, S.MaxYawRate);
                }
                // Reaching within 1.5 m hands control back in Flying.
                if (to.magnitude < 1.5f) { Status = DroneStatus.Flying; Say("HOME", 2.5f); }
                hasMoveInput = hasLiftInput = true;   // it's autopiloting, thrust is up
                break;
            }
            // Sinks at half S.MaxDescent until within S.GroundClearance + 0.08 m of the ground,
            // then holds. It returns to Flying only with signal above 0.05 and control; otherwise
            // it stays there in Landing.
            case DroneStatus.Landing:
                desiredH = Vector3.zero;
                desiredVy = -S.MaxDescent * 0.5f;
                hasLiftInput = true;
                if (GroundDistance() < S.GroundClearance + 0.08f)
                {
                    desiredVy = 0f;
                    if (SignalQuality > 0.05f && controlled) Status = DroneStatus.Flying;
                }
                break;
            // Both targets are zero and no input flag is set. Whether it actually stops then
            // depends on PositionHold, AutoHover or drag.
            case DroneStatus.SignalLost:
                desiredH = Vector3.zero;
                desiredVy = 0f;
                break;
            default:
                // Stick axes are rotated by the yaw, and ClampMagnitude stops diagonals from
                // exceeding full stick.
                Vector3 stick = flying ? new Vector3(input.Strafe, 0f, input.Forward) : Vector3.zero;
                hasMoveInput = stick.sqrMagnitude > 0f;
                desiredH = (flat * Vector3.ClampMagnitude(stick, 1f)) * (S.MaxSpeed * mul);
                float lift = flying ? input.Lift : 0f;
                hasLiftInput = lift != 0f;
                // The sign of lift picks the ascent or the descent limit.
                desiredVy = lift > 0f ? lift * S.MaxAscent * mul : lift * S.MaxDescent * mul;
                yawCmd = (flying ? input.Yaw : 0f) * S.MaxYawRate * mul;
                break;
        }

        // RealisticStep sets velocity and Thrust itself. The yaw and timer code after this block
        // runs for both models.
        if (S.RealisticFlight)
        {
            RealisticStep(dt, vel, desiredH, desiredVy, hasMoveInput, hasLiftInput, flying && input.PrecisionHeld, mul);
        }
        else
        {
        Vector3 horiz = new Vector3(vel.x, 0f, vel.z);
        Vector3 wind = Wind(dt);
        // With stick input it accelerates at S.Acceleration. With no input but PositionHold it
        // brakes at S.Braking, and the wind acts at only 15%.
        if (hasMoveInput || S.PositionHold)
        {
            // Stick released + PositionHold: brake hard toward zero so it stops right where it is
            float rate = hasMoveInput ? S.Acceleration : S.Braking;
            horiz = Vector3.MoveTowards(horiz, desiredH, rate * dt);
            horiz += wind * (S.PositionHold ? 0.15f : 1f) * dt;
        }
        else
        {
            // With no input and no hold, speed decays by only 0.3 m/s² and the full wind applies,
            // so the drone glides.
            horiz = Vector3.MoveTowards(horiz, Vector3.zero, 0.3f * dt) + wind * dt;
        }

        // Obstacle braking: a forward sphere cast brakes the horizontal speed before the
        // drone runs into a wall.
        if (S.ObstacleBrake && horiz.sqrMagnitude > 0.01f)
        {
            // The look-ahead grows with speed: 4 m/s looks 3.2 m ahead.
            float look = horiz.magnitude * 0.5f + 1.2f;
            if (Physics.SphereCast(Go.transform.position, 0.2f * S.DroneScale, horiz.normalized,
                    out var hit, look, ~0, QueryTriggerInteraction.Ignore)
                && hit.rigidbody != Body)
            {
                // closing is the speed into the surface. The factor 1.5 − d/look clamps to 1
                // within half the look distance and falls to 0.5 at full range, so close walls
                // cancel all approach speed and leave only sliding.
                float closing = Vector3.Dot(horiz, -hit.normal);
                if (closing > 0f)
                    horiz += hit.normal * closing * Mathf.Clamp01(1.5f - hit.distance / look);
            }
        }

        // Vertical from the lift axis; AutoHover pulls it back to a float when released.
        float up = vel.y;
        // With lift input it eases toward desiredVy. With AutoHover it decays exponentially to 0
        // at rate S.HoverStrength; otherwise it sinks, gaining 2.5 m/s² up to S.MaxDescent.
        if (hasLiftInput) up = Mathf.MoveTowards(up, desiredVy, S.Acceleration * dt);
        else if (S.AutoHover) up = Mathf.Lerp(up, 0f, 1f - Mathf.Exp(-S.HoverStrength * dt));
        else up = Mathf.Max(up - 2.5f * dt, -S.MaxDescent);

        // Never clip down into the floor
        float ground = GroundDistance();
        // Below clearance it pushes up at 4 × the shortfall. With clearance 0.5 and ground 0.3
        // that is at least 0.8 m/s. Without AutoHover or lift input the push is skipped, so the
        // drone can settle.
        if (ground < S.GroundClearance && up < 0.5f && (S.AutoHover || hasLiftInput))
            up = Mathf.Max(up, (S.GroundClearance - ground) * 4f);
        // Ceiling: no more climbing above the altitude limit
        if (Go.transform.position.y > Home.y + Rules.MaxAltitude) up = Mathf.Min(up, 0f);

        Body.velocity = new Vector3(horiz.x, up, horiz.z);

        // Rotor speed eases with how hard it is pushing
        float effort = Mathf.Clamp01(horiz.magnitude / Mathf.Max(0.1f, S.MaxSpeed));
        // The target is a 0.55 base, plus up to 0.3 for speed, plus or minus 0.25 for climb or
        // sink. Half speed at full ascent gives 0.95. Easing uses rate 6 per second.
        Thrust = Mathf.Lerp(Thrust, Mathf.Clamp01(0.55f + 0.3f * effort + 0.25f *
            Mathf.Clamp(up / Mathf.Max(0.1f, S.MaxAscent), -1f, 1f)), 1f - Mathf.Exp(-6f * dt));
        }

        // smoothed turn so the yaw stick never snaps
        _yawRate = Mathf.MoveTowards(_yawRate, yawCmd, S.YawAcceleration * dt);
        // Physics never turns the body because rotation is frozen, so the yaw is applied here on
        // every tick.
        _yaw = Mathf.Repeat(_yaw + _yawRate * dt, 360f);
        Body.MoveRotation(Quaternion.Euler(0f, _yaw, 0f));

        // The cooldown and flight time advance only while the motors run.
        _dropCooldown -= dt;
        FlightTime += dt;
    }

    // ---------------------------------------------------------------- realistic physics
    private float _windPhase;
    /// <summary>
    /// Persists between ticks, and UpdateVisuals reads it to tilt the model.
    /// </summary>
    private Vector3 _accel;     // body-accel estimate: drives the attitude
    private float _vAccel;      // vertical accel estimate: drives the vertical motion

    /// <summary>Tilt-limited flight: the drone chases the stick target with an acceleration of at most
    /// g*tan(tilt), eased by the attitude response, against aero drag and wind.</summary>
    private void RealisticStep(float dt, Vector3 v, Vector3 desiredH, float desiredVy,
        bool hasMoveInput, bool hasLiftInput, bool precision, float mul)
    {
        // Tilt cap from the mode; precision lowers it
        float maxTilt = S.Mode.Value switch
        {
            FlightMode.Sport => S.MaxTilt + 5f,
            FlightMode.Cine  => Mathf.Min(20f, S.MaxTilt),   // gentle, never aggressive
            _                => S.MaxTilt,
        };
        float tiltDeg = maxTilt;
        if (precision) tiltDeg *= 0.6f;
        // A tilt of 35° gives about 9.81 × 0.70 ≈ 6.9 m/s². The tilt is clamped to 5–60° first.
        float maxAccel = 9.81f * Mathf.Tan(Mathf.Clamp(tiltDeg, 5f, 60f) * Mathf.Deg2Rad);

        float maxSpeed = Mathf.Max(1f, S.MaxSpeed * mul);
        Vector3 horiz = new Vector3(v.x, 0f, v.z);
        Vector3 wind = WindVelocity(dt);
        Vector3 airVel = horiz - wind;
        // At full tilt, drag equals maxAccel at an airspeed of √1.15 × maxSpeed ≈ 1.07 × maxSpeed,
        // which caps the top speed near the stick target.
        float dragK = maxAccel / (maxSpeed * maxSpeed * 1.15f);    // aero drag: a = k*|V|*V (opposes motion)
        Vector3 drag = -airVel * airVel.magnitude * dragK;

        Vector3 target;
        if (hasMoveInput || S.PositionHold)
        {
            // The bigger the velocity error, the more demand, clamped to what the tilt limit can produce
            target = (desiredH - horiz) * 2.4f - drag;   // acceleration needed (XZ)
            target = Vector3.ClampMagnitude(target, maxAccel);
        }
        else
        {
            // Stick released: no steering, only aero drag slows it down
            target = Vector3.zero;
        }
        float response = Mathf.Max(0.02f, S.AttitudeResponse);
        // A first-order lag with time constant response. With response 0.25 and dt 0.02, it closes
        // about 7.7% of the gap each tick.
        _accel = Vector3.Lerp(_accel, target, 1f - Mathf.Exp(-dt / response));
        // Drag is added whether or not the stick is held, and with the sticks released it is the
        // only thing slowing the drone.
        horiz += (_accel + drag) * dt;

        // Obstacle brake: a longer horizon than the simple flight uses
        if (S.ObstacleBrake && horiz.sqrMagnitude > 0.01f)
        {
            float look = horiz.magnitude * 0.6f + 1.2f;
            if (Physics.SphereCast(Go.transform.position, 0.2f * S.DroneScale, horiz.normalized,
                    out var hit, look, ~0, QueryTriggerInteraction.Ignore)
                && hit.rigidbody != Body)
            {
                float closing = Vector3.Dot(horiz, -hit.normal);
                if (closing > 0f) horiz += hit.normal * closing * Mathf.Clamp01(1.5f - hit.distance / look);
            }
        }

        // --- vertical: its own (softer) track. Without lift input AutoHover settles it to a hover;
        // without AutoHover it sinks slowly.
        float desiredABody = hasLiftInput ? desiredVy : (S.AutoHover ? 0f : -1.5f);
        // Acceleration is 3.2 × the velocity error, clamped to −8..6 m/s², and lags 1.3 × longer
        // than the horizontal attitude.
        _vAccel = Mathf.Lerp(_vAccel, Mathf.Clamp((desiredABody - v.y) * 3.2f, -8f, 6f), 1f - Mathf.Exp(-dt / (response * 1.3f)));
        float turb = S.Turbulence * (0.25f + (S.WindEnabled ? S.WindStrength * 0.1f : 0f));
        // Perlin noise adds a small vertical jitter scaled by turbulence and wind strength.
        float upVel = v.y + _vAccel * dt
                      + (Mathf.PerlinNoise(_windPhase * 0.9f, 7.3f) - 0.5f) * turb * 0.6f * dt;
        float ground = GroundDistance();
        if (ground < S.GroundClearance && upVel < 0.5f && (S.AutoHover || hasLiftInput))
            upVel = Mathf.Max(upVel, (S.GroundClearance - ground) * 4f);
        // No climbing above Home.y + Rules.MaxAltitude.
        if (Go.transform.position.y > Home.y + Rules.MaxAltitude) upVel = Mathf.Min(upVel, 0f);

        Body.velocity = new Vector3(horiz.x, upVel, horiz.z);

        // Rotor speed reads as commanded: normalised to the accel needed vs gravity alone.
        float needed = Mathf.Sqrt(Mathf.Pow(9.81f + _vAccel, 2f) + _accel.sqrMagnitude);
        float effort = Mathf.Clamp01(0.5f + (needed / 9.81f - 1f) * 1.1f);
        Thrust = Mathf.Lerp(Thrust, effort, 1f - Mathf.Exp(-8f * dt));
    }

    /// <summary>
    /// Advances the phase on every call. The steady wind has a gust factor of 0.65–1.35, and
    /// turbulence adds up to ±Turbulence × (0.35 + …) per axis even with the wind off.
    /// </summary>
    private Vector3 WindVelocity(float dt)
    {
        _windPhase += dt;
        Vector3 wind = Vector3.zero;
        if (S.WindEnabled && S.WindStrength > 0f)
        {
            float gust = 0.65f + 0.7f * Mathf.PerlinNoise(_windPhase * 0.3f, 0.5f);
            wind = Quaternion.Euler(0f, S.WindDirection, 0f) * Vector3.forward * (S.WindStrength * gust);
        }
        float turb = S.Turbulence * (0.35f + (S.WindEnabled ? S.WindStrength * 0.25f : 0f));
        wind += new Vector3(Mathf.PerlinNoise(_windPhase * 0.8f, 1.7f) - 0.5f, 0f,
                            Mathf.PerlinNoise(3.1f, _windPhase * 0.8f) - 0.5f) * 2f * turb;
        return wind;
    }

    /// <summary>
    /// Used by the simple model. It has no turbulence, its gust factor is 0.7–1.3, and the phase
    /// advances only while wind is on.
    /// </summary>
    private Vector3 Wind(float dt)
    {
        if (!S.WindEnabled || S.WindStrength <= 0f) return Vector3.zero;
        _windPhase += dt;
        float gust = 0.7f + 0.6f * Mathf.PerlinNoise(_windPhase * 0.35f, 0.5f);
        return Quaternion.Euler(0f, S.WindDirection, 0f) * Vector3.forward * (S.WindStrength * gust);
    }

    /// <summary>
    /// Casts down up to 50 m, trimming a small offset scaled by S.DroneScale. It returns 50 when
    /// nothing is in range, which all callers treat as high above the ground.
    /// </summary>
    private float GroundDistance()
    {
        var p = Go.transform.position;
        if (Physics.Raycast(p, Vector3.down, out var hit, 50f, ~0, QueryTriggerInteraction.Ignore)
            && hit.rigidbody != Body)
            return hit.distance - 0.05f * S.DroneScale;
        // The ray may have hit the drone itself; retry a touch lower.
        if (Physics.Raycast(p + Vector3.down * 0.07f * S.DroneScale, Vector3.down, out hit,
                50f, ~0, QueryTriggerInteraction.Ignore))
            return hit.distance + 0.02f * S.DroneScale;
        return 50f;
    }

    /// <summary>
    /// Runs from FixedTick. With Rules.BatteryOn off, the battery is pinned at full and a dead
    /// drone revives.
    /// </summary>
    private void UpdateBattery(float dt, Vector3 playerHead)
    {
        if (!Rules.BatteryOn)
        {
            // Battery off: it never runs out
            Battery = 100f;
            if (Status == DroneStatus.BatteryDead) Status = DroneStatus.Flying;
            return;
        }

        // Uses PilotDistance as set by the last Tick. Recharging needs the pilot within
        // S.ReloadDistance and speed below 0.5 m/s.
        bool near = PilotDistance < S.ReloadDistance;
        float speed = Body.velocity.magnitude;

        if (S.RechargeNearPlayer && near && speed < 0.5f)
        {
            Battery = Mathf.Min(100f, Battery + S.RechargeRate * dt);
        }
        else if (MotorsOn)                        // a shot-down drone loses nothing
        {
            // At rest, a full charge lasts Rules.BatteryMinutes (at least 0.5). With 20 minutes
            // that is 0.083%/s; at full speed with SpeedDrain 0.5 it rises to 0.125%/s.
            float baseDrain = 100f / (Mathf.Max(0.5f, Rules.BatteryMinutes) * 60f);
            float boost = 1f + S.SpeedDrain * Mathf.Clamp01(speed / Mathf.Max(0.1f, S.MaxSpeed));
            Battery = Mathf.Max(0f, Battery - baseDrain * boost * dt);
        }

        // The motors restart only once the charge passes 5%, so they do not flicker at zero.
        if (Battery <= 0f && Status != DroneStatus.BatteryDead)
        {
            Status = DroneStatus.BatteryDead;
            Say("BATTERY EMPTY", 4f);
            DroneManager.Notify("Drone battery empty", "The drone is falling. Pick it up near you to recharge.");
        }
        else if (Status == DroneStatus.BatteryDead && Battery > 5f)
        {
            Status = DroneStatus.Flying;
            Say("MOTORS ON", 2.5f);
        }

        // A LowBatteryWarning of 0 or less disables the warning.
        if (Battery <= S.LowBatteryWarning && !_lowBatteryWarned && S.LowBatteryWarning > 0f)
        {
            _lowBatteryWarned = true;
            Say("LOW BATTERY", 4f);
            DroneInput.Rumble(0.6f, 0.4f);
        }
        if (Battery > S.LowBatteryWarning + 5f) _lowBatteryWarned = false;

        // Auto return triggers only from Flying, once per dip.
        if (S.AutoReturnBattery > 0f && Battery <= S.AutoReturnBattery && !_autoReturned
            && Status == DroneStatus.Flying)
        {
            _autoReturned = true;
            Status = DroneStatus.ReturningHome;
            Say("BATTERY LOW - RETURNING", 4f);
        }
        if (Battery > S.AutoReturnBattery + 5f) _autoReturned = false;
    }

    private void UpdateSignal(Vector3 playerHead)
    {
        // Measured from the head only, unlike PilotDistance.
        float dist = (Go.transform.position - playerHead).magnitude;
        float range = Rules.SignalRange;
        // With range 200: full signal to 170 m, 0.5 at 185 m, 0 at 200 m.
        SignalQuality = 1f - Mathf.Clamp01(Mathf.InverseLerp(range * 0.85f, range, dist));

        // Only a Flying drone reacts to leaving the range. Only the hovering SignalLost state
        // recovers here, once back inside 95% of the range.
        if (dist > range && Status == DroneStatus.Flying)
        {
            switch (S.SignalLoss.Value)
            {
                case SignalLossAction.ReturnHome: Status = DroneStatus.ReturningHome; Say("SIGNAL LOST - RETURNING", 4f); break;
                case SignalLossAction.Land:       Status = DroneStatus.Landing;       Say("SIGNAL LOST - LANDING", 4f); break;
                // Covers any SignalLoss value other than ReturnHome and Land.
                default:                          Status = DroneStatus.SignalLost;     Say("SIGNAL LOST - HOVERING", 4f); break;
            }
        }
        else if (Status == DroneStatus.SignalLost && dist < range * 0.95f)
        {
            Status = DroneStatus.Flying;
            Say("SIGNAL BACK", 2.5f);
        }
    }

    // ----------------------------------------------------------------- update
    /// <summary>Visuals, payload, camera and vitals for this drone, every frame. Payload and support
    /// actions only run while <paramref name="controlled"/> and the motors and signal are up.</summary>
    public void Tick(float dt, in DroneInputState input, bool controlled, Vector3 playerHead)
    {
        if (Go == null) return;

        // Also read by UpdateBattery, AutoReload and ReloadStatus.
        PilotDistance = NearestPilotPart(playerHead);
        // Runs even without control or signal.
        AutoReload(dt, playerHead);

        if (Message != null && Time.time > _messageUntil) Message = null;

        // Order matters: the collider is resized, the camera moves to the new mount, and the pills
        // are rebuilt under the new payload mount.
        if (Model.NeedsRebuild)
        {
            Model.Build(Go.transform);
            ApplyModelShape();
            Camera.SetMount(Model.CameraMount);
            RefreshPayloadVisuals();
        }
        // Live rescale better than rebuilding
        Go.transform.localScale = Vector3.one * S.DroneScale;

        // Without control, motors or signal, the payload and support actions are skipped and any
        // unfinished salvo is cancelled.
        bool pilot = controlled && MotorsOn && Status != DroneStatus.SignalLost;
        if (pilot)
        {
            HandlePayload(in input, playerHead);
            HandleSupport(in input);
        }
        else _salvoLeft = 0;

        UpdateVisuals(dt);
        UpdateAudio();

        // Smoke is heavier while downed (12 vs 4), and _smokeAcc carries the remainder between
        // frames by ref.
        if (Damaged && S.DamageSmoke)
            FX.Explosion.TrailSmoke(Go.transform.position, Body.velocity, Downed ? 12f : 4f, dt,
                ref _smokeAcc, Downed);

        var flatRot = Quaternion.Euler(0f, Go.transform.eulerAngles.y, 0f);
        // Camera control is allowed only while the signal holds. The camera gets the tilted model
        // root rotation when it exists, otherwise the yaw-only rotation.
        Camera.Update(dt, in input, controlled && Status != DroneStatus.SignalLost,
            Model.Root != null ? Model.Root.rotation : flatRot, flatRot);

        // The model's gimbal head follows the camera gimbal
        if (Model.GimbalVisual != null && Camera.Gimbal != null)
            Model.GimbalVisual.rotation = Camera.Gimbal.rotation;
    }

    private void HandlePayload(in DroneInputState input, Vector3 playerHead)
    {
        var av = Grenades.Available();
        // Resets the index if the available list has shrunk.
        if (SelectedIndex >= av.Count) SelectedIndex = 0;
        if (input.CyclePressed || input.CycleBackPressed)
        {
            int step = input.CyclePressed ? 1 : -1;
            // Wraps both ways; adding av.Count keeps the sum non-negative, so stepping back from 0
            // reaches Count − 1.
            SelectedIndex = (SelectedIndex + step + av.Count) % av.Count;
            Say("SELECTED: " + Grenades.Label(Selected), 1.5f);
        }

        if (input.LoadPressed) TryReload(Selected, playerHead, fromButton: true);

        if (input.DropModePressed)
        {
            // Cycles through the three modes by their integer values.
            S.DropModeSetting.Value = (DropMode)(((int)S.DropModeSetting.Value + 1) % 3);
            Say("DROP MODE: " + S.DropModeSetting.Value.ToString().ToUpperInvariant(), 1.5f);
        }

        // A new drop needs the cooldown to have expired and no salvo still pending.
        if (input.DropPressed && _dropCooldown <= 0f && _salvoLeft <= 0)
        {
            if (!Rules.Infinite && Loaded.Count == 0) { Say("NO GRENADES LOADED", 1.5f); return; }
            int count = S.DropModeSetting.Value switch
            {
                DropMode.Pair => 2,
                DropMode.Salvo => Rules.Infinite ? Rules.Capacity : Loaded.Count,
                _ => 1,
            };
            if (!Rules.Infinite) count = Mathf.Min(count, Loaded.Count);
            // The first grenade goes now and the rest follow one per S.SalvoInterval. A Salvo with
            // 4 loaded drops one now and sets _salvoLeft to 3.
            DropOne();
            _salvoLeft = count - 1;
            _salvoTimer = S.SalvoInterval;
            _dropCooldown = Rules.DropCooldown;
        }

        // Salvo / pair release
        if (_salvoLeft > 0)
        {
            // Counted with the frame delta, since this runs from Tick.
            _salvoTimer -= Time.deltaTime;
            if (_salvoTimer <= 0f)
            {
                _salvoLeft--;
                _salvoTimer = S.SalvoInterval;
                // Stops the salvo if the magazine ran out in the meantime.
                if (Rules.Infinite || Loaded.Count > 0) DropOne();
                else _salvoLeft = 0;
            }
        }
    }

    /// <summary>
    /// Drops the front of Loaded. With infinite grenades it uses the selected kind and consumes
    /// nothing.
    /// </summary>
    private void DropOne()
    {
        GrenadeKind kind;
        if (Rules.Infinite)
        {
            kind = Selected;
        }
        else if (Loaded.Count > 0)
        {
            kind = Loaded[0];
            Loaded.RemoveAt(0);
            RefreshPayloadVisuals();
        }
        else return;

        var origin = Model.PayloadMount != null ? Model.PayloadMount.position
                                                : Go.transform.position + Vector3.down * 0.08f;
        var inherit = S.InheritVelocity ? Body.velocity : Vector3.zero;
        // Matches the drone's heading and pitches 90°, so the grenade's forward axis points
        // straight down.
        var tilt = Quaternion.Euler(0f, Go.transform.eulerAngles.y, 0f) * Quaternion.Euler(90f, 0f, 0f);
        var release = origin + Vector3.down * 0.13f * S.DroneScale;   // clear of the body
        // Spawns the grenade locally and passes the same kind, position, rotation and velocity to
        // MavicNet.SendDrop.
        Grenades.Drop(kind, release, tilt, inherit, Collider);
        MavicNet.SendDrop(kind, release, tilt, inherit);

        Say("DROPPED " + Grenades.Label(kind), 1.2f);
        DroneInput.Rumble(0.5f, 0.12f);
    }

    private void HandleSupport(in DroneInputState input)
    {
        if (input.LasePressed) Lase();
        if (input.RecenterPressed) { Camera.Recenter(); Say("VIEW RECENTERED", 1.2f); }
        if (input.PreviewPressed) FX.Explosion.Preview();
        if (input.ThermalPressed)
        {
            // Returns early, which is harmless because the thermal toggle is the last action.
            if (!Rules.ThermalAllowed) { Say("THERMAL IS OFF (HOST)", 2f); return; }
            S.Thermal.Value = !S.Thermal.Value;
            Say(S.Thermal.Value ? "IR: WHITE HOT" : "IR OFF", 1.5f);
        }
    }

    // ----------------------------------------------------------------- payload
    /// <summary>Top up the whole payload with the selected type. With limited reloads this goes
    /// through the reload allowance; otherwise it simply fills the magazine.</summary>
    public void LoadFull()
    {
        // Under limited rules this goes through TryReload, which may refuse. Otherwise it clears
        // any mixed load and refills without a distance check.
        if (Rules.Limited) { TryReload(Selected, DroneManager.HeadPosition, fromButton: false); return; }
        Loaded.Clear();
        for (int i = 0; i < Rules.Capacity; i++) Loaded.Add(Selected);
        _loadedOnce = true;
        RefreshPayloadVisuals();
    }

    /// <summary>One reload: fill the magazine with <paramref name="kind"/>. The first load is free, then each costs one reload.</summary>
    private void TryReload(GrenadeKind kind, Vector3 playerHead, bool fromButton)
    {
        int cap = Rules.Capacity;
        // The checks run in order, and the first failure shows its message and stops.
        if (Rules.Infinite) { Say("INFINITE GRENADES ON", 1.5f); return; }
        if (Loaded.Count >= cap) { Say("PAYLOAD FULL", 1.5f); return; }
        if (_loadedOnce && !Rules.ReloadAllowed) { Say("RELOADING IS OFF (HOST)", 2f); return; }
        float dist = NearestPilotPart(playerHead);
        if (Rules.ReloadNeedsPilot && dist > S.ReloadDistance)
        { Say($"FLY WITHIN {S.ReloadDistance.Value:0} M OF YOU TO RELOAD ({dist:0} M)", 2f); return; }
        // A reload is spent when limits apply and either this drone has loaded before or the free
        // load is gone. After a StartLoaded spawn, the first top-up spends one.
        bool spend = Rules.Limited && (_loadedOnce || Rules.FreeLoadUsed);
        if (spend && Rules.ReloadsLeft <= 0)
        { Say("NO RELOADS LEFT", 2f); return; }
        int added = 0;
        if (spend) Rules.ReloadsUsed++;
        else if (Rules.Limited) Rules.FreeLoadUsed = true;   // first deployment, without SingleOnSpawn
        // Fills only the empty slots, so grenades of another kind stay in front and drop first.
        while (Loaded.Count < cap) { Loaded.Add(kind); added++; }
        _loadedOnce = true;
        RefreshPayloadVisuals();
        // The count is hidden when ReloadsLeft is int.MaxValue.
        string left = Rules.Limited && Rules.ReloadsLeft < int.MaxValue ? $" - {Rules.ReloadsLeft} RELOADS LEFT" : "";
        Say($"LOADED {added}x {Grenades.Label(kind)}{left}", 2f);
        if (fromButton) DroneInput.Rumble(0.3f, 0.1f);
    }

    /// <summary>AutoReload: once the drone has stayed near the pilot and slow enough for half a
    /// second, top up in place.</summary>
    private void AutoReload(float dt, Vector3 playerHead)
    {
        // Resets the dwell timer whenever auto reload does not apply.
        if (!S.AutoReload || Rules.Infinite || Downed || Body == null) { _nearFor = 0f; return; }
        // Allows speeds up to 4 m/s, far looser than the 0.5 m/s that recharging needs.
        bool near = PilotDistance <= S.ReloadDistance && Body.velocity.magnitude < 4f;
        if (!near) { _nearFor = 0f; _autoTold = false; return; }
        bool topUp = Loaded.Count < Rules.Capacity;
        if (!topUp) { _nearFor = 0f; return; }
        // _autoTold makes each refusal speak once per approach; leaving the area resets it.
        if (_loadedOnce && !Rules.ReloadAllowed)
        { if (!_autoTold) { _autoTold = true; Say("RELOADING IS OFF (HOST)", 2f); } return; }
        if (Rules.Limited && (_loadedOnce || Rules.FreeLoadUsed) && Rules.ReloadsLeft <= 0)
        { if (!_autoTold) { _autoTold = true; Say("NO RELOADS LEFT", 2f); } return; }
        _nearFor += dt;
        // After 0.5 s near the pilot it tries, then resets the timer, so a refused attempt retries
        // every half second.
        if (_nearFor < 0.5f) return;
        _nearFor = 0f;
        TryReload(Selected, playerHead, fromButton: false);
    }

    /// <summary>
    /// Takes the nearest of the head, chest and both hands. Exceptions from the BoneLib player
    /// lookups are swallowed, leaving the head distance; with no drone it returns 999.
    /// </summary>
    private float NearestPilotPart(Vector3 playerHead)
    {
        if (Go == null) return 999f;
        var dronePos = Go.transform.position;
        float near = (dronePos - playerHead).magnitude;
        try
        {
            var chest = global::BoneLib.Player.Chest;
            if (chest != null) near = Mathf.Min(near, (dronePos - chest.position).magnitude);
            var leftHand = global::BoneLib.Player.LeftHand;
            if (leftHand != null) near = Mathf.Min(near, (dronePos - leftHand.transform.position).magnitude);
            var rightHand = global::BoneLib.Player.RightHand;
            if (rightHand != null) near = Mathf.Min(near, (dronePos - rightHand.transform.position).magnitude);
        }
        catch { }
        return near;
    }

    /// <summary>One line for the reload prompt: which button to press and the reload allowance.</summary>
    public string ReloadStatus(out bool warn)
    {
        // Returns null with infinite grenades. When full it returns just the reload count, or
        // null. warn is true for a line that says why a reload is blocked.
        warn = false;
        if (Rules.Infinite) return null;
        string left = Rules.Limited && Rules.ReloadsLeft < int.MaxValue ? $"RELOADS {Rules.ReloadsLeft}" : null;
        if (Loaded.Count >= Rules.Capacity) return left;
        warn = true;
        if (_loadedOnce && !Rules.ReloadAllowed) return "RELOADING OFF (HOST)";
        if (Rules.Limited && (_loadedOnce || Rules.FreeLoadUsed) && Rules.ReloadsLeft <= 0) return "NO RELOADS LEFT";
        if (Rules.ReloadNeedsPilot && PilotDistance > S.ReloadDistance)
            return $"RELOAD: FLY WITHIN {S.ReloadDistance.Value:0} M ({PilotDistance:0} M)" + (left != null ? "  " + left : "");
        warn = false;
        // The button name follows the active input device.
        bool gamepad = DroneInput.ActiveDevice == "Gamepad";
        return "RELOAD: " + (gamepad ? "TRIANGLE" : "L-TRIGGER") + (S.AutoReload ? " (OR JUST WAIT)" : "") + (left != null ? "  " + left : "");
    }

    public void ReturnHome()
    {
        // Ignored while the motors are off.
        if (!MotorsOn) return;
        Status = DroneStatus.ReturningHome;
        Say("RETURNING HOME", 2f);
    }

    public void Land()
    {
        // Ignored while the motors are off.
        if (!MotorsOn) return;
        Status = DroneStatus.Landing;
        Say("LANDING", 2f);
    }

    /// <summary>Small visible pill under the payload mount per loaded grenade: one row up to 6, else two rows.</summary>
    public void RefreshPayloadVisuals()
    {
        // Old pills are destroyed before new ones are made, and Loaded is trimmed to capacity.
        foreach (var v in _payloadVisuals) if (v != null) UnityEngine.Object.Destroy(v);
        _payloadVisuals.Clear();
        while (Loaded.Count > Rules.Capacity) Loaded.RemoveAt(Loaded.Count - 1);
        if (!S.ShowPayload || Model.PayloadMount == null) return;

        int n = Loaded.Count;
        // With n = 8: 4 and 4. With n = 7: 4 and 3. With n = 5: a single row of 5.
        int perRow = n > 6 ? (n + 1) / 2 : n;
        for (int i = 0; i < n; i++)
        {
            int row = i / Mathf.Max(1, perRow);
            int col = i % Mathf.Max(1, perRow);
            // Each row is centred; the second row sits behind the first
            int rowCount = row == 0 ? Mathf.Min(perRow, n) : n - perRow;
            var pill = Grenades.CreateVisual(Loaded[i], Model.PayloadMount);
            pill.name = "Payload" + i;
            // Centred at 0.045 spacing. A row of 4 sits at −0.0675, −0.0225, 0.0225 and 0.0675.
            float along = (col - (rowCount - 1) * 0.5f) * 0.045f;
            pill.transform.localPosition = new Vector3(along, -0.11f, row == 0 ? 0f : -0.05f);
            pill.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);   // lie along the body axis
            _payloadVisuals.Add(pill);
        }
    }

    // ------------------------------------------------------------------ visuals
    private Vector3 _tiltEuler;

    private void UpdateVisuals(float dt)
    {
        if (Model.Root == null) return;

        Vector3 targetTilt;
        if (S.RealisticFlight)
        {
            // Acceleration is turned into the yaw frame. Forward acceleration pitches by
            // atan(a/g), so 5 m/s² gives about 27°, and sideways acceleration rolls the opposite
            // way.
            Vector3 bodyAccel = Quaternion.Inverse(Quaternion.Euler(0f, _yaw, 0f)) * _accel;
            // Turbulence shakes the attitude a little on top of the real tilt
            float shake = S.Turbulence * 1.6f;
            // With the motors off, the realistic model keeps the last tilt while the simple one
            // eases back to level.
            targetTilt = MotorsOn ? new Vector3(
                Mathf.Atan2(bodyAccel.z, 9.81f) * Mathf.Rad2Deg + (Mathf.PerlinNoise(Time.time * 1.7f, 2.2f) - 0.5f) * shake,
                0f,
                -Mathf.Atan2(bodyAccel.x, 9.81f) * Mathf.Rad2Deg + (Mathf.PerlinNoise(4.4f, Time.time * 1.9f) - 0.5f) * shake) : _tiltEuler;
        }
        else
        {
            var localVel = Quaternion.Inverse(Go.transform.rotation) * Body.velocity;
            float maxV = Mathf.Max(0.1f, S.MaxSpeed);
            // Tilt is proportional to local velocity as a fraction of S.MaxSpeed, up to
            // S.TiltVisual.
            targetTilt = MotorsOn ? new Vector3(Mathf.Clamp(localVel.z / maxV, -1f, 1f) * S.TiltVisual,
                0f, -Mathf.Clamp(localVel.x / maxV, -1f, 1f) * S.TiltVisual) : Vector3.zero;
        }
        // Eased at rate 6 per second so the attitude never snaps.
        _tiltEuler = Vector3.Lerp(_tiltEuler, targetTilt, 1f - Mathf.Exp(-6f * dt));
        Model.Root.localRotation = Quaternion.Euler(_tiltEuler);

        // Spins at 1800 to 4200 degrees per second by Thrust, times S.RotorSpeed.
        float visualSpin = MotorsOn ? (1800f + 2400f * Thrust) * S.RotorSpeed : 0f;
        for (int i = 0; i < Model.Rotors.Count; i++)
        {
            // Missing direction entries default to 1.
            float dir = i < Model.RotorDirs.Count ? Model.RotorDirs[i] : 1f;
            // each rotor spins in its own direction, like the counter-rotating pairs on the real thing
            Model.Rotors[i].Rotate(0f, visualSpin * dt * dir, 0f, Space.Self);
        }

        // Blinking nav lights while the motors run
        if (S.NavLights && MotorsOn)
        {
            // Blinks with a 50% duty cycle: full brightness for half the period, 0.05 for the
            // rest.
            float phase = Mathf.Repeat(Time.time * S.NavBlinkRate, 1f);
            float pulse = phase < 0.5f ? 1f : 0.05f;
            Model.SetLights(true, pulse);
        }
        else Model.SetLights(false, 0f);
    }

    /// <summary>
    /// Dwell time near the pilot for AutoReload.
    /// </summary>
    private float _nearFor;
    /// <summary>
    /// Whether AutoReload has already shown its refusal this approach.
    /// </summary>
    private bool _autoTold;
    private float _smokeAcc;
    /// <summary>
    /// Drops still owed after the first of a pair or salvo, and the time until the next one.
    /// </summary>
    private int _salvoLeft;
    private float _salvoTimer;

    private void UpdateAudio()
    {
        // Receives zero thrust once the motors stop.
        if (_motor != null)
            MotorSound.Apply(_motor, _lowpass, Go.transform.position, MotorsOn ? Thrust : 0f, loop: true);
    }

    public void Destroy()
    {
        // The camera and model go first, then the pills, then the root. Nulling Go makes every
        // tick return early.
        Camera.Destroy();
        Model.Destroy();
        foreach (var v in _payloadVisuals) if (v != null) UnityEngine.Object.Destroy(v);
        _payloadVisuals.Clear();
        if (Go != null) UnityEngine.Object.Destroy(Go);
        Go = null;
    }
}
