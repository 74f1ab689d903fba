/*
 * Runs the client side of one online match as a ChessGameSession subclass, where player1 is the
 * local colonist and the opponent exists only as a name, a rating and server messages. A local
 * move goes through MakeMove: it checks the turn and legality, applies the move to the board at
 * once, records it, handles any game end and then sends it to the server. NetworkManager events
 * feed HandleRemoteMove, HandleChatMessage, HandleGameOver and HandleTimerUpdate, which keep the
 * board, clocks, chat and result in step with the server. The waitingForRemoteMove flag is the
 * turn gate they share: an ordinary local move sets it, and opponent moves, the server's echo of a
 * local move and game endings clear it. Clock values arrive in seconds and are stored as ticks at
 * sixty per second, and each ending routes into helpers that give player1 a mood memory,
 * Intellectual and Social XP and recreation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using RimWorld;
using RimChess.Chess;

namespace RimChess.Online
{
    /// <summary>
    /// Represents an online chess game between two human players
    /// Handles real-time synchronization with remote opponent via the game server
    /// </summary>
    public class OnlineGameSession : ChessGameSession
    {
        // Online-specific properties
        private string onlineGameId;
        private string remoteOpponentName;
        private int remoteOpponentElo;
        /// <summary>
        /// Turn checks, checkmate winner tests and the mapping of the server's white and black
        /// clock values all compare against this colour rather than against player1/player2 order.
        /// </summary>
        private bool isPlayerWhiteOnline;
        /// <summary>
        /// Turn gate read by CanPlayerMove, true while the remote side owes a move. It starts true
        /// for a black local player and is set after an ordinary local move. An opponent move, the
        /// server's echo of a local move, or any game ending clears it.
        /// </summary>
        private bool waitingForRemoteMove;
        /// <summary>
        /// Set by the first of the end-of-game effect methods to run. The local move, the server's
        /// echo of it and the server's game over all report the same ending.
        /// </summary>
        private bool gameEndEffectsApplied;
        
        // Server timer synchronization
        private int serverPlayerTimeRemaining;  // Server's authoritative time for current player
        /// <summary>
        /// Both server clock fields hold ticks, not seconds: incoming second counts are multiplied
        /// by 60 before being stored, and the update handlers also copy them into
        /// player1TimeRemaining and player2TimeRemaining for display.
        /// </summary>
        private int serverOpponentTimeRemaining; // Server's authoritative time for opponent
        /// <summary>
        /// Set to DateTime.Now.Ticks at construction and at the start of each move-data timer
        /// update, but replaced by the server's timestamp whenever one is supplied, so it can hold
        /// either kind of value.
        /// </summary>
        private long lastServerTimeUpdate;      // When we last got server time update
        
        // Game state tracking
        private List<ChatMessage> chatHistory = new List<ChatMessage>();
        
        // Properties for accessing online-specific data
        public string OnlineGameId 
        { 
            // Server-side identifier of the match, separate from the base gameId, which the
            // constructor fills with a fresh local GUID. Every incoming event is filtered against
            // this value, and every outgoing move, chat message and resignation carries it.
            get { return onlineGameId; }
            private set { onlineGameId = value; }
        }
        
        public string RemoteOpponentName 
        { 
            get { return remoteOpponentName; }
            private set { remoteOpponentName = value; }
        }
        
        public int RemoteOpponentElo 
        { 
            // Rating reported for the opponent when the match was created; the constructor also
            // copies it into player2StartingELO.
            get { return remoteOpponentElo; }
            private set { remoteOpponentElo = value; }
        }
        
        public bool IsPlayerWhiteOnline 
        { 
            get { return isPlayerWhiteOnline; }
            private set { isPlayerWhiteOnline = value; }
        }
        
        public bool WaitingForRemoteMove 
        { 
            get { return waitingForRemoteMove; }
            private set { waitingForRemoteMove = value; }
        }
        
        // Server timer properties
        public int ServerPlayerTimeRemaining 
        { 
            // Read-only to callers; besides the constructor, only the two update handlers and
            // UpdateTimeControl write the backing field.
            get { return serverPlayerTimeRemaining; }
        }
        
        public int ServerOpponentTimeRemaining 
        { 
            get { return serverOpponentTimeRemaining; }
        }
        
        public DateTime LastServerTimeUpdate 
        { 
            // Builds a DateTime from the stored number each time it is read, treating that number
            // as 100-nanosecond DateTime ticks whichever source wrote it.
            get { return new DateTime(lastServerTimeUpdate); }
        }
        
        public bool IsAIGame => false; // Online games are human vs human only
        
        /// <summary>
        /// Returns the live list rather than a copy, so holders see messages as HandleChatMessage
        /// appends them; after a load ExposeData swaps in a new list, so an older reference stops
        /// updating.
        /// </summary>
        public List<ChatMessage> ChatHistory => chatHistory;
        
        // Events specific to online games
        public event Action<string> OnMoveAttempted;
        /// <summary>
        /// OnMoveAttempted is raised by MakeMove with the move's notation after the move has been
        /// sent. This event fires for every message of this game that HandleChatMessage accepts,
        /// including ones carrying the local username.
        /// </summary>
        public event Action<ChatMessage> OnChatMessageAdded;
        
        // Debug logging helper using mod settings
        private void DebugLog(string message)
        {
            // Writes only when the multiplayer-sync logging setting is on; a missing settings
            // object makes the comparison false and suppresses output. The tag shows the first
            // four characters of the online game id, or ???? while that id is null.
            if (RimChessMod.Settings?.logMultiplayerSync == true)
            {
                Log.Message($"RimChess [OnlineGame-{OnlineGameId?.Substring(0, 4) ?? "????"}]: {message}");
            }
        }
        
        // Prevent any AI calls for online games
        public void PreventAIProcessing()
        {
            // Clears the inherited AI-wait flag. The class calls this at construction, during
            // remote-move handling, after each local move and from the blocked AI entry points, so
            // the flag is reset wherever a turn changes.
            waitingForAIMove = false;
            DebugLog("AI processing prevented in online game");
        }
        
        // Constructor for online games
        public OnlineGameSession(Pawn localPlayer, string gameId, string opponentName, int opponentElo, bool isPlayerWhite, Building_ChessTable chessTable) 
            : base()
        {
            // Set online game specific properties
            this.player1 = localPlayer;
            // The opponent has no Pawn, so player2 stays null; anything needing their identity
            // uses remoteOpponentName or the server's usernames, and code in this class never
            // dereferences player2.
            this.player2 = null; // Remote player handled separately
            this.table = chessTable;
            this.mode = GameMode.Ranked; // Online games are typically ranked
            this.board = new ChessBoard();
            this.gameId = System.Guid.NewGuid().ToString();
            this.timeControlMinutes = RimChessMod.Settings?.defaultTimeControlMinutes ?? 30;
            // No increment is used, so the increment step in UpdateTimeControl always adds zero
            // for sessions built here.
            this.incrementSeconds = 0;
            this.startTick = Find.TickManager.TicksGame;
            // lastMoveTick starts at the creation tick, so the local player's first thinking time
            // is measured from when the session was built.
            this.lastMoveTick = startTick;
            this.moveHistory = new List<string>();
            this.totalMoves = 0;
            // Prevent any AI logic from interfering with online games
            this.aiDifficulty = 0; // Clear any AI difficulty
            this.aiPersonality = "None"; // Clear any AI personality  
            this.waitingForAIMove = false; // Clear AI waiting flag
            
            // Online-specific properties
            this.onlineGameId = gameId;
            this.remoteOpponentName = opponentName;
            this.remoteOpponentElo = opponentElo;
            this.isPlayerWhiteOnline = isPlayerWhite;
            this.isPlayer1White = isPlayerWhite; // Set the base class property
            // White moves first, so a black local player starts blocked until the opponent's first
            // move arrives through HandleRemoteMove.
            this.waitingForRemoteMove = !isPlayerWhite; // If we're black, we wait for white to move first
            
            // Initialize time controls in ticks
            int timeInTicks = timeControlMinutes * 60 * 60;
            // timeInTicks is minutes × 60 seconds × 60 ticks; the 30-minute default used when
            // settings are missing gives 108000 ticks. Both sides, and both the local and server
            // copies of each clock, start from this same value.
            this.player1TimeRemaining = timeInTicks;
            this.player2TimeRemaining = timeInTicks;
            
            // Initialize server timer synchronization
            this.serverPlayerTimeRemaining = timeInTicks;
            this.serverOpponentTimeRemaining = timeInTicks;
            this.lastServerTimeUpdate = DateTime.Now.Ticks;
            
            // Store player ELO for proper rating calculations
            this.player1StartingELO = GetPlayerELO(localPlayer);
            // The local starting rating comes from the colonist's rating hediff through
            // GetPlayerELO, while the opponent's is taken as reported by the server.
            this.player2StartingELO = opponentElo;
            
            DebugLog($"Created online game: {localPlayer.Name} ({(isPlayerWhite ? "White" : "Black")}) vs {opponentName} (ELO: {opponentElo})");
            DebugLog($"ONLINE GAME - NO AI LOGIC WILL BE USED");
            
            // Ensure no AI interference
            PreventAIProcessing();
            
            // Set this as the current online game and subscribe to network events
            NetworkManager.Instance?.SetCurrentOnlineGame(this);
            
            // Registration and the four handler subscriptions happen only when a NetworkManager
            // instance exists; without one, the session still accepts local moves but receives no
            // moves, chat, results or clock updates. ExposeData makes the same subscriptions again
            // after a load, and DetachFromNetwork removes them when a newer session is set.
            if (NetworkManager.Instance != null)
            {
                NetworkManager.Instance.OnMoveReceived += HandleRemoteMove;
                NetworkManager.Instance.OnChatReceived += HandleChatMessage;
                NetworkManager.Instance.OnGameOver += HandleGameOver;
                NetworkManager.Instance.OnTimerUpdate += HandleTimerUpdate;
            }
        }
        
        // Override AI-related methods to prevent them from running for online games
        protected override void StartAIMove()
        {
            // Online games should NEVER call AI - this should not be called
            DebugLog("StartAIMove() called but blocked - this is an online human vs human game");
            // Overrides the base AI trigger so that a request for an engine move only logs and
            // resets the flag instead of running the base behaviour.
            waitingForAIMove = false; // Ensure flag stays false
            PreventAIProcessing();
        }
        
        /// <summary>
        /// Ignores the supplied move entirely and only logs; the board is never changed through
        /// this path, and OnAIError below does the same for errors.
        /// </summary>
        public void OnAIMoveReceived(ChessMove move)
        {
            // Online games should never receive AI moves
            DebugLog($"OnAIMoveReceived() blocked - online games don't use AI");
        }
        
        public void OnAIError(string error)
        {
            // Online games should never have AI errors
            DebugLog($"OnAIError() blocked - online games don't use AI");
        }
        
        // Prevent base class from initializing AI for online games
        protected void InitializeOnlineGame()
        {
            // Clears the same AI fields the constructor already cleared and, when the board is in
            // progress, logs which colour is local; no board, clock or turn state is changed.
            waitingForAIMove = false; // Ensure AI flag is cleared
            aiDifficulty = 0; // Clear any AI settings
            aiPersonality = "None";
            
            if (board?.CurrentState == GameState.InProgress)
            {
                DebugLog("Online game initialized properly - waiting for remote" + (isPlayerWhiteOnline ? " (white)" : " (black)") + " moves only");
            }
            
            // Prevent any future AI calls
            PreventAIProcessing();
        }
        
        // Get player ELO (reuse from AI system)
        private int GetPlayerELO(Pawn pawn)
        {
            // Reads the colonist's ChessELORating hediff and maps its severity linearly: rating =
            // truncated (severity × 1000) + 1000. For example, severity 0.35 gives 350 + 1000 =
            // 1350, and severity 0 gives 1000. A colonist without the hediff, or without a health
            // tracker or hediff set, gets 1200.
            var eloHediff = pawn.health?.hediffSet?.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed("ChessELORating"));
            if (eloHediff != null)
            {
                return (int)(eloHediff.Severity * 1000f) + 1000;
            }
            return 1200; // Default ELO
        }
        
        // Override CanPlayerMove for online game logic
        public override bool CanPlayerMove(Pawn pawn)
        {
            // Three early gates in order: only the local colonist may move, never while
            // waitingForRemoteMove is set, and never once the board reports an ended game.
            if (pawn != player1) return false; // Only player1 can move in our pawn selection
            if (waitingForRemoteMove) return false; // Can't move while waiting for opponent
            if (board.IsGameEnded()) return false;
            
            bool isWhiteTurn = board.CurrentPlayer == PieceColor.White;
            // The side to move on the board must also match the local colour. Example: local
            // Black, Black to move, not waiting → (false && false) || (true && true) = true.
            return (isWhiteTurn && isPlayerWhiteOnline) || (!isWhiteTurn && !isPlayerWhiteOnline);
        }
        
        // Override MakeMove for online synchronization
        public override bool MakeMove(ChessMove move, Pawn movingPawn)
        {
            // The order matters: turn check, legality check, clock charge, local apply,
            // bookkeeping, end-of-game handling, then the network send. The clock is charged
            // before lastMoveTick is reset further down, so the elapsed ticks belong to this move.
            // Any refusal before the board changes returns false without contacting the server.
            if (!CanPlayerMove(movingPawn))
            {
                DebugLog("Cannot make move - not player's turn or waiting for remote");
                return false;
            }
            
            if (!board.IsValidMove(move))
            {
                DebugLog($"Invalid move attempted: {move.from} to {move.to}");
                return false;
            }
            
            // Update time control before making move
            UpdateTimeControl(movingPawn);
            
            DebugLog($"Applying move locally before server confirmation: {move.from} to {move.to}");
            
            // Apply move locally for immediate UI feedback (server will sync later)
            bool success = board.MakeMove(move);
            
            // If the board refuses the move, the method returns before history, counters, the turn
            // flag or the server are touched.
            if (!success)
            {
                DebugLog($"Failed to apply move locally: {move.from} to {move.to}");
                return false;
            }
            
            // Update move tracking (local state)
            this.lastMoveTick = Find.TickManager.TicksGame;
            this.totalMoves++;
            
            // Add to move history
            string playerUsername = NetworkManager.Instance?.CurrentUser?.Username ?? "You";
            string moveNotation = ConvertMoveToNotation(move);
            moveHistory.Add($"{playerUsername}:{moveNotation}");
            
            // Check for game end conditions (locally for immediate feedback)
            if (board.CurrentState == GameState.Checkmate)
            {
                DebugLog($"CHECKMATE DETECTED! Game state: {board.CurrentState}");
                
                // Determine winner and ensure proper game end
                PieceColor winner = board.GetWinner();
                // The winner comes from board.GetWinner compared with the local colour; for
                // example, local White and winner White give a win, and the matching letter and
                // checkmate effects follow.
                bool localPlayerWins = (winner == PieceColor.White && isPlayerWhiteOnline) ||
                                      (winner == PieceColor.Black && !isPlayerWhiteOnline);
                
                // Log checkmate completion with full board state
                string finalFen = board.ToFEN();
                string localPlayerUsername = NetworkManager.Instance?.CurrentUser?.Username ?? "Unknown";
                DebugLog($"Checkmate confirmed - Winner: {(localPlayerWins ? localPlayerUsername : remoteOpponentName)}, FEN: {finalFen}");
                
                if (localPlayerWins)
                {
                    Messages.Message("🎉 CHECKMATE! You defeated " + remoteOpponentName + "!", 
                                    movingPawn, MessageTypeDefOf.PositiveEvent, true);
                    DebugLog("Local player won by checkmate - applying victory effects");
                    ApplyCheckmateEffects(true);
                }
                else
                {
                    Messages.Message("♔ CHECKMATE! " + remoteOpponentName + " defeated you!", 
                                    movingPawn, MessageTypeDefOf.NegativeEvent, true);
                    DebugLog("Local player lost by checkmate - applying defeat effects");
                    ApplyCheckmateEffects(false);
                }
                
                waitingForRemoteMove = false; // Game is over
                DebugLog("Checkmate confirmed - game ended, final board position logged");
            }
            else if (board.CurrentState == GameState.Check)
            {
                // Check only raises a caution letter here; the game continues.
                DebugLog("Move resulted in check - continuing game");
                Messages.Message("⚠️ CHECK!", movingPawn, MessageTypeDefOf.CautionInput, true);
            }
            else if (board.IsGameEnded())
            {
                // Other endings such as stalemate or draw go to CheckForGameEnd, which shows the
                // result letter and applies the draw effects.
                DebugLog($"Game ended with state: {board.CurrentState}");
                CheckForGameEnd();
                waitingForRemoteMove = false;
            }
            else
            {
                // Only an ordinary continuing move lands here; it blocks further local moves until
                // an opponent move or the server's echo clears the flag.
                waitingForRemoteMove = true; // Wait for opponent's move
                DebugLog("Normal move completed - waiting for opponent");
            }
            
            // Send move to server AFTER local application for immediate feedback
            // Server validation will happen in background
            NetworkManager.Instance?.SendMove(onlineGameId, moveNotation);
            DebugLog($"Move sent to server: {moveNotation}");
            
            OnMoveAttempted?.Invoke(moveNotation);
            PreventAIProcessing();
            
            DebugLog($"ONLINE GAME: Move applied locally and sent to server - Current state: {board.CurrentState}");
            return true;
        }
        
        // Online games are player vs player only
        public bool IsAITurn()
        {
            return false; // Remote players are not AI
        }
        
        // Get current player for timer/UI purposes
        public Pawn GetCurrentPlayer()
        {
            // In online games, we'll show the local player as current if it's our turn
            if (CanPlayerMove(player1))
            {
                // Returns player1 only when CanPlayerMove allows a local move. It returns null
                // otherwise, including while the opponent is to move and after the game ends, so
                // callers must handle null.
                return player1;
            }
            return null; // No local player's turn
        }
        
        // Get the actual current player (for timer logic)
        public Pawn GetCurrentPlayerActual()
        {
            // In online games, we'll show the local player as current if it's our turn
            if (CanPlayerMove(player1))
            {
                // Uses the same test and gives the same result as GetCurrentPlayer.
                return player1;
            }
            return null; // No local player's turn
        }
        
        // Convert ChessMove to string notation for network transmission
        private string ConvertMoveToNotation(ChessMove move)
        {
            // Prefers the move's own algebraic form. If that is null, empty or throws, the from
            // and to squares are joined in their default string form instead. The result feeds
            // both the history and the server.
            try
            {
                // Use the ToAlgebraic method from ChessMove
                string algebraicNotation = move.ToAlgebraic();
                return !string.IsNullOrEmpty(algebraicNotation) ? algebraicNotation : $"{move.from}{move.to}";
            }
            catch
            {
                // Fallback to coordinate notation
                return $"{move.from}{move.to}";
            }
        }
        
        // Handle timer update from server (more frequent than move updates)
        private void UpdateServerTimers(OnlineMoveData moveData)
        {
            // Maps the two clock values sent with a move message onto the local and opponent
            // clocks. The server gives them relative to the mover, so the mapping depends on
            // whether the mover's name equals the local username.
            try
            {
                // Update local timestamp
                lastServerTimeUpdate = DateTime.Now.Ticks;
                
                DebugLog($"Updating server timers - Received PlayerTime: {moveData.PlayerTimeRemaining}, OpponentTime: {moveData.OpponentTimeRemaining}");
                
                // Proper timer mapping based on message perspective
                string localPlayerUsername = NetworkManager.Instance?.CurrentUser?.Username;
                string movePlayer = moveData.Player;
                
                // Server message fields: PlayerTimeRemaining = player who made move, OpponentTimeRemaining = other player
                if (moveData.PlayerTimeRemaining.HasValue && moveData.OpponentTimeRemaining.HasValue)
                {
                    // Both values are whole seconds; ×60 turns them into ticks. For example, 1500
                    // seconds becomes 90000 ticks, which the minutes:seconds log format shows as
                    // 25:00.
                    int movePlayerTime = moveData.PlayerTimeRemaining.Value * 60; // Convert seconds to ticks
                    int waitingPlayerTime = moveData.OpponentTimeRemaining.Value * 60; // Convert seconds to ticks
                    
                    // With no signed-in user the local name is null, which never equals a non-null
                    // sender name, so such messages are mapped as the opponent's move.
                    if (movePlayer == localPlayerUsername)
                    {
                        // This message is about the local player's move completion
                        serverPlayerTimeRemaining = movePlayerTime;      // Local player's updated time
                        serverOpponentTimeRemaining = waitingPlayerTime; // Opponent's time
                        
                        // Update local display timers to match server exactly
                        player1TimeRemaining = serverPlayerTimeRemaining;
                        player2TimeRemaining = serverOpponentTimeRemaining;
                        
                        DebugLog($"Timer sync (local player move): Local={serverPlayerTimeRemaining / 60 / 60}:{(serverPlayerTimeRemaining / 60) % 60:D2}, Opponent={serverOpponentTimeRemaining / 60 / 60}:{(serverOpponentTimeRemaining / 60) % 60:D2}");
                    }
                    else
                    {
                        // This message is about the remote player's move completion  
                        serverOpponentTimeRemaining = movePlayerTime;    // Opponent's updated time
                        serverPlayerTimeRemaining = waitingPlayerTime;   // Local player's time
                        
                        // Update local display timers to match server exactly
                        player1TimeRemaining = serverPlayerTimeRemaining;
                        player2TimeRemaining = serverOpponentTimeRemaining;
                        
                        DebugLog($"Timer sync (opponent move): Local={serverPlayerTimeRemaining / 60 / 60}:{(serverPlayerTimeRemaining / 60) % 60:D2}, Opponent={serverOpponentTimeRemaining / 60 / 60}:{(serverOpponentTimeRemaining / 60) % 60:D2}");
                    }
                }
                else if (moveData.PlayerTimeRemaining.HasValue)
                {
                    // Fallback: only one time value provided
                    int movePlayerTime = moveData.PlayerTimeRemaining.Value * 60;
                    // With only the mover's time present, just that side is updated and the other
                    // side keeps its previous values.
                    if (movePlayer == localPlayerUsername)
                    {
                        serverPlayerTimeRemaining = movePlayerTime;
                        player1TimeRemaining = serverPlayerTimeRemaining;
                        DebugLog($"Partial timer sync: Local player time updated to {serverPlayerTimeRemaining / 60 / 60}:{(serverPlayerTimeRemaining / 60) % 60:D2}");
                    }
                    else
                    {
                        serverOpponentTimeRemaining = movePlayerTime;
                        player2TimeRemaining = serverOpponentTimeRemaining;
                        DebugLog($"Partial timer sync: Opponent time updated to {serverOpponentTimeRemaining / 60 / 60}:{(serverOpponentTimeRemaining / 60) % 60:D2}");
                    }
                }
                
                // Update server timestamp if provided
                if (moveData.ServerTimestamp.HasValue)
                {
                    // A server timestamp replaces the local DateTime tick value written at the top
                    // of this method.
                    lastServerTimeUpdate = moveData.ServerTimestamp.Value;
                    DebugLog($"Updated timer timestamp from server");
                }
                
                // Ensure timers are reasonable (don't go negative)
                serverPlayerTimeRemaining = Math.Max(0, serverPlayerTimeRemaining);
                // Clamping comes after the mapping, so a negative value from the server or left by
                // an earlier update shows as 0 instead of a negative clock.
                serverOpponentTimeRemaining = Math.Max(0, serverOpponentTimeRemaining);
                player1TimeRemaining = Math.Max(0, player1TimeRemaining);
                player2TimeRemaining = Math.Max(0, player2TimeRemaining);
                
                // After clamping, a server-side zero is replaced by a positive local value. In the
                // two-value path both pairs were just made equal, so this only changes something
                // after a one-value update, where the side not named keeps its old server value.
                // Example: serverOpponent 0 and player2 5400 → serverOpponent becomes 5400.
                if (serverPlayerTimeRemaining == 0 && player1TimeRemaining > 0)
                {
                    // If server is 0 but local is not, use local (fallback for partial sync)
                    serverPlayerTimeRemaining = player1TimeRemaining;
                    DebugLog("Fallback: Using local player time for server sync");
                }
                
                if (serverOpponentTimeRemaining == 0 && player2TimeRemaining > 0)
                {
                    // If server is 0 but local is not, use local (fallback for partial sync)
                    serverOpponentTimeRemaining = player2TimeRemaining;
                    DebugLog("Fallback: Using local opponent time for server sync");
                }
                
                DebugLog($"Final timer state: Player={serverPlayerTimeRemaining / 60 / 60}min, Opponent={serverOpponentTimeRemaining / 60 / 60}min");
                
                // Force UI refresh to show updated timers
                var chessWindow = Find.WindowStack.WindowOfType<Window_ChessOnline>();
                // The refresh goes to whichever Window_ChessOnline is open; with none open, the
                // null-conditional call does nothing, and the other handlers refresh the same way.
                chessWindow?.OnBoardStateChanged(); // This will refresh timers in UI
            }
            catch (Exception ex)
            {
                // An exception is logged and swallowed, leaving any fields already updated in
                // place.
                Log.Error($"RimChess: Error updating server timers: {ex}");
            }
        }
        
        // Handle remote move received from server
        private void HandleRemoteMove(OnlineMoveData moveData)
        {
            // Each network handler first drops events whose GameId differs from onlineGameId, so
            // messages for other matches never touch this board.
            if (moveData.GameId != onlineGameId) return; // Not our game
            
            try
            {
                // Clocks are synced before the board, so they update even when the move below
                // cannot be applied and the method returns early.
                DebugLog($"Received remote move: {moveData.Move} from {moveData.Player}");
                
                // Ensure we're not calling AI
                PreventAIProcessing();
                
                // Update server timers first (authoritative timing from server)
                UpdateServerTimers(moveData);
                
                // Check if this is the server echoing our own move back
                string localPlayerUsername = NetworkManager.Instance?.CurrentUser?.Username;
                // A sender equal to the local username marks the server repeating a move this
                // client already applied in MakeMove. It is not replayed, added to history, counted
                // or checked for an ending again; only the position is reconciled, with a differing
                // server FEN replacing the local board.
                if (moveData.Player == localPlayerUsername)
                {
                    DebugLog("Received echo of our own move from server - synchronizing state only");
                    
                    // This is the server confirming our move - ensure board state matches
                    if (!string.IsNullOrEmpty(moveData.Fen))
                    {
                        string currentFen = board.ToFEN();
                        // The comparison is exact string equality, so any textual difference in
                        // the FEN makes the server position replace the local one.
                        if (currentFen != moveData.Fen)
                        {
                            DebugLog($"Server FEN differs from local - applying server authority");
                            DebugLog($"Local FEN:  {currentFen}");
                            DebugLog($"Server FEN: {moveData.Fen}");
                            board.LoadFromFEN(moveData.Fen);
                        }
                        else
                        {
                            DebugLog("Server FEN matches local state - no sync needed");
                        }
                    }
                    
                    // Clear waiting state after server confirmation
                    waitingForRemoteMove = false;
                    DebugLog("Own move confirmed by server - waiting state cleared");
                    
                    // Don't update move history - we already did this locally
                    // Don't make the move again - we already applied it locally
                    // MakeMove also counted it and ran the end-of-game checks
                    return;
                }
                else
                {
                    DebugLog($"Received opponent move from {moveData.Player}");
                    
                    // This is the opponent's move - apply it
                    if (!string.IsNullOrEmpty(moveData.Fen))
                    {
                        // For an opponent move, a server FEN is loaded directly without any local
                        // legality check; the move text is then used only for history.
                        board.LoadFromFEN(moveData.Fen);
                        DebugLog("Board updated from server FEN for opponent move");
                    }
                    else
                    {
                        // Fallback: parse and apply move manually
                        ChessMove remoteMove = ParseMoveFromNotation(moveData.Move, moveData.From, moveData.To);
                        // Without a FEN, the move is rebuilt from its notation and from/to fields
                        // and must pass the local legality check. If parsing fails or the move is
                        // illegal, the early return skips history, counters, the waiting flag, end
                        // checks and the UI refresh, while the clock update above has already
                        // happened.
                        if (remoteMove != null && board.IsValidMove(remoteMove))
                        {
                            board.MakeMove(remoteMove);
                            DebugLog($"Opponent move applied locally: {moveData.Move}");
                        }
                        else
                        {
                            Log.Warning($"RimChess: Could not apply opponent move: {moveData.Move}");
                            return;
                        }
                    }
                    
                    // Add opponent's move to history
                    string playerUsername = moveData.Player ?? remoteOpponentName ?? "Opponent";
                    moveHistory.Add($"{playerUsername}:{moveData.Move}");
                    
                    // Update waiting state - now we can move again
                    waitingForRemoteMove = false;
                }
                
                lastMoveTick = Find.TickManager.TicksGame;
                totalMoves++;
                
                // Ensure we're not calling AI
                PreventAIProcessing();
                
                // Check for checkmate after the move
                if (board.CurrentState == GameState.Checkmate)
                {
                    // The winner is computed the same way as in MakeMove, from GetWinner and the
                    // local colour, and the same letters and effects follow.
                    DebugLog($"CHECKMATE detected after remote move!");
                    PieceColor winner = board.GetWinner();
                    bool localPlayerWon = (winner == PieceColor.White && isPlayerWhiteOnline) ||
                                        (winner == PieceColor.Black && !isPlayerWhiteOnline);
                    
                    if (localPlayerWon)
                    {
                        Messages.Message("🎉 CHECKMATE! You defeated " + remoteOpponentName + "!", 
                                        player1, MessageTypeDefOf.PositiveEvent, true);

                        DebugLog("Local player won by checkmate after remote move");
                        ApplyCheckmateEffects(true);
                    }
                    else
                    {
                        Messages.Message("♔ CHECKMATE! " + remoteOpponentName + " defeated you!", 
                                        player1, MessageTypeDefOf.NegativeEvent, true);
                        DebugLog("Local player lost by checkmate after remote move");
                        ApplyCheckmateEffects(false);
                    }
                    waitingForRemoteMove = false; // Game is over
                }
                else
                {
                    // Check for other game end conditions
                    CheckForGameEnd();
                }
                
                DebugLog($"Remote move processed successfully. Board state: {board.CurrentState}");
                
                // Force UI refresh to show updated board
                var chessWindow = Find.WindowStack.WindowOfType<Window_ChessOnline>();
                chessWindow?.OnBoardStateChanged(); // This will refresh the UI with new board state
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error handling remote move: {ex}");
            }
        }
        
        // Check for game end conditions (checkmate, stalemate, draw)
        private void CheckForGameEnd()
        {
            try
            {
                // Returns quietly without a board. An ended game gets a result letter and effects
                // chosen by its state; an unfinished game in check gets a warning worded by whose
                // king is attacked; any other state does nothing.
                if (board == null) return;
                
                var gameState = board.CurrentState;
                DebugLog($"Checking game end state: {gameState}");
                
                if (board.IsGameEnded())
                {
                    DebugLog($"Game has ended with state: {gameState}");
                    
                    // Ensure we're not waiting anymore
                    waitingForRemoteMove = false;
                    
                    // Determine winner and apply effects
                    if (gameState == GameState.Checkmate)
                    {
                        // Uses the side-to-move rule in IsLocalPlayerWinner rather than GetWinner,
                        // and that rule also returns false for any non-checkmate state.
                        bool localPlayerWon = IsLocalPlayerWinner();
                        
                        if (localPlayerWon)
                        {
                            // Local player won by checkmate
                            Messages.Message("🎉 CHECKMATE! You defeated " + remoteOpponentName + "!", 
                                            player1, MessageTypeDefOf.PositiveEvent, true);
                            DebugLog("Local player won by checkmate");
                            ApplyCheckmateEffects(true);
                        }
                        else
                        {
                            // Remote player won by checkmate  
                            Messages.Message("♔ CHECKMATE! " + remoteOpponentName + " defeated you!", 
                                            player1, MessageTypeDefOf.NegativeEvent, true);
                            DebugLog("Local player lost by checkmate");
                            ApplyCheckmateEffects(false);
                        }
                    }
                    else if (gameState == GameState.Stalemate)
                    {
                        Messages.Message("🤝 STALEMATE! Game ends in a draw against " + remoteOpponentName + ".", 
                                        player1, MessageTypeDefOf.NeutralEvent, true);
                        DebugLog("Game ended in stalemate");
                        ApplyDrawEffects();
                    }
                    else if (gameState == GameState.Draw)
                    {
                        Messages.Message("🤝 DRAW! Game ends in a draw against " + remoteOpponentName + ".", 
                                        player1, MessageTypeDefOf.NeutralEvent, true);
                        DebugLog("Game ended in draw");
                        ApplyDrawEffects();
                    }
                    else if (gameState == GameState.Resigned)
                    {
                        // No letter or effects here; resignation rewards come from ResignGame
                        // locally or from HandleGameOver when the server reports it.
                        DebugLog("Game ended by resignation - effects handled elsewhere");
                        // Resignation effects are handled in HandleGameOver
                    }
                    
                    // Force UI refresh to show final game state
                    var chessWindow = Find.WindowStack.WindowOfType<Window_ChessOnline>();
                    chessWindow?.OnBoardStateChanged();
                }
                else if (gameState == GameState.Check)
                {
                    // King is in check but game hasn't ended
                    if (board.CurrentPlayer == (isPlayerWhiteOnline ? PieceColor.White : PieceColor.Black))
                    {
                        // board.CurrentPlayer is the side to move, which is the side in check, so
                        // a match with the local colour means the local king is attacked.
                        Messages.Message("⚠️ CHECK! Your king is in danger!", 
                                        player1, MessageTypeDefOf.CautionInput, true);
                        DebugLog("Local player is in check");
                    }
                    else
                    {
                        Messages.Message("⚠️ CHECK! " + remoteOpponentName + "'s king is in danger!", 
                                        player1, MessageTypeDefOf.NeutralEvent, true);
                        DebugLog("Remote player is in check");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error checking for game end: {ex}");
            }
        }
        
        // Helper method to determine if local player won the game
        private bool IsLocalPlayerWinner()
        {
            // Returns false for any state but Checkmate. In a mated position the side to move is
            // the loser, so the local player wins exactly when the side to move is not the local
            // colour. Example: local White and Black to move → isCurrentPlayerWhite false,
            // isPlayerWhiteOnline true → true.
            if (board.CurrentState != GameState.Checkmate)
                return false;
                
            // The player whose turn it would be after checkmate is the loser
            // So the current player is the loser, the other player is the winner
            bool isCurrentPlayerWhite = board.CurrentPlayer == PieceColor.White;
            
            // If it's white's turn (after black's checkmate), then black wins
            // If it's black's turn (after white's checkmate), then white wins
            return (isCurrentPlayerWhite && !isPlayerWhiteOnline) || (!isCurrentPlayerWhite && isPlayerWhiteOnline);
        }
        
        // Helper method to apply checkmate effects to pawns
        private void ApplyCheckmateEffects(bool playerWon)
        {
            // Used by the board-driven checkmate paths and by HandleGameOver for a server
            // checkmate. A win grants the ChessRankedVictory memory and 3000–4999 Intellectual XP,
            // a loss grants ChessRankedDefeat and 1000–1999, because Unity's integer Random.Range
            // excludes its upper bound. Both outcomes then add joy of 0.7 × the recreation
            // multiplier and 200–399 Social XP. A logged exception leaves any effects already
            // granted in place.
            try
            {
                // One ending gives its effects once, whichever path reports it first.
                if (gameEndEffectsApplied) return;
                gameEndEffectsApplied = true;
                if (playerWon)
                {
                    // Apply victory effects - use RNG value for victory
                    var thoughtDef = DefDatabase<ThoughtDef>.GetNamed("ChessRankedVictory");
                    if (thoughtDef != null)
                    {
                        player1.needs?.mood?.thoughts?.memories?.TryGainMemory(thoughtDef);
                    }
                    
                    // RNG for victory XP
                    int intellectualXp = UnityEngine.Random.Range(3000, 5000);
                    player1.skills?.GetSkill(SkillDefOf.Intellectual)?.Learn(intellectualXp, direct: false);
                    
                    DebugLog($"Applied checkmate victory effects - XP: {intellectualXp}");
                }
                else
                {
                    // Apply defeat effects - use RNG value for checkmate loss
                    var thoughtDef = DefDatabase<ThoughtDef>.GetNamed("ChessRankedDefeat");
                    if (thoughtDef != null)
                    {
                        player1.needs?.mood?.thoughts?.memories?.TryGainMemory(thoughtDef);
                    }
                    
                    // RNG for checkmate loss XP
                    int intellectualXp = UnityEngine.Random.Range(1000, 2000);
                    player1.skills?.GetSkill(SkillDefOf.Intellectual)?.Learn(intellectualXp, direct: false);
                    
                    DebugLog($"Applied checkmate defeat effects - XP: {intellectualXp}");
                }
                
                // Both players get joy from the game - use global multiplier for consistency
                player1.needs?.joy?.GainJoy(0.7f * RimChessMod.Settings.recreationValueMultiplier, DefDatabase<JoyKindDef>.GetNamed("ChessPlaying"));
                
                // Some social XP from online play - use RNG value
                int socialXp = UnityEngine.Random.Range(200, 400);
                player1.skills?.GetSkill(SkillDefOf.Social)?.Learn(socialXp, direct: false);
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error applying checkmate effects: {ex}");
            }
        }
        
        // Helper method to apply draw effects to pawns
        private void ApplyDrawEffects()
        {
            // A draw gives no mood memory. It grants Intellectual XP of 1500–2499, joy of 0.5 ×
            // the recreation multiplier and Social XP of 150–299; for example, a multiplier of 1.5
            // gives a joy gain of 0.75.
            try
            {
                // One ending gives its effects once, whichever path reports it first.
                if (gameEndEffectsApplied) return;
                gameEndEffectsApplied = true;
                // Draw effects - moderate XP and joy
                // RNG for draw XP
                int intellectualXp = UnityEngine.Random.Range(1500, 2500);
                player1.skills?.GetSkill(SkillDefOf.Intellectual)?.Learn(intellectualXp, direct: false);
                
                // Both players get joy from playing - use global multiplier for consistency
                player1.needs?.joy?.GainJoy(0.5f * RimChessMod.Settings.recreationValueMultiplier, DefDatabase<JoyKindDef>.GetNamed("ChessPlaying"));
                
                // Some social XP from online play - use RNG value
                int socialXp = UnityEngine.Random.Range(150, 300);
                player1.skills?.GetSkill(SkillDefOf.Social)?.Learn(socialXp, direct: false);
                
                DebugLog($"Applied draw effects - XP: {intellectualXp}");
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error applying draw effects: {ex}");
            }
        }
        
        // Parse move from server notation or from/to coordinates
        private ChessMove ParseMoveFromNotation(string notation, string from, string to)
        {
            // Uses two strategies: the explicit from/to fields first, then the first four notation
            // characters as coordinates. It returns null when neither yields two valid squares.
            // Any exception, including one from a null notation, also yields null through the
            // catch.
            try
            {
                // Handle promotion notation first
                PieceType? promotion = null;
                
                if (!string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(to))
                {
                    // Parse from/to coordinates for promotion handling
                    var fromPos = ParseSquare(from);
                    var toPos = ParseSquare(to);
                    if (fromPos.IsValid() && toPos.IsValid())
                    {
                        // With explicit squares, the promotion piece comes from the last notation
                        // character when the notation is longer than four characters. For example,
                        // from e7, to e8 and notation e7e8q give a Queen promotion, while e7e8x
                        // gives none.
                        if (notation.Length > 4)
                        {
                            char promotionChar = char.ToLower(notation[notation.Length - 1]);
                            promotion = promotionChar switch
                            {
                                'q' => PieceType.Queen,
                                'r' => PieceType.Rook,
                                'b' => PieceType.Bishop,
                                'n' => PieceType.Knight,
                                _ => (PieceType?)null
                            };
                            
                            if (promotion.HasValue)
                            {
                                DebugLog($"Parsed promotion move: {from}{to}={promotion.Value}");
                            }
                        }
                        
                        // A move is returned even without a recognised promotion letter; the
                        // caller's legality check decides whether it is applied.
                        return new ChessMove(fromPos, toPos, promotion);
                    }
                }
                
                // Basic coordinate parsing fallback (e.g., "e2e4", "e7e8q")
                if (notation.Length >= 4)
                {
                    // The fallback reads squares at fixed positions, so e2e4 gives e2 and e4. A
                    // three-character notation like Nf3 fails the length test, and Nxf3 yields the
                    // square Nx, which is invalid; both return null.
                    string fromStr = notation.Substring(0, 2);
                    string toStr = notation.Substring(2, 2);
                    
                    var fromSquare = ParseSquare(fromStr);
                    var toSquare = ParseSquare(toStr);
                    
                    if (fromSquare.IsValid() && toSquare.IsValid())
                    {
                        // Check for promotion (remaining characters)
                        promotion = null;
                        if (notation.Length > 4)
                        {
                            // Here the promotion letter is the fifth character, so e7e8q gives a
                            // Queen and any other letter gives no promotion.
                            char promotionChar = char.ToLower(notation[4]);
                            promotion = promotionChar switch
                            {
                                'q' => PieceType.Queen,
                                'r' => PieceType.Rook,
                                'b' => PieceType.Bishop,
                                'n' => PieceType.Knight,
                                _ => (PieceType?)null
                            };
                        }
                        
                        return new ChessMove(fromSquare, toSquare, promotion);
                    }
                }
                
                return null;
            }
            catch
            {
                return null;
            }
        }
        
        // Parse algebraic square notation to Vector2i
        private Vector2i ParseSquare(string square)
        {
            // Accepts only a lowercase file letter followed by a rank digit: e4 → file 4, rank 3,
            // and h8 → file 7, rank 7. Uppercase files, ranks outside 1–8, or any length other
            // than two give (-1,-1), which callers test with IsValid.
            if (string.IsNullOrEmpty(square) || square.Length != 2)
                return new Vector2i(-1, -1);
                
            int file = square[0] - 'a'; // a=0, b=1, etc.
            int rank = square[1] - '1'; // 1=0, 2=1, etc.
            
            if (file >= 0 && file < 8 && rank >= 0 && rank < 8)
                return new Vector2i(file, rank);
                
            return new Vector2i(-1, -1);
        }
        
        // Handle chat message received
        private void HandleChatMessage(ChatMessage message)
        {
            if (message.GameId != onlineGameId) return; // Not our game
            
            // Every message for this game is stored and raised on OnChatMessageAdded, whoever sent
            // it; only messages from names other than the local username also appear as an in-game
            // letter.
            chatHistory.Add(message);
            OnChatMessageAdded?.Invoke(message);
            
            DebugLog($"Chat message received from {message.Username}: {message.Message}");
            
            // Show chat message from the opponent in-game
            if (message.Username != NetworkManager.Instance?.CurrentUser?.Username)
            {
                Messages.Message($"💬 {message.Username}: {message.Message}", 
                                MessageTypeDefOf.NeutralEvent, true);
            }
        }
        
        // Handle game over from server (checkmate, resignation, timeout, etc.)
        private void HandleGameOver(GameOverData gameOverData)
        {
            if (gameOverData.GameId != onlineGameId) return; // Not our game
            
            // The lowercased server reason sets the board state; a null or unrecognised reason
            // counts as a draw, and timeout is stored as Resigned. For every reason, the code
            // after the switch then clears the turn flag, runs ApplyOnlineGameEndEffects (a no-op
            // when the ending's effects were already applied), posts a
            // summary letter typed by the Winner field and refreshes the window.
            DebugLog($"Game over: {gameOverData.Result} - {gameOverData.Reason}");
            
            // Process game over based on reason
            switch (gameOverData.Reason?.ToLower())
            {
                case "checkmate":
                    // Only the checkmate case shows a letter and applies checkmate effects inside
                    // the switch. Its winner is decided by comparing the server's Winner with the
                    // local username, falling back to the colonist's short name when no user is
                    // signed in.
                    board.currentState = GameState.Checkmate;
                    DebugLog("Game ended by checkmate from server notification");
                    
                    // Apply final checkmate FEN from server
                    if (!string.IsNullOrEmpty(gameOverData.FinalFen))
                    {
                        DebugLog($"Applying final checkmate FEN from server: {gameOverData.FinalFen}");
                        board.LoadFromFEN(gameOverData.FinalFen);
                        Messages.Message("📋 Final position verified: " + gameOverData.FinalFen, 
                                        player1, MessageTypeDefOf.NeutralEvent, true);
                    }
                    
                    // Determine who won from server data
                    string localPlayerUsername = NetworkManager.Instance?.CurrentUser?.Username ?? player1?.Name?.ToStringShort;
                    bool localPlayerWon = gameOverData.Winner == localPlayerUsername;
                    
                    if (localPlayerWon)
                    {
                        Messages.Message("🎉 CHECKMATE! You defeated " + remoteOpponentName + "!", 
                                        player1, MessageTypeDefOf.PositiveEvent, true);
                        DebugLog("Received server confirmation: Local player won by checkmate");
                    }
                    else
                    {
                        Messages.Message("♔ CHECKMATE! " + remoteOpponentName + " defeated you!", 
                                        player1, MessageTypeDefOf.NegativeEvent, true);
                        DebugLog("Received server notification: Local player lost by checkmate");
                    }
                    
                    ApplyCheckmateEffects(localPlayerWon);
                    break;
                    
                case "stalemate":
                    board.currentState = GameState.Stalemate;
                    DebugLog("Game ended by stalemate");
                    break;
                    
                case "draw":
                    board.currentState = GameState.Draw;
                    DebugLog("Game ended by draw");
                    break;
                    
                case "resignation":
                    board.Resign((gameOverData.ResignedPlayer == NetworkManager.Instance?.CurrentUser?.Username) == isPlayerWhiteOnline ? PieceColor.White : PieceColor.Black);
                    DebugLog($"Game ended by resignation from {gameOverData.ResignedPlayer}");
                    break;
                    
                case "timeout":
                    board.Resign((gameOverData.TimedOutPlayer == NetworkManager.Instance?.CurrentUser?.Username) == isPlayerWhiteOnline ? PieceColor.White : PieceColor.Black); // Handle timeout as resignation
                    DebugLog("Game ended by timeout");
                    break;
                    
                default:
                    board.currentState = GameState.Draw;
                    DebugLog($"Game ended with unknown reason: {gameOverData.Reason}");
                    break;
            }
            
            // Clear waiting state
            waitingForRemoteMove = false;
            
            // Apply RimWorld pawn effects for game end
            ApplyOnlineGameEndEffects(gameOverData);
            
            // Show detailed game over notification
            string resultMessage = FormatDetailedGameResult(gameOverData);
            Messages.Message(resultMessage, player1, GetGameResultMessageType(gameOverData), true);
            
            // Force UI refresh to show final board state
            var chessWindow = Find.WindowStack.WindowOfType<Window_ChessOnline>();
            chessWindow?.OnBoardStateChanged();
            
            DebugLog($"Game over processing complete - both players should now see game end state");
        }
        
        // Handle real-time timer updates (countdown)
        private void HandleTimerUpdate(TimerUpdateData timerData)
        {
            if (timerData.GameId != onlineGameId) return; // Not our game
            
            try
            {
                // Unlike move messages, these updates label clocks by slot: Player1Time is read as
                // White's and Player2Time as Black's, so a black local player takes Player2Time as
                // its own. The values are seconds and are stored as ticks ×60, overwriting both
                // display clocks.
                DebugLog($"Real-time timer update: P1={timerData.Player1Time}s, P2={timerData.Player2Time}s, Current=Player{timerData.CurrentPlayer}");
                
                // Map player times correctly based on local perspective
                if (isPlayerWhiteOnline)
                {
                    serverPlayerTimeRemaining = timerData.Player1Time * 60; // Local player (white) time
                    serverOpponentTimeRemaining = timerData.Player2Time * 60; // Remote player (black) time
                }
                else
                {
                    serverPlayerTimeRemaining = timerData.Player2Time * 60; // Local player (black) time  
                    serverOpponentTimeRemaining = timerData.Player1Time * 60; // Remote player (white) time
                }
                
                lastServerTimeUpdate = timerData.ServerTimestamp;
                
                // Update local display timers with server's real-time countdown
                player1TimeRemaining = serverPlayerTimeRemaining;
                player2TimeRemaining = serverOpponentTimeRemaining;
                
                // Show timeout warning for local player
                string playerUsername = NetworkManager.Instance?.CurrentUser?.Username ?? player1?.Name?.ToStringShort ?? "You";
                // A warning fires whenever a clock is between 1 and 600 ticks, that is at most 10
                // seconds, on every update received in that window. Example: 420 ticks → Only 7
                // seconds left!. A clock at exactly 0 gets no warning.
                if (serverPlayerTimeRemaining <= 600 && serverPlayerTimeRemaining > 0)
                {
                    Messages.Message($"⚠️ {playerUsername}: Only {serverPlayerTimeRemaining / 60} seconds left!", 
                                   player1, MessageTypeDefOf.CautionInput, true);
                }
                
                // Show timeout warning for remote player
                if (serverOpponentTimeRemaining <= 600 && serverOpponentTimeRemaining > 0)
                {
                    Messages.Message($"⚠️ {remoteOpponentName}: Only {serverOpponentTimeRemaining / 60} seconds left!", 
                                   player1, MessageTypeDefOf.NeutralEvent, true);
                }
                
                // Refresh UI to show updated timers
                var refreshChessWindow = Find.WindowStack.WindowOfType<Window_ChessOnline>();
                refreshChessWindow?.OnBoardStateChanged();
                
                DebugLog($"Timer synchronized - Local: {serverPlayerTimeRemaining / 60 / 60}:{(serverPlayerTimeRemaining / 60) % 60:D2}, Opponent: {serverOpponentTimeRemaining / 60 / 60}:{(serverOpponentTimeRemaining / 60) % 60:D2}");
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error handling timer update: {ex}");
            }
        }
        
        // Format game result message
        private string FormatDetailedGameResult(GameOverData gameOverData)
        {
            // Builds a message of the form icon, headline, dash, detail. An empty Winner means a
            // draw whatever the reason; otherwise Winner is compared with the local username,
            // which falls back to the colonist's short name and then You. Example: Winner equal to
            // the local name, reason Resignation and ResignedPlayer the opponent → victory
            // headline plus the text saying the opponent resigned.
            string localPlayerUsername = NetworkManager.Instance?.CurrentUser?.Username ?? player1?.Name?.ToStringShort ?? "You";
            string opponentName = remoteOpponentName ?? "Unknown";
            
            bool localPlayerWon = gameOverData.Winner == localPlayerUsername;
            bool isDraw = string.IsNullOrEmpty(gameOverData.Winner);
            
            // Determine result message and reason
            string result = "";
            string reason = "";
            
            if (isDraw)
            {
                result = "🤝";
                reason = $"Draw against {opponentName}";
            }
            else if (localPlayerWon)
            {
                result = "🎉";
                reason = $"Victory against {opponentName}!";
            }
            else
            {
                result = "💪";
                reason = $"Defeat by {opponentName}";
            }
            
            // Add specific ending reason
            string finalReason = "";
            switch (gameOverData.Reason?.ToLower())
            {
                case "checkmate":
                    finalReason = localPlayerWon ? "You delivered checkmate!" : "You were checkmated.";
                    break;
                case "stalemate":
                    finalReason = "Game ended in stalemate (no legal moves).";
                    break;
                case "resignation":
                    finalReason = gameOverData.ResignedPlayer == localPlayerUsername ? 
                        "You resigned from the game." : $"{opponentName} resigned.";
                    break;
                case "timeout":
                    finalReason = "Game ended due to time forfeit.";
                    break;
                case "draw":
                    finalReason = "Game ended in a draw.";
                    break;
                default:
                    finalReason = $"Game ended: {gameOverData.Reason ?? "unknown reason"}";
                    break;
            }
            
            return $"{result} {reason} - {finalReason}";
        }
        
        // Determine message type based on game outcome
        private MessageTypeDef GetGameResultMessageType(GameOverData gameOverData)
        {
            // The draw test comes first, so an empty Winner always gives a neutral letter;
            // otherwise a name match gives a positive one and any other name a negative one.
            string localPlayerUsername = NetworkManager.Instance?.CurrentUser?.Username ?? player1?.Name?.ToStringShort ?? "You";
            bool localPlayerWon = gameOverData.Winner == localPlayerUsername;
            
            if (string.IsNullOrEmpty(gameOverData.Winner))
            {
                return MessageTypeDefOf.NeutralEvent; // Draw
            }
            else if (localPlayerWon)
            {
                return MessageTypeDefOf.PositiveEvent; // Victory
            }
            else
            {
                return MessageTypeDefOf.NegativeEvent; // Defeat
            }
        }
        
        // Apply RimWorld effects for online game end
        private void ApplyOnlineGameEndEffects(GameOverData gameOverData)
        {
            try
            {
                // One ending gives its effects once, whichever path reports it first.
                if (gameEndEffectsApplied) return;
                gameEndEffectsApplied = true;
                // Sorts the result into won, lost or draw, treating resignation and timeout alike.
                // Example: reason timeout with ResignedPlayer equal to the local username → lost,
                // 300–799 Intellectual XP and the lost-on-time letter. The same with the
                // opponent's name → won, with 2000–2999 XP.
                string localPlayerUsername = NetworkManager.Instance?.CurrentUser?.Username ?? player1?.Name?.ToStringShort;
                bool isDraw = string.IsNullOrEmpty(gameOverData.Winner);
                bool isResignation = gameOverData.Reason?.ToLower() == "resignation" || gameOverData.Reason?.ToLower() == "timeout";
                
                bool localPlayerWon = false;
                bool localPlayerLost = false;
                
                // An empty Winner counts as a draw only when the reason is neither resignation nor
                // timeout; for those two reasons the resignation rules below decide.
                if (isDraw && !isResignation)
                {
                    // True draw (stalemate, agreement, etc.) - no winner or loser
                    localPlayerWon = false;
                    localPlayerLost = false;
                }
                else if (isResignation)
                {
                    // Resignation/timeout - the resigning player LOSES, the other player WINS
                    if (!string.IsNullOrEmpty(gameOverData.ResignedPlayer))
                    {
                        // ResignedPlayer takes priority over Winner: the player named as resigning
                        // loses, and any other name there counts as a local win.
                        bool localPlayerResigned = gameOverData.ResignedPlayer == localPlayerUsername;
                        localPlayerWon = !localPlayerResigned; // Local player wins if opponent resigned
                        localPlayerLost = localPlayerResigned; // Local player loses if they resigned
                        
                        DebugLog($"Resignation detected: {gameOverData.ResignedPlayer} resigned. Local player: {(localPlayerWon ? "WON" : "LOST")}");
                    }
                    else
                    {
                        // Fallback: Use Winner field if ResignedPlayer is null
                        localPlayerWon = gameOverData.Winner == localPlayerUsername;
                        // Without ResignedPlayer, the Winner name decides in the same way as the
                        // normal path below.
                        localPlayerLost = !localPlayerWon && !isDraw;
                        DebugLog($"Resignation fallback logic: Local player {(localPlayerWon ? "WON" : localPlayerLost ? "LOST" : "DRAW")}");
                    }
                }
                else
                {
                    // Normal win/loss (checkmate, etc.)
                    localPlayerWon = gameOverData.Winner == localPlayerUsername;
                    localPlayerLost = !localPlayerWon && !isDraw;
                }
                
                DebugLog($"Game end effects: Won={localPlayerWon}, Lost={localPlayerLost}, Draw={isDraw && !isResignation}, Resignation={isResignation}");
                
                if (localPlayerWon)
                {
                    // Apply victory effects with differentiated XP for resignation vs checkmate
                    var thoughtDef = DefDatabase<ThoughtDef>.GetNamed("ChessRankedVictory", true);
                    if (thoughtDef != null)
                    {
                        player1.needs?.mood?.thoughts?.memories?.TryGainMemory(thoughtDef);
                    }
                    
                    // Different XP based on how the victory was achieved
                    int intellectualXp;
                    string xpMessage;
                    // Victory XP depends on the reason: timeout 2000–2999, resignation 2000–3499,
                    // and any other reason 3000–4999, each with its own letter.
                    if (isResignation)
                    {
                        if (gameOverData.Reason?.ToLower() == "timeout")
                        {
                            intellectualXp = UnityEngine.Random.Range(2000, 3000); // Lower XP for timeout victory
                            xpMessage = $"⏰ {remoteOpponentName} lost on time! You won! (+{intellectualXp} XP)";
                        }
                        else
                        {
                            intellectualXp = UnityEngine.Random.Range(2000, 3500); // Medium XP for resignation victory
                            xpMessage = $"🎉 {remoteOpponentName} resigned! You won! (+{intellectualXp} XP)";
                        }
                    }
                    else
                    {
                        intellectualXp = UnityEngine.Random.Range(3000, 5000); // Full XP for checkmate victory
                        xpMessage = $"🎉 Congratulations! You defeated {remoteOpponentName}! (+{intellectualXp} XP)";
                    }
                    
                    player1.skills?.GetSkill(SkillDefOf.Intellectual)?.Learn(intellectualXp, direct: false);
                    
                    Messages.Message(xpMessage, player1, MessageTypeDefOf.PositiveEvent, true);
                    
                    DebugLog($"Applied victory effects - XP: {intellectualXp}");
                }
                else if (localPlayerLost)
                {
                    // Apply defeat effects with differentiated XP for resignation vs checkmate
                    var thoughtDef = DefDatabase<ThoughtDef>.GetNamed("ChessRankedDefeat", true);
                    if (thoughtDef != null)
                    {
                        player1.needs?.mood?.thoughts?.memories?.TryGainMemory(thoughtDef);
                    }
                    
                    // Different XP and messaging based on how the game ended
                    int intellectualXp;
                    string learnMessage;
                    // Defeat XP depends on the reason: timeout 300–799, resignation 500–999, and
                    // any other reason 1000–1999, each with its own letter.
                    if (isResignation)
                    {
                        if (gameOverData.Reason?.ToLower() == "timeout")
                        {
                            intellectualXp = UnityEngine.Random.Range(300, 800); // Low XP for timeout loss
                            learnMessage = $"⏰ You lost on time. Better time management next game! (+{intellectualXp} XP)";
                        }
                        else
                        {
                            intellectualXp = UnityEngine.Random.Range(500, 1000); // Low XP for resignation
                            learnMessage = $"🏳️ You resigned against {remoteOpponentName}. You lost the game. (+{intellectualXp} XP)";
                        }
                    }
                    else
                    {
                        intellectualXp = UnityEngine.Random.Range(1000, 2000); // Moderate XP for checkmate defeat
                        learnMessage = $"💪 Good game! You learned from playing {remoteOpponentName} (+{intellectualXp} XP)";
                    }
                    
                    player1.skills?.GetSkill(SkillDefOf.Intellectual)?.Learn(intellectualXp, direct: false);
                    
                    Messages.Message(learnMessage, player1, MessageTypeDefOf.NegativeEvent, true);
                    
                    DebugLog($"Applied defeat effects - XP: {intellectualXp}");
                }
                else
                {
                    // Draw effects - moderate XP and joy
                    int intellectualXp = UnityEngine.Random.Range(1500, 2500);
                    // A draw grants 1500–2499 Intellectual XP and no mood memory; the joy of 0.7 ×
                    // the recreation multiplier and the 200–399 Social XP below are added for
                    // every outcome.
                    player1.skills?.GetSkill(SkillDefOf.Intellectual)?.Learn(intellectualXp, direct: false);
                    
                    string drawMessage = $"🤝 Well played! Draw against {remoteOpponentName} (+{intellectualXp} XP)";
                    Messages.Message(drawMessage, player1, MessageTypeDefOf.NeutralEvent, true);
                    
                    DebugLog($"Applied draw effects - XP: {intellectualXp}");
                }
                
                // All players get joy from the game - use global multiplier for consistency
                player1.needs?.joy?.GainJoy(0.7f * RimChessMod.Settings.recreationValueMultiplier, DefDatabase<JoyKindDef>.GetNamed("ChessPlaying"));
                
                // Some social XP from online play - use RNG value
                int socialXp = UnityEngine.Random.Range(200, 400);
                player1.skills?.GetSkill(SkillDefOf.Social)?.Learn(socialXp, direct: false);
                
                DebugLog($"Applied online game end effects - Final outcome: {(localPlayerWon ? "VICTORY" : localPlayerLost ? "DEFEAT" : "DRAW")}");
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error applying online game end effects: {ex}");
            }
        }
        
        // Format game result (legacy method)
        private string FormatGameResult(GameOverData gameOverData)
        {
            string localPlayerUsername = NetworkManager.Instance?.CurrentUser?.Username ?? "You";
            
            if (string.IsNullOrEmpty(gameOverData.Winner))
            {
                return $"Game ended in a draw ({gameOverData.Reason})";
            }
            else if (gameOverData.Winner == localPlayerUsername)
            {
                return $"You won by {gameOverData.Reason}! 🏆";
            }
            else
            {
                return $"{gameOverData.Winner} won by {gameOverData.Reason}";
            }
        }
        
        // Send chat message
        public void SendChatMessage(string message)
        {
            // Empty text or no NetworkManager sends nothing. Sent text is not added to chatHistory
            // here; entries come only through HandleChatMessage.
            if (string.IsNullOrEmpty(message) || NetworkManager.Instance == null)
                return;
            
            NetworkManager.Instance.SendChatMessage(onlineGameId, message);
            DebugLog($"Chat message sent: {message}");
        }
        
        // Update time control for online games (only the local player's time is tracked here)
        private void UpdateTimeControl(Pawn movingPawn)
        {
            // Only the local clock is charged here; the opponent's clock changes only through
            // server updates. The game ticks since lastMoveTick are subtracted and clamped at 0,
            // then the increment in seconds ×60 is added. Example: 108000 ticks left and a move
            // 3600 ticks later → 104400, logged as 29:00.
            if (timeControlMinutes == 0) return; // No time control
            
            int currentTick = Find.TickManager.TicksGame;
            int timeTaken = currentTick - lastMoveTick;
            
            if (movingPawn == player1)
            {
                player1TimeRemaining = Math.Max(0, player1TimeRemaining - timeTaken);
                player1TimeRemaining += incrementSeconds * 60; // Add increment
                
                // Update server timer for accurate synchronization
                serverPlayerTimeRemaining = player1TimeRemaining;
                
                DebugLog($"Local player time remaining: {player1TimeRemaining / 60 / 60}:{(player1TimeRemaining / 60) % 60:D2}");
                
                // The time-out test uses the value after the increment; with the zero increment
                // set in the constructor, a clock that reached 0 stays 0 and triggers OnTimeOut.
                if (player1TimeRemaining <= 0)
                {
                    DebugLog("Local player lost on time!");
                    OnTimeOut(player1);
                }
            }
        }
        
        // Handle timeout for online games
        private void OnTimeOut(Pawn timedOutPlayer)
        {
            DebugLog($"{timedOutPlayer.Name} lost on time!");
            
            // Only the local player is handled. ResignGame runs first: when a NetworkManager
            // exists, it sends a resignation, marks the board Resigned and applies the resignation
            // effects. The state is then set to Resigned again, which also covers the case without
            // a NetworkManager, where the time-forfeit effects are the ones applied.
            if (timedOutPlayer == player1)
            {
                Messages.Message("⏰ Time forfeit! You lost on time.", timedOutPlayer, MessageTypeDefOf.NegativeEvent, true);
                
                // Resign the game since we lost on time
                ResignGame();
                
                // Set game state directly since we don't know the winner
                board.currentState = GameState.Resigned;
                
                // Apply time forfeit effects
                ApplyTimeForfeitEffects();
            }
        }
        
        private void ApplyTimeForfeitEffects()
        {
            // Grants the defeat memory, 300–799 Intellectual XP, joy of 0.2 × the recreation
            // multiplier and 50–149 Social XP, the lowest joy and Social rewards of any ending in
            // this class.
            try
            {
                // One ending gives its effects once, whichever path reports it first.
                if (gameEndEffectsApplied) return;
                gameEndEffectsApplied = true;
                // Apply defeat effects - use RNG value for time forfeit
                var thoughtDef = DefDatabase<ThoughtDef>.GetNamed("ChessRankedDefeat", true);
                if (thoughtDef != null)
                {
                    player1.needs?.mood?.thoughts?.memories?.TryGainMemory(thoughtDef);
                }
                
                // RNG for time forfeit XP (lower than checkmate loss)
                int intellectualXp = UnityEngine.Random.Range(300, 800);
                player1.skills?.GetSkill(SkillDefOf.Intellectual)?.Learn(intellectualXp, direct: false);
                player1.needs?.joy?.GainJoy(0.2f * RimChessMod.Settings.recreationValueMultiplier, DefDatabase<JoyKindDef>.GetNamed("ChessPlaying"));
                
                // Small social XP for online play - use RNG value (slightly lower than checkmate loss)
                int socialXp = UnityEngine.Random.Range(50, 150);
                player1.skills?.GetSkill(SkillDefOf.Social)?.Learn(socialXp, direct: false);
                
                DebugLog($"Time forfeit effects applied - XP: {intellectualXp}");
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error applying time forfeit effects: {ex}");
            }
        }
        
        // Resign the online chess game
        public void ResignGame()
        {
            // Does nothing without a NetworkManager, so the board keeps its state. Otherwise the
            // resignation is sent before the local state and effects change, and any game-over
            // message that follows goes through HandleGameOver.
            if (NetworkManager.Instance == null)
                return;
            
            DebugLog("Player resigned - sending resignation to server");
            
            // Send resignation to server
            NetworkManager.Instance.ResignGame(onlineGameId);
            
            // Update local game state immediately
            board.Resign(isPlayerWhiteOnline ? PieceColor.White : PieceColor.Black);
            
            // Apply local player resignation effects immediately
            ApplyLocalPlayerResignationEffects();
            
            DebugLog("Resignation sent and local game ended");
        }
        
        // Apply effects for local player resignation (player loses)
        private void ApplyLocalPlayerResignationEffects()
        {
            try
            {
                // One ending gives its effects once, whichever path reports it first.
                if (gameEndEffectsApplied) return;
                gameEndEffectsApplied = true;
                // Grants the defeat memory, 500–999 Intellectual XP, joy of 0.3 × the recreation
                // multiplier and 100–199 Social XP, then a letter naming the XP gained; the
                // username is used only for the log line.
                string localPlayerUsername = NetworkManager.Instance?.CurrentUser?.Username ?? player1?.Name?.ToStringShort;
                DebugLog($"Applying resignation effects for local player: {localPlayerUsername}");
                
                // Apply defeat effects with lower XP for resignation
                var thoughtDef = DefDatabase<ThoughtDef>.GetNamed("ChessRankedDefeat", true);
                if (thoughtDef != null)
                {
                    player1.needs?.mood?.thoughts?.memories?.TryGainMemory(thoughtDef);
                }
                
                // Lower XP for resignation since it's not a checkmate loss
                int intellectualXp = UnityEngine.Random.Range(500, 1000);
                player1.skills?.GetSkill(SkillDefOf.Intellectual)?.Learn(intellectualXp, direct: false);
                player1.needs?.joy?.GainJoy(0.3f * RimChessMod.Settings.recreationValueMultiplier, DefDatabase<JoyKindDef>.GetNamed("ChessPlaying"));
                
                // Small social XP for trying online play - use RNG value
                int socialXp = UnityEngine.Random.Range(100, 200);
                player1.skills?.GetSkill(SkillDefOf.Social)?.Learn(socialXp, direct: false);
                
                // Show resignation message
                Messages.Message($"🏳️ You resigned against {remoteOpponentName}. You lost the game. (+{intellectualXp} XP)", 
                                player1, MessageTypeDefOf.NegativeEvent, true);
                
                DebugLog($"Local player resignation effects applied - Player LOST, XP: {intellectualXp}");
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error applying local player resignation effects: {ex}");
            }
        }
        
        // Support for saving/loading online games
        public override void ExposeData()
        {
            // Base fields are saved first, then the five online fields. The server clock fields
            // and chat are not saved: after a load the chat starts empty, and the server clocks
            // change only with the next server update.
            base.ExposeData();
            Scribe_Values.Look(ref onlineGameId, "onlineGameId");
            Scribe_Values.Look(ref remoteOpponentName, "remoteOpponentName");
            Scribe_Values.Look(ref remoteOpponentElo, "remoteOpponentElo");
            Scribe_Values.Look(ref isPlayerWhiteOnline, "isPlayerWhiteOnline");
            Scribe_Values.Look(ref waitingForRemoteMove, "waitingForRemoteMove");
            
            // Event subscriptions are not part of the save, so PostLoadInit makes the same four
            // subscriptions again, but only if a NetworkManager exists at that moment.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                // Reinitialize chat history list after loading
                chatHistory = new List<ChatMessage>();
                
                // Reconnect network event handlers
                if (NetworkManager.Instance != null)
                {
                    NetworkManager.Instance.OnMoveReceived += HandleRemoteMove;
                    NetworkManager.Instance.OnChatReceived += HandleChatMessage;
                    NetworkManager.Instance.OnGameOver += HandleGameOver;
                    NetworkManager.Instance.OnTimerUpdate += HandleTimerUpdate;
                }
            }
        }
        
        /// <summary>
        /// Removes the four handler subscriptions; NetworkManager calls it when another online
        /// session takes this one's place, since the finalizer cannot run while the handlers are
        /// held.
        /// </summary>
        public void DetachFromNetwork()
        {
            if (NetworkManager.Instance != null)
            {
                NetworkManager.Instance.OnMoveReceived -= HandleRemoteMove;
                NetworkManager.Instance.OnChatReceived -= HandleChatMessage;
                NetworkManager.Instance.OnGameOver -= HandleGameOver;
                NetworkManager.Instance.OnTimerUpdate -= HandleTimerUpdate;
            }
        }
        
        // Cleanup when game is destroyed
        ~OnlineGameSession()
        {
            // Unsubscribe from network events
            if (NetworkManager.Instance != null)
            {
                // Removes the same four handler subscriptions that the constructor and ExposeData
                // add.
                NetworkManager.Instance.OnMoveReceived -= HandleRemoteMove;
                NetworkManager.Instance.OnChatReceived -= HandleChatMessage;
                NetworkManager.Instance.OnGameOver -= HandleGameOver;
                NetworkManager.Instance.OnTimerUpdate -= HandleTimerUpdate;
            }
        }
    }
}
