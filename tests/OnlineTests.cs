/*
 * Integration tests for online chess drive an in-process game host through text commands against a
 * real Node game server running as a child process. GameServer is the class fixture that every
 * test in OnlineTests shares: it starts the server on a free loopback port and blocks until the
 * server reports it is listening. The helpers run in order: Connect reaches the login window and
 * waits for the connection, Account registers or logs in through the windows, and Opponent logs in
 * a second account over the mod's own WebSocketClient. Match combines them so both sides search
 * and get paired, and the tests then play, resign or time out and check Elo, mood memories and
 * window text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using RimChess.Chess;
using RimChess.Online;
using RimChessStart;
using Verse;
using Xunit;

namespace RimChess.Tests
{
    /// <summary>Starts the game-server replacement (stubs/server) on a free loopback port.</summary>
    public sealed class GameServer : IDisposable
    {
        /// <summary>
        /// The Node process, kept so Dispose can kill it together with its child processes.
        /// </summary>
        private readonly Process server;
        public readonly string Url;

        public GameServer()
        {
            int port = Host.FreePort();
            server = Start(port);
            // Built from the same port handed to Start, so tests reach the process this fixture
            // launched.
            Url = $"ws://127.0.0.1:{port}";
        }

        public static Process Start(int port)
        {
            // Standard output is redirected so the loop below can watch for readiness, and
            // redirection requires UseShellExecute to be false.
            var server = Process.Start(new ProcessStartInfo("node", $"server/server.js {port}")
            { WorkingDirectory = Path.Combine(Program.FindRoot(), "stubs"), RedirectStandardOutput = true, UseShellExecute = false });
            // Discards output lines until one contains "listening". If the process exits first,
            // ReadLine yields null, the comparison is false, and the method returns anyway.
            while (server.StandardOutput.ReadLine()?.Contains("listening") == false) { }
            return server;
        }

        public void Dispose() => server.Kill(true);
    }

    /// <summary>
    /// Classes in the "host" collection run one at a time, which matters because
    /// NetworkManager.Instance and Find are process-wide state.
    /// </summary>
    [Collection("host")]
    public class OnlineTests : IClassFixture<GameServer>
    {
        private readonly GameServer server;
        public OnlineTests(GameServer server) { this.server = server; }

        /// <summary>
        /// The menu steps open the online login window. The TickUntil result is not checked here,
        /// so callers assert on the returned window text.
        /// </summary>
        private string Connect(Host host)
        {
            host.Run("menu Alice");
            host.Run("choose 1");
            host.Run("choose 1");
            host.Run($"type Server URL: = {server.Url}");
            host.Run("click Connect to Server");
            host.TickUntil(() => NetworkManager.Instance.IsConnected, realMs: 15000);
            return host.Run("windows");
        }

        /// <summary>
        /// "Create Account" first switches to the registration form, which has the extra Confirm
        /// Password field. The 800 ms wait lets the server reply arrive before the windows are
        /// dumped.
        /// </summary>
        private static string Account(Host host, string command, string user, string password)
        {
            if (command == "Create Account") host.Run("click Register");
            host.Run($"type Username: = {user}");
            host.Run($"type Password: = {password}");
            if (command == "Create Account") host.Run($"type Confirm Password: = {password}");
            host.Run($"click {command}");
            host.Run("wait 800");
            return host.Run("windows");
        }

        /// <summary>
        /// Polls every 10 ms and returns false only after more than ms milliseconds pass with the
        /// condition still false.
        /// </summary>
        private static bool Until(Func<bool> condition, int ms = 15000)
        {
            for (var watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(10))
                if (watch.ElapsedMilliseconds > ms) return false;
            return true;
        }

        /// <summary>
        /// Drains the client's queue and drops any event with another name, so a later call cannot
        /// see a skipped event. Throws TimeoutException after 15 s.
        /// </summary>
        private static SocketIOEvent Next(WebSocketClient client, string name)
        {
            for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 15000; Thread.Sleep(10))
                for (var e = client.GetNextEvent(); e != null; e = client.GetNextEvent())
                    if (e.Name == name) return e;
            throw new TimeoutException(name);
        }

        /// <summary>A second account through the mod's own Socket.IO client, as another player's machine.</summary>
        private WebSocketClient Opponent(string user)
        {
            // Waits up to 15 s for the connection without asserting it. It then registers and logs
            // in with password "pw", each step blocking on its success event.
            var client = new WebSocketClient();
            Assert.True(client.ConnectAsync(server.Url).Result);
            for (var watch = Stopwatch.StartNew(); !client.IsConnected && watch.ElapsedMilliseconds < 15000;) Thread.Sleep(10);
            client.EmitEvent("register", new Dictionary<string, object> { ["username"] = user, ["password"] = "pw" });
            Next(client, "registration_success");
            client.EmitEvent("login", new Dictionary<string, object> { ["username"] = user, ["password"] = "pw" });
            Next(client, "login_success");
            return client;
        }

        /// <summary>
        /// Accounts live on the shared server for the whole fixture, so each test passes names no
        /// other test uses.
        /// </summary>
        private (Host host, OnlineGameSession game, WebSocketClient bob, string gameId) Match(string alice, string bob)
        {
            var host = TestHost.NewGame();
            Connect(host);
            Account(host, "Create Account", alice, "secret");
            Account(host, "Login", alice, "secret");
            var opponent = Opponent(bob);
            // The host searches first and the opponent second. The game id comes from the
            // opponent's match_found event.
            host.Run("click Find Game");
            opponent.EmitEvent("search_for_game", new Dictionary<string, object>());
            var found = Next(opponent, "match_found");
            // The pairing counts as done on the host side only once the online chess window is
            // open.
            Assert.True(host.TickUntil(() => Find.WindowStack.WindowOfType<Window_ChessOnline>() != null, realMs: 15000));
            return (host, NetworkManager.Instance.CurrentOnlineGame, opponent, (string)found.Data["gameId"]);
        }

        [Fact]
        public void LoginWindowValidatesServerUrl()
        {
            var host = TestHost.NewGame();
            host.Run("menu Alice");
            host.Run("choose 1");
            host.Run("choose 1");
            host.Run("type Server URL: = ftp://127.0.0.1:3100");
            Assert.Contains("Protocol must be ws://", host.Run("windows"));
            host.Run("type Server URL: = not a url");
            // Free text that is not a URL gets neither the protocol error nor the success message.
            Assert.DoesNotContain("Valid server URL format", host.Run("windows"));
            host.Run($"type Server URL: = {server.Url}");
            Assert.Contains("Valid server URL format", host.Run("windows"));
            // Ctrl+Shift+C opens online chess from the interface pass, with no tick.
            Find.WindowStack.Windows.ToList().ForEach(w => w.Close());
            // A synthetic KeyDown is placed in Event.current so that host.Frame processes the
            // shortcut.
            UnityEngine.Event.current = new UnityEngine.Event { type = UnityEngine.EventType.KeyDown, control = true, shift = true, keyCode = UnityEngine.KeyCode.C };
            host.Frame();
            Assert.Contains("Server URL:", host.Run("windows"));
        }

        [Fact]
        public void RegisterAndLoginThroughTheWindowsRefuseTakenNameAndWrongPassword()
        {
            var host = TestHost.NewGame();
            Assert.Contains("Server: Connected ✓", Connect(host));
            Assert.Contains("Step 2: Login", Account(host, "Create Account", "carol", "secret"));
            Assert.Contains("Username already taken", Account(host, "Create Account", "carol", "secret"));
            // Leaves the registration form that the failed second registration left open.
            host.Run("click Back to Login");
            Assert.Contains("Login failed", Account(host, "Login", "carol", "wrong"));
            // The reply is handled while a window pauses the game.
            Find.WindowStack.Add(new PauseWindow());
            Assert.Contains("Ready - carol", Account(host, "Login", "carol", "secret"));
        }

        private class PauseWindow : Window
        {
            /// <summary>
            /// forcePause makes the window pause the game while it is open.
            /// </summary>
            public PauseWindow() { forcePause = true; }
            public override void DoWindowContents(UnityEngine.Rect inRect) { }
        }

        [Fact]
        public void ClientReconnectsWhenTheServerComesBack()
        {
            TestHost.NewGame();
            int port = Host.FreePort();
            var client = new WebSocketClient();
            // Nothing listens there: the connect fails, and a connect to the live server right after gets in.
            Assert.False(client.ConnectAsync($"ws://127.0.0.1:{port}").Result);
            Assert.True(client.ConnectAsync(this.server.Url).Result);
            Assert.True(Until(() => client.IsConnected));
            // The client is disconnected before a server takes the formerly dead port, so the next
            // connect is a fresh one.
            client.DisconnectAsync().Wait();
            var server = GameServer.Start(port);
            Assert.True(client.ConnectAsync($"ws://127.0.0.1:{port}").Result);
            Assert.True(Until(() => client.IsConnected));
            // The server goes and comes back: the first reconnect attempt (after 2 s) gets in.
            server.Kill(true);
            Assert.True(Until(() => !client.IsConnected));
            server = GameServer.Start(port);
            // The finally block kills the second server and disconnects even if the assertion
            // fails, so neither outlives the test.
            try { Assert.True(Until(() => client.IsConnected, 4500)); }
            finally { server.Kill(true); client.DisconnectAsync().Wait(); }
        }

        [Fact]
        public void MateGivesOneResultAndCountsEachMoveOnce()
        {
            // The local side mates, so the server's echo and game over both follow the local mate.
            (Host host, OnlineGameSession game, WebSocketClient bob, string gameId) match;
            int n = 0;
            // The plies are a mate delivered by black, so pairing repeats until the local side is
            // black. Both names share the suffix, for example henry0/iris0 and then henry1/iris1.
            do match = Match("henry" + n, "iris" + n++); while (match.game.IsPlayerWhiteOnline);
            var (host, game, bob, gameId) = match;
            var plies = new[] { "f2f3", "e7e5", "g2g4", "d8h4" };
            for (int i = 0; i < plies.Length; i++)
            {
                string uci = plies[i];
                // Even i is a white ply. When the local side is black, i = 1 (e7e5) gives false ==
                // false, so the host plays it.
                if ((i % 2 == 0) == game.IsPlayerWhiteOnline)
                {
                    Assert.True(host.TickUntil(() => game.CanPlayerMove(game.player1), realMs: 15000));
                    // UCI squares map to zero-based coordinates, so "d8h4" becomes (3,7) to (7,3).
                    Assert.True(game.MakeMove(new ChessMove(new Vector2i(uci[0] - 'a', uci[1] - '1'), new Vector2i(uci[2] - 'a', uci[3] - '1')), game.player1));
                }
                else bob.EmitEvent("move", new Dictionary<string, object> { ["gameId"] = gameId, ["move"] = uci });
                // Skips move_made events for earlier plies until the server relays this one.
                while ((string)Next(bob, "move_made").Data["move"] != uci) { }
            }
            Next(bob, "game_over");
            // The rating moving off 1200 shows the result reached the local account.
            Assert.True(host.TickUntil(() => NetworkManager.Instance.CurrentUser.Elo != 1200, realMs: 15000));
            // Exactly one ranked memory means the local mate and the server's game_over together
            // produced a single result.
            Assert.Single(game.player1.needs.mood.thoughts.memories.Memories, m => m.def.defName.StartsWith("ChessRanked"));
            // Four plies were played, so a count of 4 means the server echoes did not count any
            // move twice.
            Assert.Equal(4, game.totalMoves);
        }

        [Fact]
        public void LocalClockRunningOutLosesOnce()
        {
            var (host, game, bob, gameId) = Match("jack", "kate");
            // When the host is black, bob opens so that the local clock is the one running.
            if (!game.IsPlayerWhiteOnline)
            {
                bob.EmitEvent("move", new Dictionary<string, object> { ["gameId"] = gameId, ["move"] = "e2e4" });
                Assert.True(host.TickUntil(() => game.CanPlayerMove(game.player1), realMs: 15000));
            }
            // A remaining time of 1 followed by five ticks runs the local clock out.
            game.player1TimeRemaining = 1;
            host.Run("tick 5");
            int rank = game.IsPlayerWhiteOnline ? 1 : 6;
            // Pushes the d-pawn two squares (d2d4 for white, d7d5 for black) after the time has
            // expired. The test then expects a game_over and a defeat.
            game.MakeMove(new ChessMove(new Vector2i(3, rank), new Vector2i(3, rank == 1 ? 3 : 4)), game.player1);
            Next(bob, "game_over");
            Assert.True(host.TickUntil(() => NetworkManager.Instance.CurrentUser.Elo < 1200, realMs: 15000));
            // Exactly one defeat memory, though both the timeout and the server could report the
            // loss.
            Assert.Single(game.player1.needs.mood.thoughts.memories.Memories, m => m.def.defName == "ChessRankedDefeat");
        }

        [Fact]
        public void MatchedAccountsSeeEachOthersMoves()
        {
            var (host, game, bob, gameId) = Match("dave", "erin");
            if (game.IsPlayerWhiteOnline)
            {
                // Clicks the e2 square and then e4 on the board window.
                host.Run("click e2");
                host.Run("click e4");
                Assert.Equal("e2e4", Next(bob, "move_made").Data["move"]);
            }
            else
            {
                bob.EmitEvent("move", new Dictionary<string, object> { ["gameId"] = gameId, ["move"] = "e2e4" });
                // (4,3) is e4, where bob's pawn should appear once the relayed move is applied.
                Assert.True(host.TickUntil(() => game.board.GetPiece(new Vector2i(4, 3)) != null, realMs: 15000));
                Assert.Contains("[e4 P]", host.Run("windows"));
            }
        }

        [Fact]
        public void ResignationEndsGameWithEloChangeAndLeaderboardListsBoth()
        {
            var (host, game, bob, gameId) = Match("frank", "grace");
            if (!game.IsPlayerWhiteOnline)
            {
                bob.EmitEvent("move", new Dictionary<string, object> { ["gameId"] = gameId, ["move"] = "e2e4" });
                Assert.True(host.TickUntil(() => game.CanPlayerMove(game.player1), realMs: 15000));
            }
            host.Run("click Resign");
            // Waits for the server to end the game before checking the rating drop from resigning.
            Next(bob, "game_over");
            Assert.True(host.TickUntil(() => NetworkManager.Instance.CurrentUser.Elo < 1200, realMs: 15000));
            host.Run("close Window_ChessOnline");
            // Reconnecting from the menu opens the lobby, whose text should list both players
            // after the game.
            Connect(host);
            host.Run("wait 500");
            var lobby = host.Run("windows");
            Assert.Contains("frank", lobby);
            Assert.Contains("grace", lobby);
        }
    }
}
