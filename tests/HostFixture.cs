using System;
using System.IO;
using RimChess;
using RimChessStart;
using Xunit;

namespace RimChess.Tests
{
    /// <summary>Loads the mod once through the start's Host, with settings in a temporary folder.</summary>
    public static class TestHost
    {
        private static readonly object gate = new object();
        public static readonly string Config = Path.Combine(Path.GetTempPath(), "rimchess-tests-" + Guid.NewGuid().ToString("N"));

        public static Host NewGame()
        {
            lock (gate) Host.LoadMod(Program.FindRoot(), Config);
            // Each test starts with the engine integration off (the AI moves locally) and the URL
            // at a closed loopback port; a test that needs the engine turns it on and starts it.
            Host.StopEngine();
            RimChessMod.Settings.enableAPIIntegration = false;
            RimChessMod.Settings.chessApiUrl = $"http://127.0.0.1:{Host.FreePort()}/v1";
            var host = new Host { SavePath = Path.Combine(Config, "save.xml") };
            host.NewGame();
            host.NewLog();
            return host;
        }

        /// <summary>Opens the table menu for a pawn and chooses mode and opponent, then starts the game.</summary>
        public static void SetUpGame(Host host, string pawn, int modeOption, string opponent)
        {
            host.Run($"menu {pawn}");
            host.Run("choose 1");
            host.Run($"choose {modeOption}");
            host.Run(opponent == null ? "choose 1" : $"choose {(opponent == "Bob" ? 3 : 4)}");
            host.Run("click Start Game");
        }
    }

    [CollectionDefinition("host", DisableParallelization = true)]
    public class HostCollection { }
}
