// Stand-in for BONELAB with MelonLoader: finds the mod by its [assembly: MelonInfo], creates it,
// calls its hooks, holds a small test level, runs the frame loop on simulated time and carries
// out the player's commands, printing what the game would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace Game
{
    public sealed class GameHost
    {
        public const float FrameTime = 1f / 60f;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        readonly TextWriter _out;
        readonly string _name;
        MelonMod _mod;
        float _fixedAcc;
        public bool Quit { get; private set; }
        public Level Level { get; private set; }

        public GameHost(TextWriter output, string gameDir, string playerName)
        {
            _out = output;
            _name = playerName;
            MelonLoader.Utils.MelonEnvironment.GameRootDirectory = gameDir;
            MelonLogger.Out = output;
        }

        /// <summary>What MelonLoader and the game do at start: load Fusion and the mod, initialise it, load the level.</summary>
        public void Start()
        {
            Directory.CreateDirectory(MelonLoader.Utils.MelonEnvironment.UserDataDirectory);
            // Fusion is a mod of its own that MelonLoader loads before this one.
            Assembly.Load("LabFusion");
            LabFusion.Lobby.LocalName = _name;
            Notifier.Sent += n => _out.WriteLine($"[popup] {n.Title}: {n.Message}");
            Application.UrlOpened += url => _out.WriteLine("[url] " + url);
            // The menu shows whichever page opens, by the player or by the mod.
            Menu.OnPageOpened += _ => PrintMenu();

            var asm = Assembly.Load("MavicDrone");
            var info = asm.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException("The mod has no MelonInfo attribute.");
            _out.WriteLine($"[MelonLoader] Loading {info.Name} v{info.Version} by {info.Author}");
            _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            _mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            // Only OnInitializeMelon is called here; MelonLoader also calls OnEarlyInitializeMelon
            // before it and OnLateInitializeMelon after, and this host never raises scene hooks
            // such as OnSceneWasLoaded.
            _mod.OnInitializeMelon();
            LoadLevel();
        }

        public void LoadLevel()
        {
            Level = new Level();
            Hooking.RaiseLevelLoaded(new LevelInfo { title = "Test Level", barcode = "Game.Level.Test" });
        }

        public void UnloadLevel()
        {
            Hooking.RaiseLevelUnloaded();
            Level?.Destroy();
            Level = null;
        }

        /// <summary>One frame: fixed steps with physics, Update, the game's locomotion, LateUpdate, rendering, OnGUI.</summary>
        public void Frame()
        {
            Advance(FrameTime);
            LabFusion.Lobby.Poll();
            _fixedAcc += FrameTime;
            while (_fixedAcc >= Time.fixedDeltaTime)
            {
                _fixedAcc -= Time.fixedDeltaTime;
                HostLoop.FixedStep();
                _mod.OnFixedUpdate();
                Physics.Simulate(Time.fixedDeltaTime);
            }
            _mod.OnUpdate();
            Level?.Locomotion(FrameTime);
            _mod.OnLateUpdate();
            UnityEngine.Rendering.RenderPipelineManager.RenderCameras();
            GUI.Drawn.Clear();
            // Unity calls OnGUI several times a frame, at least once for the Layout event and once
            // for Repaint, but this loop calls it once, with a Repaint event only.
            Event.current = new Event { type = EventType.Repaint };
            _mod.OnGUI();
            Event.current = null;
            HostLoop.EndFrame();
        }

        static void Advance(float dt)
        {
            HostLoop.Advance(dt);
        }

        public void Wait(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < frames; i++) Frame();
        }

        // ------------------------------------------------------------------ commands

        public void Command(string line)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            try
            {
                switch (w[0])
                {
                    case "menu": PrintMenu(); break;
                    case "open": Open(Element(w)); break;
                    case "back": Menu.OpenPage(Menu.CurrentPage.Parent ?? Page.Root); break;
                    case "press":
                        var pressed = Element(w);
                        if (pressed is PageLinkElement) Open(pressed);
                        else if (pressed != null) { var page = Menu.CurrentPage; pressed.OnElementSelected(); ShowElement(page, pressed); }
                        break;
                    case "set":
                        var e = Element(w);
                        string value = string.Join(' ', w.Skip(2));
                        var at = Menu.CurrentPage;
                        if (e != null && !e.SetFromText(value)) _out.WriteLine($"'{value}' does not fit {e.Kind} element '{e.ElementName}'.");
                        else ShowElement(at, e);
                        break;
                    case "wait": Wait(float.Parse(w[1], Inv)); break;
                    case "frame": Frame(); break;
                    case "vr": Level.SetVr(w.Skip(1), _out); break;
                    case "pad": Pad.Set(w.Skip(1), _out); break;
                    case "rumble": var vr = Level.Rumble; var pr = Pad.Rumble; _out.WriteLine($"VR controllers {vr.Item1:0.##} for {vr.Item2:0.##} s, pad motors {pr.Left}/{pr.Right}"); break;
                    case "look": Level.Look(F(w, 1), F(w, 2)); break;
                    case "walk": Level.Walk(F(w, 1), F(w, 2)); break;
                    case "fire": Level.Fire(); break;
                    case "scene": if (w.Length > 1) Level.PrintTree(_out, string.Join(' ', w.Skip(1))); else Level.Print(_out); break;
                    case "hear": Hear(); break;
                    case "views":
                        foreach (var (cam, seen) in UnityEngine.Rendering.RenderPipelineManager.Seen)
                            _out.WriteLine($"{cam.gameObject.name} camera sees " + string.Join(", ", seen.GroupBy(r => r.transform.root.gameObject.name).Select(g => $"{g.Key} {g.Count()}")));
                        break;
                    case "screen": foreach (var d in GUI.Drawn) _out.WriteLine(d); if (GUI.Drawn.Count == 0) _out.WriteLine("(the monitor shows the game)"); break;
                    case "host": LabFusion.Lobby.Host(int.Parse(w[1], Inv)); _out.WriteLine($"[Fusion] Hosting a lobby on 127.0.0.1:{w[1]}"); break;
                    case "join":
                        _out.WriteLine(LabFusion.Lobby.Join(int.Parse(w[1], Inv)) ? $"[Fusion] Joined the lobby on 127.0.0.1:{w[1]} as player {LabFusion.Lobby.LocalSmallId}" : "[Fusion] No lobby answers on 127.0.0.1:" + w[1]);
                        break;
                    // Another drone mod (an FPV drone) taking the sticks, or letting go: the shared slot they both read.
                    case "focus":
                        // Another drone mod asks the Mavic mod's permissions before it takes the sticks.
                        if (w[1] != "none" && !MavicDrone.Net.DronePermissions.CanFly(w[1])) { _out.WriteLine(w[1] + ": not allowed to fly here"); break; }
                        AppDomain.CurrentDomain.SetData("VELMENIX.DroneFocus", w[1] == "none" ? null : w[1]);
                        _out.WriteLine(w[1] == "none" ? "sticks let go" : w[1] + " takes the sticks");
                        break;
                    case "players": foreach (var id in LabFusion.Player.PlayerIDManager.PlayerIDs) _out.WriteLine($"player {id.SmallID} {id.Metadata.Nickname.GetValue()}"); break;
                    case "unload": UnloadLevel(); break;
                    case "load": LoadLevel(); break;
                    case "quit": _mod.OnDeinitializeMelon(); LabFusion.Lobby.Leave(); Quit = true; _out.WriteLine("[MelonLoader] Bye"); break;
                    default: _out.WriteLine("Unknown command: " + w[0]); break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is NullReferenceException && Level == null)
            {
                _out.WriteLine("Bad command: " + line + " (" + ex.Message + ")");
            }
        }

        /// <summary>What the player hears: each playing sound, its volume, pitch and muffling (no audio is output).</summary>
        void Hear()
        {
            var playing = UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(a => a.isPlaying && a.volume > 0f).ToList();
            foreach (var a in playing)
            {
                var lp = a.GetComponent<AudioLowPassFilter>();
                _out.WriteLine($"{a.gameObject.name}: {a.clip?.name} volume {a.volume:0.00} pitch {a.pitch:0.00}{(lp != null ? $" low-pass {lp.cutoffFrequency:0} Hz" : "")}{(a.loop ? " (loop)" : "")}");
            }
            if (playing.Count == 0) _out.WriteLine("(silence)");
        }

        static float F(string[] w, int i) => float.Parse(w[i], Inv);

        Element Element(string[] w)
        {
            var els = Menu.CurrentPage.Elements;
            if (w.Length < 2 || !int.TryParse(w[1], out int n) || n < 1 || n > els.Count) { _out.WriteLine("No element " + (w.Length > 1 ? w[1] : "") + " on this page."); return null; }
            return els[n - 1];
        }

        void Open(Element e)
        {
            if (e is PageLinkElement link) Menu.OpenPage(link.Link);
            else if (e != null) _out.WriteLine($"'{e.ElementName}' is not a page.");
        }

        /// <summary>After a change, the element's line as the menu now shows it (unless another page opened).</summary>
        void ShowElement(Page page, Element e)
        {
            if (e == null || Menu.CurrentPage != page || e.ValueText.Length == 0) return;
            int i = page.Elements.ToList().IndexOf(e);
            if (i >= 0) _out.WriteLine($"{i + 1,3}. [{e.Kind}] {e.ElementName} = {e.ValueText}");
        }

        public void PrintMenu()
        {
            var p = Menu.CurrentPage;
            _out.WriteLine($"== {p.Name} ==");
            int i = 1;
            foreach (var e in p.Elements)
                _out.WriteLine($"{i++,3}. [{e.Kind}] {e.ElementName}" + (e.ValueText.Length > 0 ? " = " + e.ValueText : ""));
        }
    }
}
