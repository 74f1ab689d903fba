/*
 * The start: loads the mod from the project folder, starts the chess-engine replacement, makes a
 * game and reads commands from standard input, one a line (a script can be piped in).
 * Options: --config <folder> (settings file), --no-engine, --server <url> (none needed offline).
 */
using System;
using System.IO;
using System.Linq;
using RimChess;
using Verse;

namespace RimChessStart
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // FindRoot runs first because loading the mod needs the folder holding both Defs/ and
            // src/, and it throws if no such folder is found.
            string root = FindRoot();
            // Option gives the word after the flag, so "--config cfg" uses cfg; without the flag,
            // or with it as the last argument, start/config under the root is used.
            string config = Option(args, "--config") ?? Path.Combine(root, "start", "config");
            Host.LoadMod(root, config);
            // The engine is started only when the settings URL begins with one of the two checked
            // prefixes and --no-engine is absent; any other URL leaves it stopped.
            if (!args.Contains("--no-engine") && (RimChessMod.Settings.chessApiUrl.StartsWith("https://chess-api.com") || RimChessMod.Settings.chessApiUrl.StartsWith("http://127.0.0.1")))
                Host.StartEngine();
            var host = new Host();
            host.NewGame();
            Console.WriteLine(host.NewLog());
            Console.WriteLine("RimChess start: a colony with a chess table and three colonists. Type 'help' for commands.");
            string line;
            // Input ends at end of stream or at a line that is exactly "quit" once trimmed.
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                // Lines starting with # are skipped without echo, so a piped script can hold
                // comments; blank lines are echoed and run.
                if (line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                // A failing command does not end the loop; the inner exception's message is
                // printed when there is one, otherwise the exception's own.
                try { Console.WriteLine(host.Run(line)); }
                catch (Exception ex) { Console.WriteLine(host.NewLog()); Console.WriteLine("error: " + (ex.InnerException ?? ex).Message); }
            }
            Host.StopEngine();
            return 0;
        }

        private static string Option(string[] args, string name)
        {
            int i = Array.IndexOf(args, name);
            // With { "--config", "cfg" } the flag is at 0 and 1 < 2, giving "cfg"; with {
            // "--config" } alone, 1 < 1 fails and null is returned.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        public static string FindRoot()
        {
            // The working directory and its parents are searched before the executable's folder
            // and its parents, so a nearer project folder wins.
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    if (Directory.Exists(Path.Combine(dir.FullName, "Defs")) && Directory.Exists(Path.Combine(dir.FullName, "src")))
                        return dir.FullName;
            throw new DirectoryNotFoundException("run from the project folder (the one holding Defs/ and src/)");
        }
    }
}
