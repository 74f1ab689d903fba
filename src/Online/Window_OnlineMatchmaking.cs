/*
 * Runs a window where the player picks a chess time control and then hosts or searches for an
 * online game through the NetworkManager singleton, next to a top-players panel. The constructor
 * either hands over to an unfinished online game, or subscribes four NetworkManager events and
 * starts a leaderboard load. Each call to DoWindowContents advances the animation timers, may
 * start a periodic leaderboard refresh and redraws both panels. The isWaitingForOpponent and
 * isSearchingForGame flags decide which controls accept input. The event handlers update those
 * flags and the status banner, and OnMatchFound swaps this window for the chess window. Close
 * cancels any pending matchmaking and removes the event handlers.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;
using System;
using System.Linq;

namespace RimChess.Online
{
    /// <summary>
    /// Enhanced online matchmaking window with better error handling and debugging
    /// </summary>
    public class Window_OnlineMatchmaking : Window
    {
        /// <summary>
        /// Pawn that matchmaking messages point at; it is passed to the game session and the chess
        /// window when a match is found.
        /// </summary>
        private Pawn player;
        /// <summary>
        /// Table handed to the OnlineGameSession that OnMatchFound creates.
        /// </summary>
        private Building_ChessTable chessTable;
        /// <summary>
        /// Set by CreateGame or OnWaitingForOpponent and cleared by a match, a cancel or a lost
        /// connection. While it or isSearchingForGame is true, the time-control grid and both
        /// action buttons ignore clicks and the Cancel button is shown.
        /// </summary>
        private bool isWaitingForOpponent = false;
        /// <summary>
        /// Set by SearchForGame and cleared by OnWaitingForOpponent, OnMatchFound, OnNoGamesFound,
        /// a cancel or a lost connection.
        /// </summary>
        private bool isSearchingForGame = false;
        /// <summary>
        /// Game id reported by OnWaitingForOpponent; reset to empty when matchmaking is cancelled.
        /// </summary>
        private string currentGameId = "";
        /// <summary>
        /// Banner text for DrawActionSection; an empty string hides the banner entirely.
        /// </summary>
        private string statusMessage = "";
        /// <summary>
        /// Banner text color, also read by GetStatusIcon, which compares it by exact equality
        /// against red and green.
        /// </summary>
        private Color statusColor = Color.white;
        /// <summary>
        /// Running total of Time.deltaTime added on every DoWindowContents call; it drives the
        /// sine-based rotation and pulse effects.
        /// </summary>
        private float animationTime = 0f;
        /// <summary>
        /// Time.time of the last step of the searching-dots animation.
        /// </summary>
        private float lastDotUpdate = 0f;
        /// <summary>
        /// Selected minutes. CreateGame and OnWaitingForOpponent find its label with Array.IndexOf,
        /// so it is expected to equal one of timeControlOptions; the grid only ever assigns values
        /// from that array.
        /// </summary>
        private int timeControlMinutes = 30; // Default 30 minutes
        /// <summary>
        /// Parallel to timeControlLabels by index; the eight entries fill the four-column grid as
        /// two rows.
        /// </summary>
        private readonly int[] timeControlOptions = { 1, 3, 5, 10, 15, 30, 60, 90 };
        /// <summary>
        /// Label for the option at the same index, e.g. index 3 pairs 10 minutes with "Standard".
        /// </summary>
        private readonly string[] timeControlLabels = { "Bullet", "Blitz", "Rapid", "Standard", "Extended", "Classical", "Marathon", "Epic" };
        private Vector2 scrollPosition = Vector2.zero;

        // Animation state
        private string searchingDots = "";

        // Leaderboard state
        private System.Collections.Generic.List<LeaderboardEntry> leaderboardData = new System.Collections.Generic.List<LeaderboardEntry>();
        /// <summary>
        /// Scroll offset kept across frames, because GUI.BeginScrollView returns the new offset on
        /// each call.
        /// </summary>
        private Vector2 leaderboardScrollPosition = Vector2.zero;
        /// <summary>
        /// True while a load is in flight. It stops LoadLeaderboard and UpdateLeaderboard from
        /// starting a second load and greys out the refresh button.
        /// </summary>
        private bool isLoadingLeaderboard = false;
        /// <summary>
        /// Time.time when the last load was started rather than finished, so the 30-second interval
        /// counts from the request.
        /// </summary>
        private float lastLeaderboardUpdate = 0f;
        /// <summary>
        /// Seconds between automatic refreshes checked in UpdateLeaderboard.
        /// </summary>
        private const float LEADERBOARD_UPDATE_INTERVAL = 30f; // Update every 30 seconds

        /// <summary>
        /// Starting size; DrawEnhancedUI gives 60% of the width to matchmaking and the rest to the
        /// leaderboard.
        /// </summary>
        public override Vector2 InitialSize => new Vector2(700f, 500f);
        
        /// <summary>
        /// Writes only when the mod's logMultiplayerSync setting is true; when Settings is null,
        /// the comparison with true fails and nothing is logged.
        /// </summary>
        private void DebugLog(string message)
        {
            if (RimChessMod.Settings?.logMultiplayerSync == true)
            {
                Log.Message($"RimChess [Matchmaking]: {message}");
            }
        }

        /// <summary>
        /// Either redirects to an active game or prepares this window for matchmaking; in the
        /// redirect case no events are subscribed and no leaderboard is loaded.
        /// </summary>
        public Window_OnlineMatchmaking(Pawn pawn, Building_ChessTable table)
        {
            this.player = pawn;
            this.chessTable = table;

            // Window settings
            this.doCloseButton = false;
            this.doCloseX = false;
            this.resizeable = true;
            this.draggable = true;
            // With this false, clicks outside the window still reach the game.
            this.absorbInputAroundWindow = false;

            // Check if player is already in an active game - redirect to game window if so
            NetworkManager networkManager = NetworkManager.Instance;
            // Only a game whose board has not ended counts; a finished game falls through to
            // normal matchmaking.
            if (networkManager?.CurrentOnlineGame != null && !networkManager.CurrentOnlineGame.board.IsGameEnded())
            {
                DebugLog("Active online game detected - redirecting to chess window instead of matchmaking");
                
                // Close this matchmaking window and open the chess window instead
                LongEventHandler.QueueLongEvent(() =>
                {
                    Find.WindowStack.TryRemove(this);
                    var chessWindow = new Window_ChessOnline(networkManager.CurrentOnlineGame, pawn);
                    Find.WindowStack.Add(chessWindow);
                    Messages.Message($"Restored your active online chess game vs {networkManager.CurrentOnlineGame.RemoteOpponentName}", 
                        new TargetInfo(pawn), MessageTypeDefOf.PositiveEvent, historical: true);
                }, "Restoring active game", false, null);
                
                // Leaving here skips event subscription. Close still runs its -= lines, and
                // removing a delegate that was never added has no effect in C#.
                return; // Exit early - don't initialize matchmaking
            }

            // Subscribe to network events
            if (NetworkManager.Instance != null)
            {
                // Each += is paired with a -= in Close; until Close runs, the singleton's events
                // keep a reference to this window.
                NetworkManager.Instance.OnWaitingForOpponent += OnWaitingForOpponent;
                NetworkManager.Instance.OnMatchFound += OnMatchFound;
                NetworkManager.Instance.OnNoGamesFound += OnNoGamesFound;
                NetworkManager.Instance.OnConnectionChanged += OnConnectionChanged;
            }

            // Initialize with default time control from settings
            this.timeControlMinutes = RimChessMod.Settings?.defaultTimeControlMinutes ?? 30;

            // Initialize leaderboard
            LoadLeaderboard();

            DebugLog($"Enhanced matchmaking window opened for {pawn?.Name?.ToStringShort ?? "unknown"}");
        }

        /// <summary>
        /// IMGUI can call this several times per frame, once per GUI event, so the timers and the
        /// refresh check advance on each call.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            // Update animation
            animationTime += Time.deltaTime;
            UpdateSearchingAnimation();

            // Update leaderboard periodically
            UpdateLeaderboard();

            // Any exception from the full layout is logged and the minimal layout is drawn in the
            // same call, so the window can still be closed. An error that repeats is logged again
            // on every call.
            try
            {
                // Draw enhanced modern UI with leaderboard
                DrawEnhancedUI(inRect);
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error in matchmaking UI: {ex}");
                // Fallback to simple UI
                DrawFallbackUI(inRect);
            }
        }

        private void DrawEnhancedUI(Rect inRect)
        {
            // Split the window into two columns: matchmaking (60%) and leaderboard (40%)
            var matchmakingRect = new Rect(inRect.x, inRect.y, inRect.width * 0.6f, inRect.height);
            // A 10-pixel gap separates the columns and is taken from the leaderboard width. With
            // an inRect width of 660 at x 0, matchmaking spans 0 to 396 and the leaderboard spans
            // 406 to 660.
            var leaderboardRect = new Rect(matchmakingRect.xMax + 10, inRect.y, inRect.width * 0.4f - 10, inRect.height);

            // Modern gradient background
            DrawModernBackground(inRect);
            
            // Draw matchmaking panel
            DrawMatchmakingPanel(matchmakingRect);
            
            // Draw leaderboard panel
            DrawLeaderboardPanel(leaderboardRect);
        }


        private void DrawMatchmakingPanel(Rect panelRect)
        {
            // A Listing_Standard stacks sections top to bottom inside a 10-pixel margin. Each
            // Draw* call consumes height through GetRect or Gap, so the call order below sets the
            // vertical order.
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(panelRect.ContractedBy(10f));

            // Enhanced header with chess pieces
            DrawHeader(listing);
            
            // Connection status with real-time indicator
            DrawConnectionStatus(listing);

            // User profile with stats  
            DrawUserProfile(listing);

            // Time control section with visual timer
            DrawTimeControlSection(listing);

            // Action buttons with modern styling
            DrawActionSection(listing);

            // Help section
            DrawHelpSection(listing);

            // Footer
            DrawFooter(listing);

            // Must pair with Begin above.
            listing.End();
        }

        private void DrawLeaderboardPanel(Rect panelRect)
        {
            // Background for leaderboard panel
            GUI.color = new Color(0.1f, 0.1f, 0.1f, 0.8f);
            // The dark fill goes under everything in the panel, and GUI.color is reset so the
            // border and later widgets are not tinted.
            Widgets.DrawBoxSolid(panelRect, GUI.color);
            GUI.color = Color.white;
            Widgets.DrawBox(panelRect, 2);

            Listing_Standard listing = new Listing_Standard();
            listing.Begin(panelRect.ContractedBy(8f));

            // Leaderboard header
            Text.Font = GameFont.Medium;
            // The header style is built from the Medium font's current style, which is why the
            // font is switched before and restored after.
            var headerRect = listing.GetRect(25f);
            var headerStyle = new GUIStyle(Text.CurFontStyle)
            {
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(1f, 0.8f, 0f) },
                fontStyle = FontStyle.Bold
            };
            GUI.Label(headerRect, "🏆 TOP PLAYERS 🏆", headerStyle);
            Text.Font = GameFont.Small;

            listing.Gap(5f);

            // Refresh button
            Rect refreshRect = listing.GetRect(20f);
            // The refresh button takes 60 pixels and the count label takes the rest, minus a
            // 5-pixel gap.
            var buttonRect = new Rect(refreshRect.x, refreshRect.y, 60f, refreshRect.height);
            var labelRect = new Rect(buttonRect.xMax + 5, refreshRect.y, refreshRect.width - 65, refreshRect.height);

            // Disabling input while a load runs adds to the guard inside LoadLeaderboard.
            // GUI.enabled is restored right after, otherwise every later widget would stay
            // disabled.
            GUI.enabled = !isLoadingLeaderboard;
            if (Widgets.ButtonText(buttonRect, isLoadingLeaderboard ? "..." : "🔄"))
            {
                LoadLeaderboard();
            }
            GUI.enabled = true;

            var lastUpdateStyle = new GUIStyle(Text.CurFontStyle)
            {
                fontSize = 10,
                normal = { textColor = Color.gray }
            };
            // Shows the full list count, which can exceed the 20 rows actually drawn.
            GUI.Label(labelRect, isLoadingLeaderboard ? "Loading..." : $"{leaderboardData.Count} players", lastUpdateStyle);

            listing.Gap(5f);

            // Leaderboard content
            var leaderboardContentHeight = panelRect.height - 80f; // Leave room for header, footer, and spacing
            var leaderboardContentRect = listing.GetRect(leaderboardContentHeight);
            
            DrawLeaderboardContent(leaderboardContentRect);

            listing.End();
        }

        private void DrawLeaderboardContent(Rect contentRect)
        {
            try
            {
                // With no rows, a single centered message is shown instead of a scroll view; it
                // reads "Loading..." while a request is pending.
                if (leaderboardData.Count == 0)
                {
                    var noDataStyle = new GUIStyle(Text.CurFontStyle)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        normal = { textColor = Color.gray },
                        fontStyle = FontStyle.Italic
                    };
                    GUI.Label(contentRect, isLoadingLeaderboard ? "Loading leaderboard..." : "No leaderboard data", noDataStyle);
                    return;
                }

                var entryHeight = 25f;
                // 16 pixels are left for the vertical scrollbar.
                var contentWidth = contentRect.width - 16f; // Account for scrollbar
                // The scrolled area is at least as tall as the visible area. Example: 20 entries
                // at 25 pixels give 500 against a 300-pixel view, so the view scrolls by 200.
                var totalHeight = Math.Max(contentRect.height, leaderboardData.Count * entryHeight);
                
                var viewRect = new Rect(0f, 0f, contentWidth, totalHeight);
                
                // The returned offset must be stored back, or the scroll position would reset
                // every call.
                leaderboardScrollPosition = GUI.BeginScrollView(contentRect, leaderboardScrollPosition, viewRect);

                float yPos = 0f;
                
                // Display top 20 players (or all if fewer)
                foreach (var entry in leaderboardData.Take(20))
                {
                    var entryRect = new Rect(0f, yPos, viewRect.width, entryHeight);
                    DrawLeaderboardEntry(entryRect, entry);
                    yPos += entryHeight;
                }

                // Must pair with BeginScrollView.
                GUI.EndScrollView();
            }
            catch (Exception ex)
            {
                DebugLog($"Error drawing leaderboard content: {ex.Message}");
                GUI.color = Color.red;
                GUI.Label(contentRect, "Leaderboard error");
                GUI.color = Color.white;
            }
        }

        /// <summary>
        /// Draws one row as fixed-width columns: rank 20, name 70, Elo 40 and win rate 35 pixels,
        /// with 2-pixel gaps and 2-pixel insets.
        /// </summary>
        private void DrawLeaderboardEntry(Rect entryRect, LeaderboardEntry entry)
        {
            try
            {
                // Alternating background
                if (entry.Rank % 2 == 0)
                {
                    GUI.color = new Color(0.2f, 0.2f, 0.2f, 0.3f);
                    Widgets.DrawBoxSolid(entryRect, GUI.color);
                }

                // Player highlight (if it's the current user)
                GUI.color = Color.white;
                // The current user's row gets a green overlay and a yellow name, matched by exact
                // username.
                var currentUsername = NetworkManager.Instance?.CurrentUser?.Username;
                if (entry.Username == currentUsername)
                {
                    GUI.color = new Color(0.3f, 0.6f, 0.3f, 0.4f);
                    Widgets.DrawBoxSolid(entryRect, GUI.color);
                    GUI.color = Color.white;
                }

                Text.Font = GameFont.Tiny;

                // Rank with special colors for top 3
                var rankRect = new Rect(entryRect.x + 2f, entryRect.y + 2f, 20f, entryRect.height - 4f);
                // GetRankColor tints the label through GUI.color, which is reset right after so
                // later columns are not tinted.
                GUI.color = GetRankColor(entry.Rank);
                var rankStyle = new GUIStyle(Text.CurFontStyle)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
                GUI.Label(rankRect, $"#{entry.Rank}", rankStyle);
                GUI.color = Color.white;

                // Username with online indicator
                var usernameRect = new Rect(rankRect.xMax + 2f, entryRect.y + 2f, 70f, entryRect.height - 4f);
                var displayName = entry.Username;
                // A green marker is put before the names of players flagged online.
                if (entry.IsOnline)
                {
                    displayName = "🟢 " + displayName;
                }
                
                var usernameStyle = new GUIStyle(Text.CurFontStyle)
                {
                    fontSize = 10,
                    normal = { textColor = entry.Username == currentUsername ? Color.yellow : Color.white }
                };
                GUI.Label(usernameRect, displayName, usernameStyle);

                // ELO with color coding
                var eloRect = new Rect(usernameRect.xMax + 2f, entryRect.y + 2f, 40f, entryRect.height - 4f);
                GUI.color = GetELOColor(entry.Elo);
                var eloStyle = new GUIStyle(Text.CurFontStyle)
                {
                    fontSize = 10,
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
                GUI.Label(eloRect, entry.Elo.ToString(), eloStyle);
                GUI.color = Color.white;

                // Win rate
                var winRateRect = new Rect(eloRect.xMax + 2f, entryRect.y + 2f, 35f, entryRect.height - 4f);
                // Win-rate bands are 60% and above green, 40% up to 60% yellow, and below 40% red;
                // for example, 156 wins in 234 games is 66.7%, which is green.
                GUI.color = entry.WinRate >= 60 ? Color.green : (entry.WinRate >= 40 ? Color.yellow : Color.red);
                var winRateStyle = new GUIStyle(Text.CurFontStyle)
                {
                    fontSize = 9,
                    alignment = TextAnchor.MiddleCenter
                };
                // F0 rounds to a whole number, so 66.67 is shown as 67%.
                GUI.Label(winRateRect, $"{entry.WinRate:F0}%", winRateStyle);
                GUI.color = Color.white;

                // Restores the default font, since this method switched to Tiny for the row.
                Text.Font = GameFont.Small;
            }
            catch (Exception ex)
            {
                DebugLog($"Error drawing leaderboard entry: {ex.Message}");
            }
        }

        /// <summary>
        /// The arms are tested in order, so ranks 1 to 3 get their own colors before the "&lt;= 10"
        /// arm. Any rank up to 10, including zero or a negative rank, is light green, and higher
        /// ranks are white.
        /// </summary>
        private Color GetRankColor(int rank)
        {
            return rank switch
            {
                1 => new Color(1f, 0.8f, 0f),      // Gold
                2 => new Color(0.8f, 0.8f, 0.8f),  // Silver
                3 => new Color(0.8f, 0.5f, 0.2f),  // Bronze
                <= 10 => new Color(0.6f, 0.9f, 0.6f), // Light green for top 10
                _ => Color.white
            };
        }

        private void LoadLeaderboard()
        {
            // A request in flight blocks new ones, so repeated refresh clicks or timer checks do
            // not stack requests.
            if (isLoadingLeaderboard) return;
            
            try
            {
                isLoadingLeaderboard = true;
                // The flag and the timestamp are set before queuing, so UpdateLeaderboard stops
                // firing immediately.
                lastLeaderboardUpdate = Time.time;
                
                // Load REAL server leaderboard data asynchronously
                LongEventHandler.QueueLongEvent(async () =>
                {
                    try
                    {
                        DebugLog("Requesting real leaderboard data from server...");
                        
                        var networkManager = NetworkManager.Instance;
                        // When the manager is missing or not connected, no request is made and
                        // sample data is used.
                        if (networkManager?.IsConnected == true)
                        {
                            // Fetch top 20 players from REAL SERVER
                            var realLeaderboard = await networkManager.FetchLeaderboard(20, 0);
                            
                            // A null result or one with no entries also falls back to sample data,
                            // so the panel always ends with rows.
                            if (realLeaderboard != null && realLeaderboard.Entries.Count > 0)
                            {
                                leaderboardData = realLeaderboard.Entries;
                                DebugLog($"✅ Successfully loaded REAL leaderboard: {leaderboardData.Count} players from server");
                            }
                            else
                            {
                                DebugLog("⚠️  Server returned empty leaderboard, using fallback data");
                                leaderboardData = GenerateFallbackLeaderboardData();
                            }
                        }
                        else
                        {
                            DebugLog("❌ Not connected to server, using fallback leaderboard data");
                            leaderboardData = GenerateFallbackLeaderboardData();
                        }
                        
                        // Cleared on every path, including the catch below, so the refresh button
                        // works again after a failed load.
                        isLoadingLeaderboard = false;
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"RimChess: Error loading leaderboard: {ex}");
                        leaderboardData = GenerateFallbackLeaderboardData();
                        isLoadingLeaderboard = false;
                    }
                }, "Loading leaderboard", false, null);
            }
            catch (Exception ex)
            {
                DebugLog($"Error initiating leaderboard load: {ex.Message}");
                isLoadingLeaderboard = false;
            }
        }

        /// <summary>
        /// Builds a local list from the current user, when there is one, plus eight fixed sample
        /// players. It sorts the list by Elo from highest to lowest and renumbers ranks from 1, so
        /// the list comes back ordered and consecutively ranked.
        /// </summary>
        private System.Collections.Generic.List<LeaderboardEntry> GenerateFallbackLeaderboardData()
        {
            // Fallback leaderboard data (used when server is not available)
            var leaderboard = new System.Collections.Generic.List<LeaderboardEntry>();
            
            // Current user
            var currentUser = NetworkManager.Instance?.CurrentUser;
            // The user is added first with a provisional rank of 1; the real rank comes from the
            // sort below.
            if (currentUser != null)
            {
                leaderboard.Add(new LeaderboardEntry
                {
                    Rank = 1,
                    Username = currentUser.Username,
                    Elo = currentUser.Elo,
                    GamesPlayed = currentUser.GamesPlayed,
                    GamesWon = currentUser.GamesWon,
                    WinRate = currentUser.GamesPlayed > 0 ? (float)currentUser.GamesWon / currentUser.GamesPlayed * 100 : 0f,
                    SkillLevel = GetSkillLevel(currentUser.Elo),
                    IsOnline = true
                });
            }

            // Other players with varying skill levels
            var otherPlayers = new[]
            {
                ("ChessMaster2024", 2145, 234, 156),
                ("RimWorldPro", 1987, 178, 89),
                ("StrategicMinds", 1876, 145, 87),
                ("TacticalPlayer", 1654, 98, 54),
                ("CasualGamer", 1432, 67, 32),
                ("ChessNovice", 1234, 45, 18),
                ("LearningFast", 1123, 34, 15),
                ("BeginnerLuck", 987, 23, 8)
            };

            // The provisional ranks continue after the user; they are all overwritten after
            // sorting.
            int rank = leaderboard.Count + 1;
            foreach (var (username, elo, gamesPlayed, gamesWon) in otherPlayers)
            {
                // Don't add duplicate for current user
                if (username == currentUser?.Username) continue;
                
                leaderboard.Add(new LeaderboardEntry
                {
                    Rank = rank++,
                    Username = username,
                    Elo = elo,
                    GamesPlayed = gamesPlayed,
                    GamesWon = gamesWon,
                    WinRate = gamesPlayed > 0 ? (float)gamesWon / gamesPlayed * 100 : 0f,
                    SkillLevel = GetSkillLevel(elo),
                    IsOnline = UnityEngine.Random.Range(0f, 1f) > 0.6f // 40% online
                });
            }

            // Sort by ELO descending and update ranks
            leaderboard = leaderboard.OrderByDescending(x => x.Elo).ToList();
            for (int i = 0; i < leaderboard.Count; i++)
            {
                // Ranks become 1 to n in sorted order, which the striping in DrawLeaderboardEntry
                // relies on.
                leaderboard[i].Rank = i + 1;
            }
            
            return leaderboard;
        }

        /// <summary>
        /// Called on every DoWindowContents call; it only starts a load once more than 30 seconds
        /// have passed since the last load began and none is running.
        /// </summary>
        private void UpdateLeaderboard()
        {
            // Auto-update leaderboard every 30 seconds
            if (Time.time - lastLeaderboardUpdate > LEADERBOARD_UPDATE_INTERVAL && !isLoadingLeaderboard)
            {
                LoadLeaderboard();
            }
        }


        /// <summary>
        /// Paints the whole window, then draws the border and a faint blue inner outline.
        /// </summary>
        private void DrawModernBackground(Rect rect)
        {
            // Create a gradient background effect
            Color topColor = new Color(0.15f, 0.15f, 0.2f, 0.95f);
            Color bottomColor = new Color(0.08f, 0.08f, 0.12f, 0.95f);

            // Simple gradient simulation using multiple boxes
            for (int i = 0; i < 10; i++)
            {
                // Dividing by 9 over i from 0 to 9 makes the first slice exactly topColor and the
                // last exactly bottomColor.
                float t = i / 9f;
                Color lerpColor = Color.Lerp(topColor, bottomColor, t);
                // Ten equal horizontal slices cover the rectangle from top to bottom.
                Rect sliceRect = new Rect(rect.x, rect.y + (rect.height * i / 10f), 
                                        rect.width, rect.height / 10f);
                Widgets.DrawBoxSolid(sliceRect, lerpColor);
            }

            // Border with glow effect
            Widgets.DrawBox(rect, 2);
            
            // Inner glow
            Rect innerRect = rect.ContractedBy(1f);
            // A faint blue outline one pixel inside the border; GUI.color is reset afterwards so
            // later drawing is not tinted.
            GUI.color = new Color(0.3f, 0.6f, 1f, 0.1f);
            Widgets.DrawBox(innerRect, 1);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws two chess-piece glyphs swinging in opposite directions around a centered title,
        /// using 35 pixels of listing height.
        /// </summary>
        private void DrawHeader(Listing_Standard listing)
        {
            Text.Font = GameFont.Medium;

            Rect headerRect = listing.GetRect(35f);
            
            // Chess piece icons
            var leftPieceRect = new Rect(headerRect.x, headerRect.y + 5, 25, 25);
            var rightPieceRect = new Rect(headerRect.xMax - 25, headerRect.y + 5, 25, 25);
            
            // Animated chess pieces
            float rotation = Mathf.Sin(animationTime * 2f) * 15f;
            
            // RotateAroundPivot changes GUI.matrix, so the saved matrix is restored after each
            // piece. Otherwise the second piece, the title and every later widget would be drawn
            // rotated.
            Matrix4x4 originalMatrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(rotation, leftPieceRect.center);
            var leftPieceStyle = new GUIStyle(Text.CurFontStyle)
            {
                fontSize = 20,
                normal = { textColor = Color.white },
                alignment = TextAnchor.MiddleCenter
            };
            GUI.Label(leftPieceRect, "♔", leftPieceStyle);
            GUI.matrix = originalMatrix;
            
            // Different rotation for right piece (counter-rotate)
            GUIUtility.RotateAroundPivot(-rotation, rightPieceRect.center);
            var rightPieceStyle = new GUIStyle(Text.CurFontStyle)
            {
                fontSize = 20,
                normal = { textColor = Color.white },
                alignment = TextAnchor.MiddleCenter
            };
            GUI.Label(rightPieceRect, "♕", rightPieceStyle);
            GUI.matrix = originalMatrix;

            // Title
            var titleRect = new Rect(headerRect.x + 30, headerRect.y, 
                                   headerRect.width - 60, headerRect.height);
            var titleStyle = new GUIStyle(Text.CurFontStyle)
            {
                fontSize = 16,
                normal = { textColor = new Color(0.9f, 0.9f, 1f) },
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold
            };
            GUI.Label(titleRect, "♛ Online Arena ♛", titleStyle);

            Text.Font = GameFont.Small;
            listing.Gap(10f);
        }

        /// <summary>
        /// Picks the first state that applies, in this order: no manager, not connected, not
        /// authenticated, then ready with the username.
        /// </summary>
        private void DrawConnectionStatus(Listing_Standard listing)
        {
            Rect statusRect = listing.GetRect(25f);
            var networkManager = NetworkManager.Instance;
            
            string statusText;
            // This local variable hides the statusColor field, so this method does not change the
            // action banner's color.
            Color statusColor;
            string statusIcon;
            
            if (networkManager == null)
            {
                statusText = "Service Unavailable";
                statusColor = Color.red;
                statusIcon = "⚠️";
            }
            else if (!networkManager.IsConnected)
            {
                statusText = "Disconnected";
                statusColor = Color.red;
                statusIcon = "🔴";
            }
            else if (!networkManager.IsAuthenticated)
            {
                statusText = "Authentication Required";
                statusColor = Color.yellow;
                statusIcon = "🟡";
            }
            else
            {
                statusText = $"🟢 Ready - {networkManager.CurrentUser?.Username}!";
                statusColor = Color.green;
                statusIcon = "🌐";
            }
            
            // Pulsing effect for status
            float pulse = (Mathf.Sin(animationTime * 4f) + 1f) * 0.1f + 0.9f;
            GUI.color = Color.Lerp(statusColor, Color.white, 1f - pulse); // at most a tenth toward white
            
            var statusStyle = new GUIStyle(Text.CurFontStyle)
            {
                normal = { textColor = GUI.color },
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                fontSize = 11
            };
            GUI.Label(statusRect, $"{statusIcon} {statusText}", statusStyle);
            GUI.color = Color.white;

            listing.Gap(8f);
        }

        /// <summary>
        /// When there is no current user, the method returns before taking any height, so the
        /// sections below move up.
        /// </summary>
        private void DrawUserProfile(Listing_Standard listing)
        {
            var networkManager = NetworkManager.Instance;
            if (networkManager?.CurrentUser == null) return;

            var user = networkManager.CurrentUser;
            
            // Profile section background
            Rect profileRect = listing.GetRect(50f);
            GUI.color = new Color(0.2f, 0.3f, 0.4f, 0.3f);
            Widgets.DrawBoxSolid(profileRect, GUI.color);
            GUI.color = Color.white;

            // Profile content
            Listing_Standard profileListing = new Listing_Standard();
            profileListing.Begin(profileRect.ContractedBy(6f));

            // Compact single-line stats
            Text.Font = GameFont.Tiny;
            
            var statsRect = profileListing.GetRect(12f);
            
            // ELO with color coding
            var eloRect = new Rect(statsRect.x, statsRect.y, statsRect.width / 3, statsRect.height);
            GUI.color = GetELOColor(user.Elo);
            GUI.Label(eloRect, $"⭐ {user.Elo}", new GUIStyle(Text.CurFontStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 10 });
            GUI.color = Color.white;
            
            // Win Rate
            var winRateRect = new Rect(eloRect.xMax, statsRect.y, statsRect.width / 3, statsRect.height);
            // Same formula as the leaderboard rows: zero games gives 0%, and 7 of 10 gives 70%,
            // shown green.
            float winRate = user.GamesPlayed > 0 ? (float)user.GamesWon / user.GamesPlayed * 100 : 0f;
            GUI.color = winRate >= 60 ? Color.green : (winRate >= 40 ? Color.yellow : Color.red);
            GUI.Label(winRateRect, $"🏆 {winRate:F0}%", new GUIStyle(Text.CurFontStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 10 });
            GUI.color = Color.white;
            
            // Games Played
            var gamesRect = new Rect(winRateRect.xMax, statsRect.y, statsRect.width / 3, statsRect.height);
            GUI.color = Color.cyan;
            GUI.Label(gamesRect, $"🎮 {user.GamesPlayed}", new GUIStyle(Text.CurFontStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 10 });
            GUI.color = Color.white;

            // Skill level indicator (second line)
            var skillRect = profileListing.GetRect(12f);
            string skillLevel = GetSkillLevel(user.Elo);
            GUI.color = GetELOColor(user.Elo);
            var skillStyle = new GUIStyle(Text.CurFontStyle)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Italic,
                fontSize = 10
            };
            GUI.Label(skillRect, $"📊 {skillLevel}", skillStyle);
            GUI.color = Color.white;

            Text.Font = GameFont.Small;
            profileListing.End();
            listing.Gap(8f);
        }

        /// <summary>
        /// Bands are checked from the highest down, so 1750 is purple and 799 is gray. These color
        /// bands differ from the GetSkillLevel bands, so a 1750 player gets the purple color and
        /// the label "Intermediate".
        /// </summary>
        private Color GetELOColor(int elo)
        {
            return elo switch
            {
                >= 2000 => new Color(1f, 0.8f, 0f),      // Gold - Grandmaster
                >= 1600 => new Color(0.9f, 0.4f, 0.9f),  // Purple - Expert  
                >= 1200 => new Color(0.3f, 0.8f, 1f),    // Blue - Advanced
                >= 800 => Color.green,                    // Green - Intermediate
                _ => Color.gray                           // Gray - Beginner
            };
        }

        /// <summary>
        /// 200-point bands from 800 up to 2400, checked from the highest; for example, 1876 gives
        /// "Advanced", 1432 gives "Improving", and anything below 800 gives "Learning".
        /// </summary>
        private string GetSkillLevel(int elo)
        {
            return elo switch
            {
                >= 2400 => "Grandmaster",
                >= 2200 => "Master",
                >= 2000 => "Expert",
                >= 1800 => "Advanced",
                >= 1600 => "Intermediate", 
                >= 1400 => "Improving",
                >= 1200 => "Casual",
                >= 1000 => "Beginner",
                >= 800 => "Novice",
                _ => "Learning"
            };
        }

        private void DrawTimeControlSection(Listing_Standard listing)
        {
            Text.Font = GameFont.Medium;
            listing.Label("⏱️ Time Control");
            Text.Font = GameFont.Small;
            listing.Gap(5f);

            // Grid layout for time control options
            Rect optionsRect = listing.GetRect(70f);
            var columns = 4;
            // Three 10-pixel gaps sit between four columns; a 376-pixel width gives (376 - 30) / 4
            // = 86.5 pixels per button.
            var buttonWidth = (optionsRect.width - 30f) / columns;
            var buttonHeight = 30f;

            for (int i = 0; i < timeControlOptions.Length; i++)
            {
                // Row-major placement: index 5 falls in row 1, column 1.
                var row = i / columns;
                var col = i % columns;
                
                var buttonRect = new Rect(
                    optionsRect.x + col * (buttonWidth + 10f),
                    optionsRect.y + row * (buttonHeight + 10f),
                    buttonWidth,
                    buttonHeight
                );

                // Compares against the stored minutes, so no cell is highlighted if the setting
                // holds a value that is not in the array.
                bool isSelected = timeControlOptions[i] == timeControlMinutes;
                
                // Visual styling for selected option
                if (isSelected)
                {
                    GUI.color = new Color(0.3f, 0.8f, 0.3f);
                    Widgets.DrawBoxSolid(buttonRect, GUI.color);
                    GUI.color = Color.white;
                }
                else
                {
                    GUI.color = new Color(0.2f, 0.2f, 0.3f, 0.8f);
                    Widgets.DrawBoxSolid(buttonRect, GUI.color);
                    GUI.color = Color.white;
                }

                // Button text
                var labelStyle = new GUIStyle(Text.CurFontStyle)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 9,
                    normal = { textColor = isSelected ? Color.black : Color.white }
                };

                string buttonText = $"{timeControlOptions[i]}m\n{timeControlLabels[i]}";
                
                // An invisible button catches the click. Changes are ignored while hosting or
                // searching, so the time control cannot change in the middle of matchmaking.
                if (GUI.Button(buttonRect, "", GUIStyle.none))
                {
                    if (!isWaitingForOpponent && !isSearchingForGame)
                    {
                        timeControlMinutes = timeControlOptions[i];
                        DebugLog($"Time control changed to {timeControlMinutes} minutes ({timeControlLabels[i]})");
                    }
                }
                
                // The label is drawn after the button so its text shows on top of the filled cell.
                GUI.Label(buttonRect, buttonText, labelStyle);
            }

            listing.Gap(8f);
        }

        private void DrawActionSection(Listing_Standard listing)
        {
            // Status message with icon
            if (!string.IsNullOrEmpty(statusMessage))
            {
                Rect messageRect = listing.GetRect(35f);
                
                // Animated background
                float pulse = (Mathf.Sin(animationTime * 3f) + 1f) * 0.1f + 0.1f;
                GUI.color = Color.Lerp(statusColor, Color.white, 1f - pulse); // at most a tenth toward white
                Widgets.DrawBoxSolid(messageRect, new Color(GUI.color.r, GUI.color.g, GUI.color.b, 0.2f));
                GUI.color = Color.white;
                
                var messageStyle = new GUIStyle(Text.CurFontStyle)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 12,
                    normal = { textColor = statusColor },
                    fontStyle = FontStyle.Bold
                };
                
                string displayText = GetStatusIcon() + " " + statusMessage;
                // The animated dots are added only while searching, not while waiting as host.
                if (isSearchingForGame)
                {
                    displayText += searchingDots;
                }
                
                GUI.Label(messageRect, displayText, messageStyle);
                listing.Gap(8f);
            }

            // Main action buttons in a row
            Rect actionRect = listing.GetRect(45f);
            var buttonWidth = (actionRect.width - 10f) / 2f;
            
            var createButtonRect = new Rect(actionRect.x, actionRect.y, buttonWidth, actionRect.height);
            var searchButtonRect = new Rect(actionRect.x + buttonWidth + 10f, actionRect.y, buttonWidth, actionRect.height);

            var networkManager = NetworkManager.Instance;
            // Both actions need a signed-in manager and no matchmaking already running.
            bool canCreate = !isWaitingForOpponent && !isSearchingForGame && (networkManager?.IsAuthenticated ?? false);
            bool canSearch = !isWaitingForOpponent && !isSearchingForGame && (networkManager?.IsAuthenticated ?? false);

            // Create Game Button with enhanced styling
            DrawEnhancedButton(createButtonRect, 
                isWaitingForOpponent ? "🔄 Waiting..." : "🎯 Create", 
                canCreate, 
                isWaitingForOpponent ? Color.yellow : new Color(0.2f, 0.8f, 0.2f),
                CreateGame);

            // Search Button with enhanced styling  
            DrawEnhancedButton(searchButtonRect,
                isSearchingForGame ? "🔍 Searching" + searchingDots : "🎲 Find Game",
                canSearch,
                isSearchingForGame ? Color.cyan : new Color(0.2f, 0.4f, 0.8f),
                SearchForGame);

            listing.Gap(8f);

            // Cancel button if matchmaking
            if (isWaitingForOpponent || isSearchingForGame)
            {
                Rect cancelRect = listing.GetRect(30f);
                DrawEnhancedButton(cancelRect, "❌ Cancel", true, Color.red, CancelMatchmaking);
                listing.Gap(8f);
            }
        }

        /// <summary>
        /// Draws a custom filled button: gray when disabled, lighter on hover. It calls the action
        /// only on a click while enabled, and always resets GUI.enabled to true, so callers need
        /// not restore it.
        /// </summary>
        private void DrawEnhancedButton(Rect rect, string text, bool enabled, Color color, System.Action action)
        {
            GUI.enabled = enabled;
            
            // Background with gradient effect
            Color buttonColor = enabled ? color : Color.gray;
            
            // Hover effect (if mouse over and enabled)
            if (enabled && Mouse.IsOver(rect))
            {
                buttonColor = Color.Lerp(buttonColor, Color.white, 0.2f);
            }
            
            GUI.color = buttonColor;
            Widgets.DrawBoxSolid(rect, GUI.color);
            GUI.color = Color.white;
            
            // Border
            Widgets.DrawBox(rect, enabled ? 2 : 1);
            
            // Text
            var textStyle = new GUIStyle(Text.CurFontStyle)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 11,
                normal = { textColor = enabled ? Color.white : Color.gray },
                fontStyle = FontStyle.Bold
            };
            
            // The click is read before the label is drawn; the extra enabled check guards the
            // action even if the invisible button still reports a click.
            if (Widgets.ButtonInvisible(rect) && enabled)
            {
                action?.Invoke();
            }
            
            GUI.Label(rect, text, textStyle);
            GUI.enabled = true;
        }

        /// <summary>
        /// The matchmaking flags take precedence over the banner color. Only exact red or green get
        /// their own icons; gray, yellow, cyan and orange all fall to the info icon.
        /// </summary>
        private string GetStatusIcon()
        {
            if (isWaitingForOpponent) return "⏳";
            if (isSearchingForGame) return "🔍";
            if (statusColor == Color.red) return "⚠️";
            if (statusColor == Color.green) return "✅";
            return "ℹ️";
        }

        /// <summary>
        /// Five fixed 10-pixel help lines inside a 60-pixel tinted box.
        /// </summary>
        private void DrawHelpSection(Listing_Standard listing)
        {
            // Help with updated information + leaderboard
            Rect helpRect = listing.GetRect(60f);
            GUI.color = new Color(0.1f, 0.2f, 0.3f, 0.3f);
            Widgets.DrawBoxSolid(helpRect, GUI.color);
            GUI.color = Color.white;

            Listing_Standard helpListing = new Listing_Standard();
            helpListing.Begin(helpRect.ContractedBy(6f));
            
            Text.Font = GameFont.Tiny;
            var helpStyle = new GUIStyle(Text.CurFontStyle)
            {
                normal = { textColor = new Color(0.8f, 0.8f, 0.9f) },
                fontSize = 9
            };
            
            GUI.Label(helpListing.GetRect(10f), "💡 ELO-based matchmaking finds balanced opponents", helpStyle);
            GUI.Label(helpListing.GetRect(10f), "• Create: Host game • Find: Join existing game", helpStyle);
            GUI.Label(helpListing.GetRect(10f), "• Rankings update in real-time", helpStyle);
            GUI.Label(helpListing.GetRect(10f), "• Check leaderboard for top players →", helpStyle);
            GUI.Label(helpListing.GetRect(10f), "• Press Ctrl+Shift+C to open/close chess menu", helpStyle);
            
            Text.Font = GameFont.Small;
            helpListing.End();
            listing.Gap(5f);
        }

        private void DrawFooter(Listing_Standard listing)
        {
            Rect footerRect = listing.GetRect(30f);
            var closeButtonRect = new Rect(footerRect.xMax - 60f, footerRect.y, 60f, footerRect.height);
            
            // Goes through the overridden Close, so any pending matchmaking is cancelled and the
            // event handlers are removed.
            DrawEnhancedButton(closeButtonRect, "Close", true, Color.gray, 
                () => Close());
        }

        /// <summary>
        /// Minimal layout used when the full layout throws; it still offers Close, so the window
        /// can always be dismissed.
        /// </summary>
        private void DrawFallbackUI(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);

            listing.Label("RimChess Online Matchmaking");
            listing.Label("Error in enhanced UI - using fallback mode");
            
            if (listing.ButtonText("Close"))
            {
                Close();
            }

            listing.End();
        }

        #region Animation Methods

        /// <summary>
        /// Every half second it cycles "", ".", "..", "..." and back, a full cycle every 2 seconds;
        /// it runs even when not searching.
        /// </summary>
        private void UpdateSearchingAnimation()
        {
            if (Time.time - lastDotUpdate > 0.5f)
            {
                lastDotUpdate = Time.time;
                if (searchingDots.Length >= 3)
                    searchingDots = "";
                else
                    searchingDots += ".";
            }
        }

        #endregion

        #region Networking Methods

        /// <summary>
        /// Sets the waiting flag before sending the request so the buttons lock at once; the game
        /// id arrives later through OnWaitingForOpponent.
        /// </summary>
        private void CreateGame()
        {
            var networkManager = NetworkManager.Instance;
            if (networkManager == null || !networkManager.IsAuthenticated)
            {
                ShowStatus("❌ Not connected or authenticated", Color.red);
                return;
            }

            isWaitingForOpponent = true;
            // The label comes from the parallel array; 10 minutes is index 3, which reads
            // "Standard".
            ShowStatus($"🎯 Creating {timeControlLabels[Array.IndexOf(timeControlOptions, timeControlMinutes)]} game...", Color.yellow);
            
            networkManager.CreateGame(timeControlMinutes);
            DebugLog($"Creating {timeControlLabels[Array.IndexOf(timeControlOptions, timeControlMinutes)]} game with {timeControlMinutes} minute time control");
        }

        private void SearchForGame()
        {
            var networkManager = NetworkManager.Instance;
            if (networkManager == null || !networkManager.IsAuthenticated)
            {
                ShowStatus("❌ Not connected or authenticated", Color.red);
                return;
            }

            isSearchingForGame = true;
            ShowStatus("🔍 Searching for ELO-matched games", Color.cyan);
            // Resets the dots so each search's animation starts from empty.
            searchingDots = "";
            
            networkManager.SearchForGame();
            DebugLog("Searching for ELO-matched games");
        }

        /// <summary>
        /// Local state is cleared even when NetworkManager.Instance is null, so the window always
        /// returns to idle.
        /// </summary>
        private void CancelMatchmaking()
        {
            var networkManager = NetworkManager.Instance;
            networkManager?.CancelMatchmaking();

            isWaitingForOpponent = false;
            isSearchingForGame = false;
            currentGameId = "";
            ShowStatus("Matchmaking cancelled", Color.gray);
            DebugLog("Matchmaking cancelled by user");
        }

        /// <summary>
        /// Single place where the banner text and color change; each change is also logged when
        /// debug logging is on.
        /// </summary>
        private void ShowStatus(string message, Color color)
        {
            statusMessage = message;
            statusColor = color;
            DebugLog($"Status: {message}");
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Whichever mode was active before, the window ends in the waiting-as-host state with
        /// Cancel available.
        /// </summary>
        private void OnWaitingForOpponent(string gameId)
        {
            currentGameId = gameId;
            isWaitingForOpponent = true;
            isSearchingForGame = false;
            
            // Labels come from the locally selected time control, not from anything carried by the
            // event.
            string timeControlLabel = timeControlLabels[Array.IndexOf(timeControlOptions, timeControlMinutes)];
            ShowStatus($"⏳ Waiting for challenger... ({timeControlLabel})", Color.yellow);
            DebugLog($"Waiting for opponent in {timeControlLabel} game {gameId}");
        }

        /// <summary>
        /// Both flags are cleared before Close is called below; otherwise Close would call
        /// CancelMatchmaking on the match that was just found.
        /// </summary>
        private void OnMatchFound(MatchFoundData matchData)
        {
            isWaitingForOpponent = false;
            isSearchingForGame = false;
            DebugLog($"Match found: {matchData.GameId} vs {matchData.OpponentUsername}");

            // Show success message
            Messages.Message(
                $"🎯 MATCH FOUND! You ({matchData.YourColor}) vs {matchData.OpponentUsername} (ELO: {matchData.OpponentElo})",
                new TargetInfo(player), 
                MessageTypeDefOf.PositiveEvent,
                historical: true
            );

            // Create online game session
            var onlineSession = new OnlineGameSession(
                player, 
                matchData.GameId, 
                matchData.OpponentUsername,
                matchData.OpponentElo,
                matchData.YourColor == "white",
                chessTable
            );

            // Close matchmaking
            Close();

            // Open online chess window
            Find.WindowStack.Add(new Window_ChessOnline(onlineSession, player));
            DebugLog("ELO-matched game starting - opening chess window");
        }

        /// <summary>
        /// Only the search flag is cleared, which brings the buttons back and suggests hosting
        /// instead.
        /// </summary>
        private void OnNoGamesFound()
        {
            isSearchingForGame = false;
            ShowStatus("🤷 No ELO-matched games found. Try creating one!", new Color(1f, 0.6f, 0f));
            DebugLog("No ELO-matched games found in search");
        }

        private void OnConnectionChanged(bool connected)
        {
            // A lost connection drops both modes locally without calling the manager; a restored
            // connection only updates the banner.
            if (!connected)
            {
                isWaitingForOpponent = false;
                isSearchingForGame = false;
                ShowStatus("🔴 Connection lost", Color.red);
                DebugLog("Connection lost during matchmaking");
            }
            else
            {
                ShowStatus("🟢 Connected successfully", Color.green);
                DebugLog("Connection restored during matchmaking");
            }
        }

        #endregion

        /// <summary>
        /// Cancels any pending request first, then detaches all four handlers so later network
        /// events no longer reach this closed window.
        /// </summary>
        public override void Close(bool doCloseSound = true)
        {
            // Cancel any pending matchmaking
            if (isWaitingForOpponent || isSearchingForGame)
            {
                CancelMatchmaking();
            }

            // Unsubscribe from events
            if (NetworkManager.Instance != null)
            {
                NetworkManager.Instance.OnWaitingForOpponent -= OnWaitingForOpponent;
                NetworkManager.Instance.OnMatchFound -= OnMatchFound;
                NetworkManager.Instance.OnNoGamesFound -= OnNoGamesFound;
                NetworkManager.Instance.OnConnectionChanged -= OnConnectionChanged;
            }

            DebugLog("Enhanced matchmaking window with leaderboard closed");
            // The base call removes the window from the stack and plays the close sound when
            // doCloseSound is true.
            base.Close(doCloseSound);
        }
    }
}
