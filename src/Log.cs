using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using MelonLoader.Utils;
using MavicDrone.Settings;

namespace MavicDrone
{
    /// <summary>
    /// Everything goes to the MelonLoader console AND to
    /// UserData/MavicDrone.log (the previous run is kept as MavicDrone-prev.log) so a tester can
    /// send that one file. Errors are reported once, never per frame.
    /// </summary>
    internal static class Log
    {
        static MelonLogger.Instance _logger;
        static StreamWriter _file;
        static readonly HashSet<string> _logged = new HashSet<string>();
        static readonly HashSet<string> _reported = new HashSet<string>();

        public static void Init(MelonLogger.Instance logger)
        {
            _logger = logger;
            try
            {
                string dir = MelonEnvironment.UserDataDirectory;
                string file = Path.Combine(dir, "MavicDrone.log");
                string prev = Path.Combine(dir, "MavicDrone-prev.log");
                // The old log is copied aside (overwriting the older copy) before the writer below
                // truncates it.
                if (File.Exists(file)) File.Copy(file, prev, true);
                // AutoFlush puts each line on disk at once, so the last step is still there if the
                // game dies.
                _file = new StreamWriter(file, false) { AutoFlush = true };
                _file.WriteLine($"Mavic Drone log - {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            }
            catch (Exception e) { _file = null; _logger?.Warning("Could not open UserData/MavicDrone.log: " + e.Message); }
        }

        static void ToFile(string level, string text)
        {
            if (_file == null) return;
            try { _file.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {level}{text}"); }
            catch { _file = null; } // disk problem - stop trying
        }

        public static void Msg(string text) { _logger?.Msg(text); ToFile("", text); }
        public static void Warn(string text) { _logger?.Warning(text); ToFile("WARNING ", text); }
        public static void Error(string text, Exception e = null)
        {
            string full = e != null ? text + "\n" + e : text;
            _logger?.Error(full);
            ToFile("ERROR ", full);
        }

        /// <summary>One start-up step. The last step written to the log file is where startup died.</summary>
        public static void Step(string what) { ToFile("step: ", what); }

        /// <summary>Goes to the console and the log file only while the "Print details to the log" setting is on.</summary>
        public static void Debug(string text)
        {
            if (S.DebugLogging.Value) { _logger?.Msg("[debug] " + text); ToFile("debug ", text); }
        }

        /// <summary>
        /// Run a BoneMenu callback. If it throws, it is reported once and skipped from then on.
        /// </summary>
        public static void Safe(string what, Action action)
        {
            // Safe and Once share _reported, so a key that failed through Once also stops a Safe
            // callback of the same name.
            if (_reported.Contains(what)) return; // that callback already blew up once
            try { action(); }
            catch (Exception e) { Once(what, e); }
        }

        /// <summary>Called every frame - reports each kind of failure once.</summary>
        public static void Try(string what, Action action)
        {
            try { action(); }
            catch (Exception ex) { if (_logged.Add(what)) Error(what + " threw an error (shown once).", ex); }
        }

        public static void Once(string key, Exception e)
        {
            if (_reported.Add(key)) Error(key + " failed. This part of the mod is turned off until restart.", e);
        }

        public static bool HasFailed(string key) => _reported.Contains(key);
    }
}
