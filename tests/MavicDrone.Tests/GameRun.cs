using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace MavicDrone.Tests
{
    /// <summary>
    /// Plays the mod as a player does: starts the Game program (the host stand-in) in a folder of
    /// its own, types commands and returns what it printed for them.
    /// </summary>
    public sealed class GameRun
    {
        public string Dir { get; }
        Process _p;

        public GameRun() { Dir = Path.Combine(Path.GetTempPath(), "mavic-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Path.Combine(Dir, "UserData")); }

        public string UserData(string file) => Path.Combine(Dir, "UserData", file);
        public string Prefs => File.ReadAllText(UserData("MelonPreferences.cfg"));

        /// <summary>Starts the game and returns what it printed up to its first prompt.</summary>
        public string Start(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Game.dll")}\" --dir \"{Dir}\" {string.Join(' ', args)}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            };
            _p = Process.Start(psi)!;
            return UntilPrompt();
        }

        /// <summary>Types one command and returns what the game printed for it.</summary>
        public string Do(string command)
        {
            _p.StandardInput.WriteLine(command);
            return UntilPrompt();
        }

        /// <summary>Quits and returns the last words.</summary>
        public string Quit()
        {
            _p.StandardInput.WriteLine("quit");
            _p.StandardInput.Close();
            string rest = _p.StandardOutput.ReadToEnd();
            Assert.True(_p.WaitForExit(60_000), "the game did not end");
            Assert.True(_p.ExitCode == 0, "the game failed:\n" + rest);
            return rest;
        }

        /// <summary>A whole session: start, the commands, quit; everything printed.</summary>
        public string Play(params string[] commands)
        {
            var all = new StringBuilder(Start());
            foreach (var c in commands) all.Append(Do(c));
            all.Append(Quit());
            return all.ToString();
        }

        string UntilPrompt()
        {
            var sb = new StringBuilder();
            string line;
            while ((line = _p.StandardOutput.ReadLine()) != null && line != "game>") sb.AppendLine(line);
            Assert.True(line != null, "the game ended early:\n" + sb);
            return sb.ToString();
        }

        public static int Count(string text, string part)
        {
            int n = 0;
            for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + part.Length, StringComparison.Ordinal)) n++;
            return n;
        }
    }

    [CollectionDefinition("game", DisableParallelization = true)]
    public sealed class GameCollection { }
}
