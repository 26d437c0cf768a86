// Stand-in for the game's test level: flat ground, a wall, the player rig (head, chest, hands,
// controllers, health, locomotion), two NPCs with health, a destructible prop and a gun in the
// player's right hand.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Game
{
    public sealed class Level
    {
        public const float WalkSpeed = 3f, TurnSpeed = 120f, JumpSpeed = 4f;
        static bool _shadersMade;

        readonly List<GameObject> _roots = new List<GameObject>();
        public GameObject Rig { get; }
        public Transform Head { get; }
        public Camera Eye { get; }
        public Gun Gun { get; }
        public List<AIBrain> Npcs { get; } = new List<AIBrain>();
        public ObjectDestructible Prop { get; }
        float _yaw, _pitch, _vy;
        bool _jumpHeld;

        public Level()
        {
            if (!_shadersMade)
            {
                // The shaders and the font the game ships.
                foreach (var s in new[] { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Unlit", "UI/Default", "Sprites/Default", "SLZ/LitMAS/LitMAS Opaque" })
                    Shader.Register(s);
                new Il2CppTMPro.TMP_FontAsset { name = "Roboto-Bold SDF" };
                _shadersMade = true;
            }
            RenderSettings.ambientLight = new Color(0.8f, 0.8f, 0.8f);

            Box("Ground", new Vector3(0, -0.5f, 0), new Vector3(400, 1, 400));
            Box("Wall", new Vector3(0, 2f, 20f), new Vector3(12, 4, 0.5f));

            Rig = Root("PlayerRig", Vector3.zero);
            var rm = Rig.AddComponent<RigManager>();
            rm.health = Rig.AddComponent<Health>();
            rm.controllerRig = Rig.AddComponent<ControllerRig>();
            var body = Rig.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0, 0.9f, 0); body.height = 1.8f; body.radius = 0.25f;
            Head = Child(Rig, "Head", new Vector3(0, 1.7f, 0)).transform;
            Head.gameObject.tag = "MainCamera";
            Eye = Head.gameObject.AddComponent<Camera>();
            Eye.stereoEnabled = true;
            var chest = Child(Rig, "Chest", new Vector3(0, 1.35f, 0)).transform;
            Hand left = HandAt("LeftHand", new Vector3(-0.25f, 1.1f, 0.3f), rm), right = HandAt("RightHand", new Vector3(0.25f, 1.1f, 0.3f), rm);
            Player.RigManager = rm; Player.Head = Head; Player.Chest = chest; Player.LeftHand = left; Player.RightHand = right;
            Player.LeftController = Child(left.gameObject, "LeftController", Vector3.zero).AddComponent<BaseController>();
            Player.RightController = Child(right.gameObject, "RightController", Vector3.zero).AddComponent<BaseController>();

            var gunGo = Child(right.gameObject, "Gun", new Vector3(0, 0.02f, 0.1f));
            gunGo.AddComponent<BoxCollider>().size = new Vector3(0.04f, 0.12f, 0.2f);
            Gun = gunGo.AddComponent<Gun>();
            Gun.firePointTransform = Child(gunGo, "FirePoint", new Vector3(0, 0.04f, 0.12f)).transform;
            Gun.triggerGrip = gunGo.AddComponent<Grip>();
            Gun.triggerGrip.attachedHands.Add(right);

            Npc("NPC Ford", new Vector3(3f, 0f, 10f));
            Npc("NPC Omni Turret", new Vector3(-4f, 0f, 14f));

            var prop = Box("Crate (destructible)", new Vector3(2f, 0.5f, 6f), Vector3.one);
            Prop = prop.AddComponent<ObjectDestructible>();

            // A barcode spawns a small crate with a body (the game's warehouse has them all).
            HelperMethods.CrateFactory = code =>
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "Crate " + code;
                go.transform.localScale = Vector3.one * 0.1f;
                go.AddComponent<Rigidbody>().mass = 0.5f;
                _roots.Add(go);
                return go;
            };
        }

        GameObject Root(string name, Vector3 pos)
        {
            var go = new GameObject(name);
            go.transform.position = pos;
            _roots.Add(go);
            return go;
        }

        static GameObject Child(GameObject parent, string name, Vector3 local)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = local;
            return go;
        }

        GameObject Box(string name, Vector3 pos, Vector3 size)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.position = pos;
            go.transform.localScale = size;
            _roots.Add(go);
            return go;
        }

        Hand HandAt(string name, Vector3 local, RigManager rm)
        {
            var h = Child(Rig, name, local).AddComponent<Hand>();
            h.manager = rm;
            h.gameObject.AddComponent<MeshRenderer>();          // the avatar's hand
            return h;
        }

        void Npc(string name, Vector3 pos)
        {
            var go = Root(name, pos);
            var col = go.AddComponent<CapsuleCollider>();
            col.center = new Vector3(0, 0.9f, 0); col.height = 1.8f; col.radius = 0.3f;
            var brain = go.AddComponent<AIBrain>();
            brain.behaviour = go.AddComponent<BehaviourBaseNav>();
            go.AddComponent<MeshRenderer>();
            Npcs.Add(brain);
        }

        public void Destroy()
        {
            foreach (var go in _roots) UnityEngine.Object.Destroy(go);
            _roots.Clear();
            Player.RigManager = null; Player.Head = null; Player.Chest = null; Player.LeftHand = null; Player.RightHand = null;
            Player.LeftController = null; Player.RightController = null;
        }

        // ---------------------------------------------------------------- the player's hands

        /// <summary>Holds VR controller input: lx ly rx ry (sticks), lt rt (triggers), lg rg (grips), a b x y, l3 r3 (stick clicks), menu.</summary>
        public void SetVr(IEnumerable<string> pairs, TextWriter output)
        {
            BaseController l = Player.LeftController, r = Player.RightController;
            foreach (var pair in pairs)
            {
                var kv = pair.Split('=');
                float v = kv.Length == 2 ? float.Parse(kv[1], CultureInfo.InvariantCulture) : 1f;
                bool on = v > 0.5f;
                switch (kv[0].ToLowerInvariant())
                {
                    case "lx": l.thumbstickAxis = new Vector2(v, l.thumbstickAxis.y); break;
                    case "ly": l.thumbstickAxis = new Vector2(l.thumbstickAxis.x, v); break;
                    case "rx": r.thumbstickAxis = new Vector2(v, r.thumbstickAxis.y); break;
                    case "ry": r.thumbstickAxis = new Vector2(r.thumbstickAxis.x, v); break;
                    case "lt": l.triggerAxis = v; break;
                    case "rt": r.triggerAxis = v; break;
                    case "lg": l.gripAxis = v; break;
                    case "rg": r.gripAxis = v; break;
                    case "a": r.aButton = on; break;
                    case "b": r.bButton = on; break;
                    case "x": l.aButton = on; break;
                    case "y": l.bButton = on; break;
                    case "l3": l.thumbstickDown = on; break;
                    case "r3": r.thumbstickDown = on; break;
                    case "menu": l.menuButton = on; break;
                    case "none": l.thumbstickAxis = r.thumbstickAxis = Vector2.zero; l.triggerAxis = r.triggerAxis = l.gripAxis = r.gripAxis = 0;
                        l.aButton = l.bButton = r.aButton = r.bButton = l.thumbstickDown = r.thumbstickDown = l.menuButton = false; break;
                    default: output.WriteLine("Unknown VR input " + kv[0]); break;
                }
            }
        }

        /// <summary>The last haptic pulse the right controller was asked for (strength, seconds).</summary>
        public (float, float) Rumble => Player.RightController.LastHaptic;

        /// <summary>Turns the head to a yaw and pitch (degrees) on the rig.</summary>
        public void Look(float yaw, float pitch)
        {
            _yaw = yaw; _pitch = pitch;
            Head.localRotation = Quaternion.Euler(_pitch, _yaw, 0f);
        }

        /// <summary>Steps the player by x and z metres.</summary>
        public void Walk(float x, float z) => Rig.transform.position += new Vector3(x, 0f, z);

        /// <summary>Pulls the trigger of the held gun, pointed where the player looks.</summary>
        public void Fire()
        {
            // Only BoneLib's pre-fire hook is raised; no projectile is cast and nothing takes
            // damage, unlike a gun firing in the game.
            Gun.firePointTransform.rotation = Head.rotation;
            Gun.firePointTransform.position = Head.position + Head.forward * 0.3f;
            Hooking.RaisePreFireGun(Gun);
        }

        /// <summary>The game's own locomotion: the left stick walks, right A jumps, the right stick turns, each unless the rig has it off.</summary>
        public void Locomotion(float dt)
        {
            var rig = Player.RigManager?.controllerRig;
            if (rig == null || Player.LeftController == null) return;
            Transform t = Rig.transform;
            Vector2 walk = Player.LeftController.thumbstickAxis, turn = Player.RightController.thumbstickAxis;
            if (rig.turnEnabled && Mathf.Abs(turn.x) > 0.2f) t.Rotate(0f, turn.x * TurnSpeed * dt, 0f);
            if (rig.movementEnabled && walk.magnitude > 0.2f)
            {
                Vector3 fwd = Vector3.ProjectOnPlane(Head.forward, Vector3.up).normalized, right = Vector3.Cross(Vector3.up, fwd);
                t.position += (fwd * walk.y + right * walk.x) * WalkSpeed * dt;
            }
            bool jump = Player.RightController.aButton;
            if (rig.jumpEnabled && jump && !_jumpHeld && t.position.y <= 0.001f) _vy = JumpSpeed;
            _jumpHeld = jump;
            if (t.position.y > 0f || _vy > 0f)
            {
                _vy += Physics.gravity.y * dt;
                t.position += new Vector3(0f, _vy * dt, 0f);
                if (t.position.y < 0f) { t.position = new Vector3(t.position.x, 0f, t.position.z); _vy = 0f; }
            }
        }

        /// <summary>Lists the level's objects at the top of the hierarchy, with the health of the player, the NPCs and the prop.</summary>
        public void Print(TextWriter o)
        {
            var all = UnityEngine.Object.FindObjectsOfType<Transform>().Concat(HostLoop.Inactive()).Distinct().Where(t => t.parent == null && t.gameObject).ToList();
            foreach (var t in all)
            {
                var p = t.position;
                o.WriteLine($"{t.gameObject.name} at ({p.x:0.00}, {p.y:0.00}, {p.z:0.00}){(t.gameObject.activeSelf ? "" : " (inactive)")}");
            }
            var h = Player.RigManager?.health;
            if (h != null) o.WriteLine($"player health {h.curr_Health:0.#}/{h.max_Health:0.#}");
            foreach (var n in Npcs) o.WriteLine($"{n.gameObject.name} health {n.behaviour.health.cur_hp:0.#}/{n.behaviour.health.maxHitPoints:0.#}");
            if (Prop) o.WriteLine($"{Prop.gameObject.name} health {Prop._health:0.#}/{Prop.maxHealth:0.#}{(Prop._isDead ? " (destroyed)" : "")}");
        }
        /// <summary>One object's hierarchy: each part with position, scale, and its material's colour where it has one.</summary>
        public void PrintTree(TextWriter o, string name)
        {
            var root = UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.parent == null && t.gameObject.name == name);
            if (root == null) { o.WriteLine("No object " + name); return; }
            void Walk(Transform t, string indent)
            {
                Vector3 p = t.position, sc = t.lossyScale;
                var r = t.gameObject.GetComponent<Renderer>();
                var light = t.gameObject.GetComponent<Light>();
                string look = r?.sharedMaterial != null ? $" color {r.sharedMaterial.color}" : "";
                if (light != null) look += $" light {(light.enabled ? "on" : "off")} {light.color}";
                o.WriteLine($"{indent}{t.gameObject.name} at ({p.x:0.00}, {p.y:0.00}, {p.z:0.00}) scale {sc.x:0.##}{look}{(t.gameObject.activeSelf ? "" : " (inactive)")}");
                foreach (Transform c in t) Walk(c, indent + "  ");
            }
            Walk(root, "");
        }
    }
}
