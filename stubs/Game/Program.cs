// Stand-in for BONELAB with MelonLoader: starts the host (GameHost), then takes the player's
// hands as commands on standard input, one a line, until `quit` or the end of input.
using System;

namespace Game
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string name = "Player", dir = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--name") name = args[++i];
                else if (args[i] == "--dir") dir = args[++i];
            }
            var game = new GameHost(Console.Out, dir ?? Environment.CurrentDirectory, name);
            game.Start();
            string line;
            // The prompt tells that the game waits for the next command.
            while (!game.Quit && Prompt() && (line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Console.Out.WriteLine("> " + line.Trim());
                game.Command(line);
            }
            if (!game.Quit) game.Command("quit");
            return 0;
        }

        static bool Prompt() { Console.Out.WriteLine("game>"); Console.Out.Flush(); return true; }
    }
}
