/*
 * Connects this RimWorld mod to a chess server over one WebSocketClient, turning outgoing requests
 * (register, login, matchmaking, moves, chat, resign, sync, leaderboard) into named events with
 * dictionary payloads. Incoming server events are collected from the client every frame in
 * GameComponentUpdate and passed one by one to HandleSocketEvent. HandleSocketEvent dispatches
 * them by name to handlers that read loosely typed dictionaries through GetStringValue,
 * GetIntValue and GetLongValue into the plain data classes at the end of the file, then raise C#
 * events for subscribers. Two flags gate the public calls: isConnected follows the socket
 * callbacks, and isAuthenticated becomes true only on login_success and is cleared on disconnect,
 * so callers connect, then log in, before matchmaking or play. FetchLeaderboard is async and polls
 * a field that the frame-driven reply handler fills, matching the reply by request id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RimWorld;
using Verse;

namespace RimChess.Online
{
    /// <summary>
    /// Core network manager for RimChess online multiplayer
    /// Handles WebSocket connection, authentication, matchmaking, and real-time game communication
    /// </summary>
    public class NetworkManager : GameComponent
    {
        /// <summary>
        /// Set by each constructor call, so the most recently created component wins; the previous
        /// one's socket is told to disconnect first.
        /// </summary>
        private static NetworkManager instance;
        /// <summary>
        /// Created once in the constructor and never replaced, so the subscriptions made there last
        /// for the component's lifetime.
        /// </summary>
        private WebSocketClient webSocket;
        /// <summary>
        /// Set true only by OnWebSocketConnected and false only by OnWebSocketDisconnected;
        /// RegisterUser, LoginUser and FetchLeaderboard check it.
        /// </summary>
        private bool isConnected = false;
        /// <summary>
        /// True only after a login_success event; every game action (create, search, move, chat,
        /// resign, sync, reconnect) returns early while it is false.
        /// </summary>
        private bool isAuthenticated = false;
        /// <summary>
        /// Built from the login_success payload; its Elo is overwritten in HandleGameOver when this
        /// user is named as winner or loser.
        /// </summary>
        private UserInfo currentUser;
        /// <summary>
        /// Only changed through SetCurrentOnlineGame, which detaches the session it replaces.
        /// </summary>
        private OnlineGameSession currentOnlineGame;

        // Server configuration
        private const string DEFAULT_SERVER_URL = "https://203.0.113.10:3030";
        /// <summary>
        /// Overwritten by every ConnectToServer call that gets past the already-connected check;
        /// passing null falls back to the default.
        /// </summary>
        private string serverUrl = DEFAULT_SERVER_URL;
        /// <summary>
        /// A single slot holding the latest leaderboard reply; a newer reply replaces an older one,
        /// and FetchLeaderboard accepts it only when its RequestId matches.
        /// </summary>
        private LeaderboardDataWithTimestamp lastReceivedLeaderboardData;

        /// <summary>
        /// Null until the first NetworkManager is constructed.
        /// </summary>
        public static NetworkManager Instance => instance;

        // Centralized debug logging
        private void DebugLog(string message)
        {
            // Comparing with true makes a missing Settings object count as logging switched off.
            if (RimChessMod.Settings?.logMultiplayerSync == true)
            {
                Log.Message($"RimChess [Network]: {message}");
            }
        }

        // Events for components to subscribe to
        public event Action<bool> OnConnectionChanged;
        /// <summary>
        /// The events from here down are raised inside HandleSocketEvent, so their subscribers run
        /// during GameComponentUpdate; an exception thrown by a subscriber is caught and logged
        /// there.
        /// </summary>
        public event Action<UserInfo> OnLoginSuccess;
        public event Action<string> OnLoginFailed;
        public event Action<string> OnRegistrationResult;
        public event Action<MatchFoundData> OnMatchFound;
        public event Action OnNoGamesFound;
        public event Action<string> OnWaitingForOpponent;
        /// <summary>
        /// For a game-ending move this fires first, then OnGameOver fires for the same payload.
        /// </summary>
        public event Action<OnlineMoveData> OnMoveReceived;
        public event Action<ChatMessage> OnChatReceived;
        public event Action<GameOverData> OnGameOver;
        public event Action<TimerUpdateData> OnTimerUpdate;

        /// <summary>
        /// The Game argument is unused. The old instance's DisconnectAsync is started but not
        /// awaited, so it can still be running when the new client is created.
        /// </summary>
        public NetworkManager(Game game) : base()
        {
            // The component of the previous game lets its connection go.
            instance?.webSocket?.DisconnectAsync();
            instance = this;
            webSocket = new WebSocketClient();
            
            // Subscribe to WebSocket events
            webSocket.OnConnected += OnWebSocketConnected;
            webSocket.OnDisconnected += OnWebSocketDisconnected;
        }

        // Every frame, paused or not, so replies are handled while the game is paused.
        public override void GameComponentUpdate()
        {
            base.GameComponentUpdate();
            // Incoming events are only acted on here, so no handler or reply-driven event runs
            // until RimWorld updates this component.
            ProcessIncomingEvents();
        }

        private void ProcessIncomingEvents()
        {
            // A null result means there is nothing to do this frame.
            var events = webSocket?.GetAllEvents();
            if (events == null) return;

            foreach (var socketEvent in events)
            {
                // Events are handled in the order the client returns them, so a move and the
                // game_over that follows it reach subscribers in that order.
                HandleSocketEvent(socketEvent.Name, socketEvent.Data);
            }
        }

        private void HandleSocketEvent(string eventName, Dictionary<string, object> data)
        {
            // The catch sits inside the per-event call, so one failing handler or subscriber is
            // logged and the loop still handles the rest of this frame's batch.
            try
            {
                DebugLog($"Handling event: {eventName}");
                
                switch (eventName)
                {
                    case "connection_confirmed":
                        DebugLog("Server connection confirmed");
                        break;
                        
                    case "registration_success":
                        OnRegistrationResult?.Invoke("Registration successful! You can now log in.");
                        break;
                        
                    case "registration_failure":
                        // A missing or null reason falls back to the generic text, so subscribers
                        // always get a non-null message.
                        var regReason = GetStringValue(data, "reason", "Registration failed");
                        OnRegistrationResult?.Invoke($"Registration failed: {regReason}");
                        break;
                        
                    case "login_success":
                        HandleLoginSuccess(data);
                        break;
                        
                    case "login_failure":
                        var loginReason = GetStringValue(data, "reason", "Login failed");
                        OnLoginFailed?.Invoke(loginReason);
                        break;

                    case "waiting_for_opponent":
                        // A missing gameId is passed on as an empty string, not null.
                        var gameId = GetStringValue(data, "gameId", "");
                        OnWaitingForOpponent?.Invoke(gameId);
                        break;

                    // The log text is informational only; it goes through DebugLog and appears
                    // only when sync logging is enabled.
                    case "match_found":
                        DebugLog("CRITICAL: match_found event received from server");
                        HandleMatchFound(data);
                        break;

                    case "no_games_found":
                        OnNoGamesFound?.Invoke();
                        break;

                    case "move_made":
                        HandleMoveReceived(data);
                        break;

                    case "chat":
                        HandleChatReceived(data);
                        break;

                    case "game_over":
                        HandleGameOver(data);
                        break;

                    case "timer_update":
                        HandleTimerUpdate(data);
                        break;

                    case "leaderboard_data":
                        HandleLeaderboardReceived(data);
                        break;

                    case "invalid_move":
                        var reason = GetStringValue(data, "reason", "Invalid move");
                        // A rejected move is shown to the player as a message only; no event is
                        // raised, so the board UI is not told directly.
                        Messages.Message($"Invalid move: {reason}", MessageTypeDefOf.RejectInput);
                        break;

                    case "error":
                        var message = GetStringValue(data, "message", "Server error");
                        Messages.Message($"Server error: {message}", MessageTypeDefOf.RejectInput);
                        break;
                        
                    default:
                        // Unknown event names are ignored apart from the debug log.
                        DebugLog($"Unhandled event: {eventName}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error handling socket event {eventName}: {ex}");
            }
        }

        /// <summary>
        /// Returns the default for null data, a missing key or a null value; otherwise the value's
        /// ToString, so a boxed 5 becomes "5" and a nested dictionary becomes its type name.
        /// </summary>
        private string GetStringValue(Dictionary<string, object> data, string key, string defaultValue)
        {
            if (data != null && data.TryGetValue(key, out object value))
            {
                return value?.ToString() ?? defaultValue;
            }
            return defaultValue;
        }

        /// <summary>
        /// Tries the cheap type matches first, then text parsing: a boxed int or long is used
        /// directly, "42" parses to 42, and a double such as 1500.5 formats as "1500.5", fails to
        /// parse and yields the default.
        /// </summary>
        private int GetIntValue(Dictionary<string, object> data, string key, int defaultValue)
        {
            if (data != null && data.TryGetValue(key, out object value))
            {
                if (value is int intValue) return intValue;
                if (value is long longValue) return (int)longValue;
                if (int.TryParse(value?.ToString(), out int result)) return result;
            }
            return defaultValue;
        }
        
        /// <summary>
        /// Same order as GetIntValue but widening: a boxed int converts to long without loss, and
        /// text is parsed as a 64-bit number.
        /// </summary>
        private long GetLongValue(Dictionary<string, object> data, string key, long defaultValue)
        {
            if (data != null && data.TryGetValue(key, out object value))
            {
                if (value is long longValue) return longValue;
                if (value is int intValue) return intValue;
                if (long.TryParse(value?.ToString(), out long result)) return result;
            }
            return defaultValue;
        }

        private void OnWebSocketConnected()
        {
            // The flag is set before subscribers are told, so a handler can call LoginUser
            // straight away.
            isConnected = true;
            OnConnectionChanged?.Invoke(true);
            DebugLog("WebSocket connected successfully");
        }

        private void OnWebSocketDisconnected(string reason)
        {
            isConnected = false;
            // Losing the socket also drops the login, so after reconnecting the user must log in
            // again; currentOnlineGame is left as it was.
            isAuthenticated = false;
            currentUser = null;
            OnConnectionChanged?.Invoke(false);
            DebugLog($"WebSocket disconnected: {reason}");
        }

        /// <summary>
        /// Returns true at once when already connected, without changing the URL or reconnecting to
        /// a different one.
        /// </summary>
        public async Task<bool> ConnectToServer(string url = null)
        {
            if (isConnected)
            {
                return true;
            }

            serverUrl = url ?? DEFAULT_SERVER_URL;
            DebugLog($"Connecting to server: {serverUrl}");

            try
            {
                // The connected flag is not set here; it follows from the client's OnConnected
                // callback.
                return await webSocket.ConnectAsync(serverUrl);
            }
            catch (Exception e)
            {
                Log.Error($"RimChess: Failed to connect to server: {e}");
                return false;
            }
        }

        /// <summary>
        /// Flags are not reset here; they are cleared by the OnDisconnected callback when the
        /// client reports the disconnect.
        /// </summary>
        public async Task DisconnectFromServer()
        {
            if (webSocket != null)
            {
                await webSocket.DisconnectAsync();
            }
        }

        /// <summary>
        /// Needs only a connection, not a login. The outcome arrives later as registration_success
        /// or registration_failure and is reported through the same OnRegistrationResult event as
        /// the immediate not-connected case.
        /// </summary>
        public void RegisterUser(string username, string password)
        {
            if (!isConnected)
            {
                OnRegistrationResult?.Invoke("Not connected to server");
                return;
            }

            var registrationData = new Dictionary<string, object>
            {
                ["username"] = username,
                ["password"] = password
            };

            webSocket.EmitEvent("register", registrationData);
            DebugLog($"Registration request sent for user: {username}");
        }

        /// <summary>
        /// The result comes back asynchronously: login_success goes to HandleLoginSuccess, and
        /// login_failure raises OnLoginFailed with the server's reason.
        /// </summary>
        public void LoginUser(string username, string password)
        {
            if (!isConnected)
            {
                OnLoginFailed?.Invoke("Not connected to server");
                return;
            }

            var loginData = new Dictionary<string, object>
            {
                ["username"] = username,
                ["password"] = password
            };

            webSocket.EmitEvent("login", loginData);
            DebugLog($"Login request sent for user: {username}");
        }

        private void HandleLoginSuccess(Dictionary<string, object> data)
        {
            // Missing fields fall back to defaults; for example, a payload without elo gives a
            // user rated 1200.
            currentUser = new UserInfo
            {
                UserId = GetIntValue(data, "userId", 0),
                Username = GetStringValue(data, "username", ""),
                Elo = GetIntValue(data, "elo", 1200),
                GamesPlayed = GetIntValue(data, "gamesPlayed", 0),
                GamesWon = GetIntValue(data, "gamesWon", 0)
            };

            // Authentication is marked before OnLoginSuccess fires, so subscribers can immediately
            // create or search for games.
            isAuthenticated = true;
            OnLoginSuccess?.Invoke(currentUser);
            DebugLog($"Login successful for {currentUser.Username} (ELO: {currentUser.Elo})");
        }

        /// <summary>
        /// The server's answers handled above include waiting_for_opponent (with the new game's id)
        /// and match_found once an opponent joins.
        /// </summary>
        public void CreateGame(int timeControl = 30)
        {
            if (!isAuthenticated)
            {
                Messages.Message("Must be logged in to create games", MessageTypeDefOf.RejectInput);
                return;
            }

            // The default of 30 matches the timeControl fallback used when reading match_found,
            // which the debug log reports in minutes.
            var createData = new Dictionary<string, object> { ["timeControl"] = timeControl };
            webSocket.EmitEvent("create_game", createData);
            DebugLog("Create game request sent");
        }

        /// <summary>
        /// Replies handled above include match_found and no_games_found, which raise OnMatchFound
        /// and OnNoGamesFound.
        /// </summary>
        public void SearchForGame()
        {
            if (!isAuthenticated)
            {
                Messages.Message("Must be logged in to search for games", MessageTypeDefOf.RejectInput);
                return;
            }

            webSocket.EmitEvent("search_for_game", new Dictionary<string, object>());
            DebugLog("Search for game request sent");
        }

        public void CancelMatchmaking()
        {
            // Does nothing while logged out, with no message to the player.
            if (!isAuthenticated) return;

            webSocket.EmitEvent("cancel_matchmaking", new Dictionary<string, object>());
            DebugLog("Matchmaking cancelled");
        }

        private void HandleMatchFound(Dictionary<string, object> data)
        {
            // Missing fields get defaults, so a match_found with no yourColor is treated as white
            // and one with no timeControl as 30.
            var matchFoundData = new MatchFoundData
            {
                GameId = GetStringValue(data, "gameId", ""),
                YourColor = GetStringValue(data, "yourColor", "white"),
                TimeControl = GetIntValue(data, "timeControl", 30)
            };

            // Opponent details are read only from a nested dictionary; if it is absent or of
            // another shape, OpponentUsername stays null and OpponentElo stays 0.
            if (data.TryGetValue("opponent", out object opponentObj))
            {
                if (opponentObj is Dictionary<string, object> opponentData)
                {
                    matchFoundData.OpponentUsername = GetStringValue(opponentData, "username", "Unknown");
                    matchFoundData.OpponentElo = GetIntValue(opponentData, "elo", 1200);
                }
            }

            DebugLog($"MATCH FOUND EVENT RECEIVED:");
            DebugLog($"   Game ID: {matchFoundData.GameId}");
            DebugLog($"   Your Color: {matchFoundData.YourColor}");
            DebugLog($"   Opponent: {matchFoundData.OpponentUsername} (ELO: {matchFoundData.OpponentElo})");
            DebugLog($"   Time Control: {matchFoundData.TimeControl} minutes");
            
            OnMatchFound?.Invoke(matchFoundData);
            DebugLog($"Match found notification sent to UI - GameID: {matchFoundData.GameId}");
        }

        /// <summary>
        /// The move string is sent as given, with no local check; a rejection comes back as
        /// invalid_move and is shown as a message.
        /// </summary>
        public void SendMove(string gameId, string move)
        {
            if (!isAuthenticated)
            {
                Messages.Message("Not authenticated", MessageTypeDefOf.RejectInput);
                return;
            }

            var moveData = new Dictionary<string, object>
            {
                ["gameId"] = gameId,
                ["move"] = move
            };

            webSocket.EmitEvent("move", moveData);
            DebugLog($"Move sent: {move} for game {gameId}");
        }

        private void HandleMoveReceived(Dictionary<string, object> data)
        {
            // Text fields default to empty strings and Turn to "white" when missing, so
            // subscribers never see null in them.
            var moveData = new OnlineMoveData
            {
                GameId = GetStringValue(data, "gameId", ""),
                Move = GetStringValue(data, "move", ""),
                From = GetStringValue(data, "from", ""),
                To = GetStringValue(data, "to", ""),
                Fen = GetStringValue(data, "fen", ""),
                Turn = GetStringValue(data, "turn", "white"),
                Player = GetStringValue(data, "player", "")
            };

            // Handle timer updates
            if (data.TryGetValue("playerTimeRemaining", out object playerTime))
            {
                // The time fields are set only when their keys are present, so null means the
                // server sent no time, while a present but unreadable value becomes 0.
                moveData.PlayerTimeRemaining = GetIntValue(data, "playerTimeRemaining", 0);
                DebugLog($"Move data includes player time: {moveData.PlayerTimeRemaining}s");
            }
            
            if (data.TryGetValue("opponentTimeRemaining", out object opponentTime))
            {
                moveData.OpponentTimeRemaining = GetIntValue(data, "opponentTimeRemaining", 0);
                DebugLog($"Move data includes opponent time: {moveData.OpponentTimeRemaining}s");
            }

            if (data.TryGetValue("serverTimestamp", out object timestamp))
            {
                // A boxed long is used directly; anything else, such as a boxed int or text, goes
                // through parsing, and a value that fails both leaves ServerTimestamp null.
                if (timestamp is long longTimestamp)
                {
                    moveData.ServerTimestamp = longTimestamp;
                }
                else if (long.TryParse(timestamp?.ToString(), out long parsedTimestamp))
                {
                    moveData.ServerTimestamp = parsedTimestamp;
                }
                
                if (moveData.ServerTimestamp.HasValue)
                {
                    DebugLog($"Move data includes server timestamp: {moveData.ServerTimestamp}");
                }
            }

            // Handle game end in move data
            if (data.TryGetValue("gameEnd", out object gameEndObj) && gameEndObj != null)
            {
                // The ending move still reaches the board before the game over.
                OnMoveReceived?.Invoke(moveData);
                // The nested gameEnd payload is handled as a game_over, and the return keeps
                // OnMoveReceived from firing a second time for this move.
                HandleGameOver(gameEndObj as Dictionary<string, object>);
                return;
            }

            OnMoveReceived?.Invoke(moveData);
            DebugLog($"Move received: {moveData.Move} by {moveData.Player} with timer data");
        }

        public void SendChatMessage(string gameId, string message)
        {
            // Null or empty text is dropped silently; whitespace-only text passes this check and
            // is sent as an empty string after Trim.
            if (!isAuthenticated || string.IsNullOrEmpty(message)) return;

            var chatData = new Dictionary<string, object>
            {
                ["gameId"] = gameId,
                ["message"] = message.Trim()
            };

            webSocket.EmitEvent("chat", chatData);
            // The log preview takes at most the first 50 characters of the untrimmed message and
            // always appends "...".
            DebugLog($"Chat message sent: {message.Substring(0, Math.Min(message.Length, 50))}...");
        }

        private void HandleChatReceived(Dictionary<string, object> data)
        {
            // When the payload has no timestamp, the local clock is used in DateTime.ToBinary
            // form, so Timestamp may be in either the server's format or that binary form.
            var chatMessage = new ChatMessage
            {
                GameId = GetStringValue(data, "gameId", ""),
                Username = GetStringValue(data, "username", ""),
                Message = GetStringValue(data, "message", ""),
                Timestamp = GetLongValue(data, "timestamp", DateTime.Now.ToBinary())
            };

            OnChatReceived?.Invoke(chatMessage);
            DebugLog($"Chat received from {chatMessage.Username}: {chatMessage.Message}");
        }

        /// <summary>
        /// Silently ignored while logged out; the end of the game is expected back as a game_over
        /// event with reason "resignation".
        /// </summary>
        public void ResignGame(string gameId)
        {
            if (!isAuthenticated) return;

            var resignData = new Dictionary<string, object> { ["gameId"] = gameId };
            webSocket.EmitEvent("resign", resignData);
            DebugLog($"Resignation sent for game {gameId}");
        }

        private void HandleGameOver(Dictionary<string, object> data)
        {
            // The new ELO values stay null unless their keys are present, while the ELO changes
            // default to 0, so they are never null when built here.
            var gameOverData = new GameOverData
            {
                GameId = GetStringValue(data, "gameId", ""),
                Result = GetStringValue(data, "result", ""),
                Winner = GetStringValue(data, "winner", ""),
                Loser = GetStringValue(data, "loser", ""),
                Reason = GetStringValue(data, "reason", ""),
                ResignedPlayer = GetStringValue(data, "resignedPlayer", ""),
                WinnerEloChange = GetIntValue(data, "winnerEloChange", 0),
                LoserEloChange = GetIntValue(data, "loserEloChange", 0),
                WinnerNewElo = data.ContainsKey("winnerNewElo") ? GetIntValue(data, "winnerNewElo", 0) : (int?)null,
                LoserNewElo = data.ContainsKey("loserNewElo") ? GetIntValue(data, "loserNewElo", 0) : (int?)null,
                GameDuration = GetStringValue(data, "gameDuration", ""),
                TotalMoves = GetIntValue(data, "totalMoves", 0),
                FinalFen = GetStringValue(data, "finalFen", ""),
                TimedOutPlayer = GetStringValue(data, "timedOutPlayer", "")
            };

            DebugLog($"🏁 GAME OVER EVENT RECEIVED:");
            DebugLog($"   Game ID: {gameOverData.GameId}");
            DebugLog($"   Result: {gameOverData.Result}");
            DebugLog($"   Winner: {gameOverData.Winner ?? "None (Draw)"}");
            DebugLog($"   Loser: {gameOverData.Loser ?? "None (Draw)"}");
            DebugLog($"   Reason: {gameOverData.Reason}");
            DebugLog($"   Winner ELO Change: +{gameOverData.WinnerEloChange} (New ELO: {gameOverData.WinnerNewElo})");
            DebugLog($"   Loser ELO Change: {gameOverData.LoserEloChange} (New ELO: {gameOverData.LoserNewElo})");
            DebugLog($"   Duration: {gameOverData.GameDuration}, Moves: {gameOverData.TotalMoves}");
            DebugLog($"   Final FEN: {gameOverData.FinalFen ?? "Not provided"}");

            // Subscribers are notified before the local ELO is updated below, so CurrentUser.Elo
            // still holds the rating from before the game when they run.
            OnGameOver?.Invoke(gameOverData);

            // Update local player's ELO if new ELO values were provided
            string currentUsername = currentUser?.Username ?? "You";
            // When nobody is logged in the name falls back to "You", which is then compared
            // against the winner and loser names.
            string message = "";
            MessageTypeDef messageType = MessageTypeDefOf.NeutralEvent;

            // Exact, case-sensitive name comparison; a user named in neither field counts as
            // neither winner nor loser.
            bool isPlayerWinner = gameOverData.Winner == currentUsername;
            bool isPlayerLoser = gameOverData.Loser == currentUsername;

            // Update current user's ELO in saved data
            if (isPlayerWinner && gameOverData.WinnerNewElo.HasValue)
            {
                // Only the in-memory user object changes; ExposeData saves nothing, so this rating
                // is not stored with the game.
                currentUser.Elo = gameOverData.WinnerNewElo.Value;
                DebugLog($"Updated local player ELO (winner): {currentUser.Elo}");
            }
            else if (isPlayerLoser && gameOverData.LoserNewElo.HasValue)
            {
                currentUser.Elo = gameOverData.LoserNewElo.Value;
                DebugLog($"Updated local player ELO (loser): {currentUser.Elo}");
            }

            // Show appropriate message based on game result
            switch (gameOverData.Reason?.ToLower())
            {
                // The reason is lowercased first, so "Checkmate" and "CHECKMATE" both land here,
                // and a missing reason goes to the default branch.
                case "checkmate":
                    if (isPlayerWinner)
                    {
                        // With WinnerEloChange 15 and WinnerNewElo 1215 this reads "ELO: +15 (Now:
                        // 1215)"; a null new ELO leaves "(Now: )".
                        message = $"🎉 CHECKMATE! You defeated {gameOverData.Loser}! ELO: +{gameOverData.WinnerEloChange} (Now: {gameOverData.WinnerNewElo})";
                        
                        // Add final position info if available
                        if (!string.IsNullOrEmpty(gameOverData.FinalFen))
                        {
                            message += $"\nFinal position: {gameOverData.FinalFen}";
                        }
                        
                        messageType = MessageTypeDefOf.PositiveEvent;
                    }
                    else if (isPlayerLoser)
                    {
                        // The loser's change is printed without a sign, so a value of -15 shows as
                        // "ELO: -15".
                        message = $"♔ CHECKMATE! {gameOverData.Winner} defeated you! ELO: {gameOverData.LoserEloChange} (Now: {gameOverData.LoserNewElo})";
                        
                        // Add final position info if available
                        if (!string.IsNullOrEmpty(gameOverData.FinalFen))
                        {
                            message += $"\nFinal position: {gameOverData.FinalFen}";
                        }
                        
                        messageType = MessageTypeDefOf.NegativeEvent;
                    }
                    break;

                case "resignation":
                    if (isPlayerWinner)
                    {
                        message = $"🎉 {gameOverData.ResignedPlayer} resigned! You win! ELO: +{gameOverData.WinnerEloChange} (Now: {gameOverData.WinnerNewElo})";
                        messageType = MessageTypeDefOf.PositiveEvent;
                    }
                    else if (isPlayerLoser)
                    {
                        message = $"🏳️ You resigned. {gameOverData.Winner} wins. ELO: {gameOverData.LoserEloChange} (Now: {gameOverData.LoserNewElo})";
                        messageType = MessageTypeDefOf.NegativeEvent;
                    }
                    break;

                case "timeout":
                    if (isPlayerWinner)
                    {
                        message = $"⏰ Opponent timed out! You win! ELO: +{gameOverData.WinnerEloChange} (Now: {gameOverData.WinnerNewElo})";
                        messageType = MessageTypeDefOf.PositiveEvent;
                    }
                    else if (isPlayerLoser)
                    {
                        message = $"⏰ You lost on time! ELO: {gameOverData.LoserEloChange} (Now: {gameOverData.LoserNewElo})";
                        messageType = MessageTypeDefOf.NegativeEvent;
                    }
                    break;

                default:
                    // A decisive result in which the local user is neither winner nor loser leaves
                    // the message empty, so nothing is shown; an empty winner is treated as a draw
                    // and shown to everyone.
                    if (!string.IsNullOrEmpty(gameOverData.Winner))
                    {
                        if (isPlayerWinner)
                        {
                            message = $"🎉 You won by {gameOverData.Reason}! ELO: +{gameOverData.WinnerEloChange} (Now: {gameOverData.WinnerNewElo})";
                            messageType = MessageTypeDefOf.PositiveEvent;
                        }
                        else if (isPlayerLoser)
                        {
                            message = $"💪 {gameOverData.Winner} won by {gameOverData.Reason}. ELO: {gameOverData.LoserEloChange} (Now: {gameOverData.LoserNewElo})";
                            messageType = MessageTypeDefOf.NegativeEvent;
                        }
                    }
                    else
                    {
                        message = $"🤝 Game ended in a draw ({gameOverData.Reason}) - No ELO change";
                        messageType = MessageTypeDefOf.NeutralEvent;
                    }
                    break;
            }

            // Show the formatted message
            if (!string.IsNullOrEmpty(message))
            {
                // Checkmate, resignation and timeout results that do not name the local user also
                // leave the message empty and are skipped here.
                Messages.Message(message, messageType);
                DebugLog($"Game over notification shown with ELO updates: {message}");
            }
        }

        /// <summary>
        /// Times default to 0 and CurrentPlayer to 1 when missing; the debug log reports the times
        /// in seconds.
        /// </summary>
        private void HandleTimerUpdate(Dictionary<string, object> data)
        {
            var timerData = new TimerUpdateData
            {
                GameId = GetStringValue(data, "gameId", ""),
                Player1Time = GetIntValue(data, "player1Time", 0),
                Player2Time = GetIntValue(data, "player2Time", 0),
                CurrentPlayer = GetIntValue(data, "currentPlayer", 1),
                ServerTimestamp = GetLongValue(data, "serverTimestamp", 0)
            };

            OnTimerUpdate?.Invoke(timerData);
            DebugLog($"Timer update received: P1={timerData.Player1Time}s, P2={timerData.Player2Time}s, Current={timerData.CurrentPlayer}");
        }

        public void RequestGameSync(string gameId)
        {
            // Ignored while logged out or when no game id is given.
            if (!isAuthenticated || string.IsNullOrEmpty(gameId)) return;

            var syncData = new Dictionary<string, object> { ["gameId"] = gameId };
            webSocket.EmitEvent("request_game_sync", syncData);
            DebugLog($"Game sync requested for: {gameId}");
        }

        public void ReconnectToGame(string gameId)
        {
            // Same guards as RequestGameSync; nothing is sent for an empty id.
            if (!isAuthenticated || string.IsNullOrEmpty(gameId)) return;

            var reconnectData = new Dictionary<string, object> { ["gameId"] = gameId };
            webSocket.EmitEvent("reconnect_to_game", reconnectData);
            DebugLog($"Reconnection attempt for game: {gameId}");
        }

        /// <summary>
        /// Not-connected, a timed-out wait and an exception all return the same kind of empty page
        /// with the requested offset and limit, so callers cannot tell them apart. The reply is
        /// stored by HandleLeaderboardReceived during GameComponentUpdate, so the wait only
        /// succeeds while updates are running.
        /// </summary>
        public async Task<LeaderboardData> FetchLeaderboard(int limit = 20, int offset = 0)
        {
            try
            {
                if (!isConnected)
                {
                    DebugLog("Cannot fetch leaderboard - not connected to server");
                    return new LeaderboardData 
                    { 
                        Entries = new List<LeaderboardEntry>(),
                        TotalCount = 0,
                        Offset = offset,
                        Limit = limit
                    };
                }

                // Request leaderboard from server; only the reply carrying this id answers it
                string requestId = Guid.NewGuid().ToString();
                var leaderboardRequest = new Dictionary<string, object>
                {
                    ["limit"] = limit,
                    ["offset"] = offset,
                    ["requestId"] = requestId
                };

                webSocket.EmitEvent("request_leaderboard", leaderboardRequest);
                DebugLog($"Requested real leaderboard data from server (limit: {limit}, offset: {offset})");

                // Wait for response using a timeout approach
                // Since this is async, we'll poll for the response over time
                float timeout = 5f; // 5 seconds
                // Elapsed time is counted as 0.1 per poll rather than measured, so the loop makes
                // about 50 polls and the real wait can run longer than 5 seconds.
                float elapsed = 0f;
                LeaderboardData serverData = null;

                while (elapsed < timeout && serverData == null)
                {
                    await Task.Delay(100); // Check every 100ms
                    elapsed += 0.1f;

                    // Check if leaderboard data was received
                    if (lastReceivedLeaderboardData != null && lastReceivedLeaderboardData.RequestId == requestId &&
                        DateTime.Now.Subtract(lastReceivedLeaderboardData.ReceivedAt).TotalSeconds < 1)
                    {
                        // A match also has to be less than one second old; with 100 ms polling a
                        // matching reply is normally picked up well within that.
                        serverData = lastReceivedLeaderboardData;
                        break;
                    }
                }

                // A reply for a different requestId, or one arriving after the loop ends, leaves
                // serverData null and gives the empty result.
                if (serverData != null)
                {
                    DebugLog($"Successfully received real leaderboard data: {serverData.Entries.Count} entries");
                    return serverData;
                }
                else
                {
                    DebugLog("Server leaderboard request timed out - returning empty leaderboard");
                    return new LeaderboardData
                    {
                        Entries = new List<LeaderboardEntry>(),
                        TotalCount = 0,
                        Offset = offset,
                        Limit = limit
                    };
                }
            }
            catch (Exception e)
            {
                Log.Error($"RimChess: Error fetching leaderboard: {e}");
                return new LeaderboardData
                {
                    Entries = new List<LeaderboardEntry>(),
                    TotalCount = 0,
                    Offset = offset,
                    Limit = limit
                };
            }
        }

        /// <summary>
        /// Builds a fresh page and stores it in lastReceivedLeaderboardData, where
        /// FetchLeaderboard's polling picks it up by requestId.
        /// </summary>
        private void HandleLeaderboardReceived(Dictionary<string, object> data)
        {
            try
            {
                // Create leaderboard data with timestamp
                var leaderboardData = new LeaderboardDataWithTimestamp
                {
                    ReceivedAt = DateTime.Now,
                    RequestId = GetStringValue(data, "requestId", ""),
                    Entries = new List<LeaderboardEntry>(),
                    TotalCount = GetIntValue(data, "totalCount", 0),
                    Offset = GetIntValue(data, "offset", 0),
                    Limit = GetIntValue(data, "limit", 20)
                };

                // Entries are read only from a list of dictionaries; a different shape gives an
                // empty page, and list items that are not dictionaries are skipped.
                if (data.TryGetValue("entries", out object entriesObj))
                {
                    if (entriesObj is List<object> entriesList)
                    {
                        foreach (var entryObj in entriesList)
                        {
                            if (entryObj is Dictionary<string, object> entryData)
                            {
                                // IsOnline is false when the key is missing; "true" or "True"
                                // parse, while any other text throws, which discards the whole
                                // reply in the catch below. WinRate is a percentage, for example 7
                                // wins in 20 games gives 35, and 0 games gives 0.
                                var entry = new LeaderboardEntry
                                {
                                    Rank = GetIntValue(entryData, "rank", 0),
                                    Username = GetStringValue(entryData, "username", "Unknown"),
                                    Elo = GetIntValue(entryData, "elo", 1200),
                                    GamesPlayed = GetIntValue(entryData, "gamesPlayed", 0),
                                    GamesWon = GetIntValue(entryData, "gamesWon", 0),
                                    IsOnline = entryData.ContainsKey("isOnline") && bool.Parse(GetStringValue(entryData, "isOnline", "false"))
                                };

                                // Calculate win rate and skill level
                                entry.WinRate = entry.GamesPlayed > 0 ? (float)entry.GamesWon / entry.GamesPlayed * 100f : 0f;
                                entry.SkillLevel = GetSkillLevel(entry.Elo);

                                leaderboardData.Entries.Add(entry);
                            }
                        }
                    }
                }

                // Stored only after every entry parsed, so a failure partway keeps the previous
                // reply.
                lastReceivedLeaderboardData = leaderboardData;
                DebugLog($"Processed real leaderboard data: {leaderboardData.Entries.Count} entries from server");
            }
            catch (Exception e)
            {
                Log.Error($"RimChess: Error processing leaderboard data from server: {e}");
            }
        }

        /// <summary>
        /// Maps a rating to bands 200 points wide: below 800 Learning, 800 Novice, 1000 Beginner,
        /// 1200 Casual, 1400 Improving, 1600 Intermediate, 1800 Advanced, 2000 Expert, 2200 Master,
        /// 2400 and up Grandmaster. For example 1650 passes 1400, fails 1800, passes 1600 and gives
        /// Intermediate.
        /// </summary>
        private string GetSkillLevel(int elo)
        {
            string skillLevel;
            
            if (elo >= 1400)
            {
                if (elo >= 1800)
                {
                    if (elo >= 2200)
                    {
                        if (elo >= 2400)
                        {
                            skillLevel = "Grandmaster";
                        }
                        else
                        {
                            skillLevel = "Master";
                        }
                    }
                    else
                    {
                        if (elo >= 2000)
                        {
                            skillLevel = "Expert";
                        }
                        else
                        {
                            skillLevel = "Advanced";
                        }
                    }
                }
                else
                {
                    if (elo >= 1600)
                    {
                        skillLevel = "Intermediate";
                    }
                    else
                    {
                        skillLevel = "Improving";
                    }
                }
            }
            else
            {
                if (elo >= 1000)
                {
                    if (elo >= 1200)
                    {
                        skillLevel = "Casual";
                    }
                    else
                    {
                        skillLevel = "Beginner";
                    }
                }
                else
                {
                    if (elo >= 800)
                    {
                        skillLevel = "Novice";
                    }
                    else
                    {
                        skillLevel = "Learning";
                    }
                }
            }

            return skillLevel;
        }

        // Properties
        public bool IsConnected => isConnected;
        public bool IsAuthenticated => isAuthenticated;
        public UserInfo CurrentUser => currentUser;
        public OnlineGameSession CurrentOnlineGame => currentOnlineGame;

        /// <summary>
        /// Setting the same session again does not detach it; passing null detaches the current
        /// session and leaves none.
        /// </summary>
        public void SetCurrentOnlineGame(OnlineGameSession game)
        {
            // The session being replaced stops receiving this manager's events.
            if (currentOnlineGame != game) currentOnlineGame?.DetachFromNetwork();
            currentOnlineGame = game;
        }

        public override void ExposeData()
        {
            // Nothing of this component is saved or loaded, so connection, login and the current
            // game all start empty after a load.
            base.ExposeData();
        }

        // Class with timestamp for tracking when data was received
        private class LeaderboardDataWithTimestamp : LeaderboardData
        {
            /// <summary>
            /// Compared against the current local time in FetchLeaderboard to reject replies more
            /// than a second old.
            /// </summary>
            public DateTime ReceivedAt { get; set; }
            /// <summary>
            /// Copied from the reply's requestId field; empty when the server omits it, which
            /// matches no request.
            /// </summary>
            public string RequestId { get; set; }
        }
    }

    // Data structures
    public class UserInfo
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public int Elo { get; set; }
        public int GamesPlayed { get; set; }
        public int GamesWon { get; set; }
    }

    /// <summary>
    /// Filled by HandleMatchFound and passed to OnMatchFound; YourColor holds the server's text,
    /// defaulting to "white".
    /// </summary>
    public class MatchFoundData
    {
        public string GameId { get; set; }
        public string YourColor { get; set; }
        public string OpponentUsername { get; set; }
        public int OpponentElo { get; set; }
        public int TimeControl { get; set; }
    }

    public class OnlineMoveData
    {
        public string GameId { get; set; }
        public string Move { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Fen { get; set; }
        public string Turn { get; set; }
        public string Player { get; set; }
        /// <summary>
        /// Null when the move payload carried no time for that side.
        /// </summary>
        public int? PlayerTimeRemaining { get; set; }
        public int? OpponentTimeRemaining { get; set; }
        /// <summary>
        /// Null when absent or unreadable; set only from a boxed long or parsable text.
        /// </summary>
        public long? ServerTimestamp { get; set; }
    }

    public class GameOverData
    {
        public string GameId { get; set; }
        public string Result { get; set; }
        public string Winner { get; set; }
        public string Loser { get; set; }
        public string Reason { get; set; }
        public string ResignedPlayer { get; set; }
        /// <summary>
        /// Nullable in type, but HandleGameOver always fills both changes, defaulting to 0.
        /// </summary>
        public int? WinnerEloChange { get; set; }
        public int? LoserEloChange { get; set; }
        /// <summary>
        /// Null when the server did not send a new rating; in that case HandleGameOver leaves the
        /// local ELO unchanged.
        /// </summary>
        public int? WinnerNewElo { get; set; }
        public int? LoserNewElo { get; set; }
        public string GameDuration { get; set; }
        public int TotalMoves { get; set; }
        public string FinalFen { get; set; }
        public string TimedOutPlayer { get; set; }
    }

    public class ChatMessage
    {
        public string GameId { get; set; }
        public string Username { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Either the server's value or a local DateTime.ToBinary fallback, as set in
        /// HandleChatReceived.
        /// </summary>
        public long Timestamp { get; set; }
    }

    public class TimerUpdateData
    {
        public string GameId { get; set; }
        public int Player1Time { get; set; }
        public int Player2Time { get; set; }
        /// <summary>
        /// Defaults to 1 when the update omits it.
        /// </summary>
        public int CurrentPlayer { get; set; }
        public long ServerTimestamp { get; set; }
    }

    public class LeaderboardEntry
    {
        public int Rank { get; set; }
        public string Username { get; set; }
        public int Elo { get; set; }
        public int GamesPlayed { get; set; }
        public int GamesWon { get; set; }
        /// <summary>
        /// Percentage from 0 to 100, computed locally from GamesWon and GamesPlayed.
        /// </summary>
        public float WinRate { get; set; }
        public string SkillLevel { get; set; }
        public bool IsOnline { get; set; }
    }

    public class LeaderboardData
    {
        /// <summary>
        /// Starts as an empty list, so Entries is not null unless a caller assigns null.
        /// </summary>
        public List<LeaderboardEntry> Entries { get; set; } = new List<LeaderboardEntry>();
        public int TotalCount { get; set; }
        public int Offset { get; set; }
        public int Limit { get; set; }
        /// <summary>
        /// For example, Offset 0, Limit 20 and TotalCount 45 give true; Offset 40 gives 60 &lt; 45,
        /// which is false.
        /// </summary>
        public bool HasMore => Offset + Limit < TotalCount;
    }

    // Game state synchronization data structures
    public class GameStateSyncData
    {
        public string GameId { get; set; }
        public string Fen { get; set; }
        public string Turn { get; set; }
        public bool IsPlayerWhite { get; set; }
        public TimerData TimerData { get; set; }
        public string GameStatus { get; set; }
        public string LastMove { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<string> Moves { get; set; } = new List<string>();
    }

    public class TimerData
    {
        public int Player1Time { get; set; }
        public int Player2Time { get; set; }
        public int CurrentPlayer { get; set; }
        /// <summary>
        /// A long, like the other server timestamps in this file.
        /// </summary>
        public long LastUpdate { get; set; }
    }
}
