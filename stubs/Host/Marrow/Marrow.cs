// Stand-in for the game's Marrow SDK: the player rig and its health, hands and controllers,
// guns, NPC brains with health, destructible props, attacks, and the camera shading override.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Health : MonoBehaviour
    {
        public float max_Health { get; set; } = 100f;
        public float curr_Health { get; set; } = 100f;
        public void TAKEDAMAGE(float damage) { curr_Health = Math.Max(0f, curr_Health - damage); }
    }

    public class RigManager : MonoBehaviour
    {
        public Health health { get; set; }
        public ControllerRig controllerRig { get; set; }
    }

    /// <summary>The rig's locomotion: the left stick walks and jumps, the right stick turns, each while enabled.</summary>
    public class ControllerRig : MonoBehaviour
    {
        public bool movementEnabled { get; set; } = true;
        public bool jumpEnabled { get; set; } = true;
        public bool turnEnabled { get; set; } = true;
    }

    public class Hand : MonoBehaviour
    {
        public RigManager manager { get; set; }
    }

    /// <summary>A VR controller's state as the rig reads it.</summary>
    public class BaseController : MonoBehaviour
    {
        public Vector2 thumbstickAxis { get; set; }
        public float triggerAxis { get; set; }
        public float gripAxis { get; set; }
        public bool aButton { get; set; }
        public bool bButton { get; set; }
        public bool thumbstickDown { get; set; }
        public bool menuButton { get; set; }
        public Vector2 GetThumbStickAxis() => thumbstickAxis;
        public float GetPrimaryInteractionButtonAxis() => triggerAxis;
        public float GetSecondaryInteractionButtonAxis() => gripAxis;
        public bool GetAButton() => aButton;
        public bool GetBButton() => bButton;
        public bool GetThumbStickDown() => thumbstickDown;
        /// <summary>The last haptic pulse asked for (strength, seconds).</summary>
        public (float Amplitude, float Duration) LastHaptic { get; private set; }
        /// <summary>
        /// Only records the pulse in LastHaptic; no vibration reaches any device, unlike a real
        /// controller's haptic call.
        /// </summary>
        public void HapticAction(float amplitude, float duration) => LastHaptic = (amplitude, duration);
    }

    public class Grip : MonoBehaviour
    {
        public List<Hand> attachedHands { get; } = new List<Hand>();
    }

    public class Gun : MonoBehaviour
    {
        public Transform firePointTransform { get; set; }
        public Grip triggerGrip { get; set; }
    }

    public class ObjectDestructible : MonoBehaviour
    {
        public float maxHealth { get; set; } = 50f;
        public float _health { get; set; } = 50f;
        public bool _isDead { get; private set; }
        public void TakeDamage(Vector3 normal, float damage, bool crit, Data.AttackType type)
        {
            if (_isDead) return;
            _health -= damage;
            if (_health <= 0f) { _health = 0f; _isDead = true; }
        }
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    [Flags] public enum AttackType { None = 0, Piercing = 1, Blunt = 2, Fire = 8, Explosive = 64 }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack : Il2CppSystem.Object
    {
        public float damage { get; set; }
        public Vector3 normal { get; set; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
        public Data.AttackType attackType { get; set; }
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class SubBehaviourHealth : Il2CppSystem.Object
    {
        public float maxHitPoints { get; set; } = 100f;
        public float cur_hp { get; set; } = 100f;
        public void TakeDamage(int muscle, Combat.Attack attack) { if (attack != null) cur_hp = Math.Max(0f, cur_hp - attack.damage); }
    }

    public class BehaviourBaseNav : MonoBehaviour
    {
        public SubBehaviourHealth health { get; set; } = new SubBehaviourHealth();
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
        public PuppetMasta.BehaviourBaseNav behaviour { get; set; }
    }
}

namespace Il2CppSLZ.Graphics2.VRS
{
    public struct VRSRadii
    {
        public float RDMInnerRadius, RDMOuterRadius, VRSInnerElipseMajorRadius, VRSInnerElipseMinorRadius, VRSOuterElipseMajorRadius, VRSOuterElipseMinorRadius;
    }

    public class CameraVRSOverride : MonoBehaviour
    {
        public VRSRadii radii { get; set; }
    }
}
