/*
 * Shows a modal, game-pausing dialog for a chess table. It summarises a pending match between a
 * pawn and either a second pawn or the computer, and collects a time limit and an optional
 * per-move increment. Each frame, DoWindowContents redraws a scrolling information panel and a
 * fixed button strip, and writes slider and checkbox values straight into the instance fields. The
 * Start button passes those fields to the table in two calls, setup then start, and every close
 * runs through the Close override. The gameStarted flag is the state that decides whether closing
 * must undo the table's pending setup.
 */
using System;
using UnityEngine;
using RimWorld;
using Verse;
using RimChess.Chess;

namespace RimChess
{
    /// <summary>
    /// Holds the match parameters for one table from construction until StartGame or a cancelling
    /// close. The table reference is used to set up, start and cancel the game and to place the
    /// start message.
    /// </summary>
    public class Window_ChessGameSettings : Window
    {
        private Building_ChessTable table;
        private Pawn player;
        /// <summary>
        /// When set, this pawn's Intellectual skill drives the displayed AI level, and the ranked,
        /// tips and multiplayer sections draw extra lines. When null, the human player's own skill
        /// is used instead.
        /// </summary>
        private Pawn opponent; // Null for vs AI
        private GameMode gameMode;
        
        /// <summary>
        /// The constructor overwrites this from mod settings. A value of 0 is valid from the
        /// slider, and the dialog shows it as no time limit.
        /// </summary>
        private int timeControlMinutes = 30; // Default time control
        private bool enableIncrement;
        /// <summary>
        /// Keeps its last value even while the checkbox is off. It is passed to the table together
        /// with enableIncrement, which decides whether it applies.
        /// </summary>
        private int incrementSeconds = 5;
        
        // Fixed window dimensions to ensure proper fit
        private const float WINDOW_WIDTH = 520f;
        private const float WINDOW_HEIGHT = 600f;
        
        // Fixed content area with scroll support
        private const float CONTENT_HEIGHT = 800f;
        private const float BUTTON_HEIGHT = 50f;
        /// <summary>
        /// The bottom strip reserved for buttons. The scroll area above stops 10 pixels short of
        /// it, and each 50-pixel button sits 10 pixels down inside it.
        /// </summary>
        private const float BUTTON_AREA_HEIGHT = 70f;
        
        // Scrolling support
        private Vector2 scrollPosition = Vector2.zero;
        /// <summary>
        /// Set before the table is told to start, so the Close at the end of StartGame skips
        /// cancelling. It is cleared again if starting fails, so a later close still cancels the
        /// setup.
        /// </summary>
        private bool gameStarted = false;
        
        public override Vector2 InitialSize => new Vector2(WINDOW_WIDTH, WINDOW_HEIGHT);

        /// <summary>
        /// Writes only when debugging is enabled. A null settings object counts as disabled,
        /// because null == true is false.
        /// </summary>
        private void DebugLog(string message)
        {
            if (RimChessMod.Settings?.enableDebugging == true)
            {
                Log.Message($"RimChess [SETTINGS-DEBUG]: {message}");
            }
        }

        public Window_ChessGameSettings(Building_ChessTable chessTable, Pawn p1, Pawn p2, GameMode mode)
        {
            table = chessTable;
            player = p1;
            opponent = p2;
            gameMode = mode;
            // Falls back to 30 minutes if the settings object is null, which matches the field
            // default.
            timeControlMinutes = RimChessMod.Settings?.defaultTimeControlMinutes ?? 30;
            
            // player is dereferenced here without a null check, so construction relies on a
            // non-null first pawn. A null opponent is logged as AI.
            DebugLog($"Opening settings for {player.Name} vs {opponent?.Name?.ToStringShort ?? "AI"} in {mode} mode");
            
            // Configure window properties
            doCloseButton = false; // We draw our own buttons
            doCloseX = false; // We'll handle closing manually
            resizeable = false;
            draggable = true;
            absorbInputAroundWindow = true;
            // Pausing the game and absorbing clicks outside the window keep the world still while
            // settings are chosen.
            forcePause = true;
        }

        /// <summary>
        /// Runs every GUI frame, so all layout is recomputed from inRect each time. Control values
        /// persist only through the instance fields this method writes back to.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            // Fixed button area at bottom
            Rect buttonArea = new Rect(0, inRect.height - BUTTON_AREA_HEIGHT, inRect.width, BUTTON_AREA_HEIGHT);
            
            // Scrollable content area (remaining space above buttons)
            Rect scrollArea = new Rect(0, 0, inRect.width, inRect.height - BUTTON_AREA_HEIGHT - 10);
            // The content width leaves 20 pixels for the vertical scrollbar. The height is fixed
            // at 800 rather than measured, so the scroll range is 800 minus the visible height,
            // whatever the sections actually use.
            Rect contentRect = new Rect(0, 0, scrollArea.width - 20, CONTENT_HEIGHT);
            
            // Draw scrollable content
            Widgets.BeginScrollView(scrollArea, ref scrollPosition, contentRect);
            
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(contentRect);
            
            // Title
            Text.Font = GameFont.Medium;
            listing.Label("Chess Game Settings");
            // Text.Font is global GUI state, so it is set back to Small right after each heading,
            // or every later label would draw in the large font.
            Text.Font = GameFont.Small;
            listing.Gap(12f);
            
            // Game Setup Information
            listing.Label($"Human Player: {player.Name.ToStringShort}");
            if (opponent != null)
            {
                listing.Label($"Opponent: {opponent.Name.ToStringShort} (AI-controlled)");
                // Difficulty comes from the pawn the AI plays as. For example, 1450 fails the 800
                // and 1200 tests and passes below 1600, so it shows Intermediate; 2000 or more
                // shows Master.
                int aiDifficulty = ChessAPIHandler.GetAIDifficulty(opponent);
                string difficultyText = aiDifficulty < 800 ? "Beginner" : 
                                      aiDifficulty < 1200 ? "Casual" : 
                                      aiDifficulty < 1600 ? "Intermediate" : 
                                      aiDifficulty < 2000 ? "Advanced" : "Master";
                listing.Label($"Opponent AI Level: {difficultyText} ({aiDifficulty} ELO)");
                listing.Label($"(Based on {opponent.Name.ToStringShort}'s Intellectual skill: {opponent.skills.GetSkill(SkillDefOf.Intellectual).Level})");
            }
            else
            {
                // With no second pawn, difficulty is taken from the human player's own pawn, so
                // the shown level follows the player's skill.
                int aiDifficulty = ChessAPIHandler.GetAIDifficulty(player);
                string difficultyText = aiDifficulty < 800 ? "Beginner" : 
                                      aiDifficulty < 1200 ? "Casual" : 
                                      aiDifficulty < 1600 ? "Intermediate" : 
                                      aiDifficulty < 2000 ? "Advanced" : "Master";
                listing.Label($"AI Opponent: {difficultyText} ({aiDifficulty} ELO)");
                listing.Label($"(Based on {player.Name.ToStringShort}'s Intellectual skill: {player.skills.GetSkill(SkillDefOf.Intellectual).Level})");
            }
            listing.Gap(12f);
            
            // Game Mode Information
            string modeDescription = gameMode switch
            {
                GameMode.Normal => "Casual game for recreation and skill building",
                GameMode.Ranked => "Competitive game affecting ELO ratings and colony reputation",
                GameMode.DeathMatch => "⚠️ HIGH STAKES! Loser may suffer real consequences",
                _ => "Unknown game mode"
            };
            
            // Captured once here and restored after each coloured section, because GUI.color tints
            // everything drawn after it until it is changed.
            Color originalColor = GUI.color;
            // Colours only the mode-name line; the description is drawn after the colour is
            // restored.
            GUI.color = gameMode switch
            {
                GameMode.Normal => Color.green,
                GameMode.Ranked => Color.yellow,
                GameMode.DeathMatch => Color.red,
                _ => Color.white
            };
            
            listing.Label($"Game Mode: {gameMode}");
            GUI.color = originalColor;
            listing.Label(modeDescription);
            listing.Gap(12f);
            
            // API Integration Status
            if (RimChessMod.Settings.enableAPIIntegration)
            {
                GUI.color = Color.cyan;
                listing.Label($"🌐 Online AI: Advanced chess engine via chess-api.com");
                listing.Label($"   Fallback: Local AI if connection fails");
            }
            else
            {
                GUI.color = new Color(1.0f, 0.5f, 0f); // Orange color
                listing.Label($"🖥️ Local AI: Enhanced offline chess engine");
            }
            GUI.color = originalColor;
            listing.Gap(12f);
            
            // Time Control Section
            Text.Font = GameFont.Medium;
            listing.Label("Time Control Settings");
            Text.Font = GameFont.Small;
            listing.Gap(5f);
            
            // Time control slider with improved layout
            Rect timeControlRow = listing.GetRect(24f);
            Rect timeLabelRect = new Rect(timeControlRow.x, timeControlRow.y, 150f, timeControlRow.height);
            // For a row width W, the label spans 0 to 150, the slider 155 to W − 45 and the value
            // text W − 40 to W, leaving 5-pixel gaps between them.
            Rect timeControlRect = new Rect(timeControlRow.x + 155f, timeControlRow.y, timeControlRow.width - 200f, timeControlRow.height);
            Rect timeValueRect = new Rect(timeControlRow.x + timeControlRow.width - 40f, timeControlRow.y, 40f, timeControlRow.height);
            
            Widgets.Label(timeLabelRect, "Minutes per player:");
            // The float slider value is truncated to an int. The range 0 to 120 includes 0, which
            // the label shows as ∞ and the summary treats as no limit.
            timeControlMinutes = (int)Widgets.HorizontalSlider(timeControlRect, timeControlMinutes, 0f, 120f, true);
            Widgets.Label(timeValueRect, timeControlMinutes == 0 ? "∞" : timeControlMinutes.ToString());
            
            listing.Gap(8f);
            
            // Increment option with improved layout
            Rect incrementRow = listing.GetRect(24f);
            Rect incrementCheckboxRect = new Rect(incrementRow.x, incrementRow.y, 24f, incrementRow.height);
            Rect incrementLabelRect = new Rect(incrementRow.x + 30f, incrementRow.y, incrementRow.width - 30f, incrementRow.height);
            
            // Drawn at the row's top-left corner; it toggles the field by reference.
            Widgets.Checkbox(incrementCheckboxRect.position, ref enableIncrement);
            Widgets.Label(incrementLabelRect, "Enable time increment per move");
            
            // This row takes listing space only while increment is enabled, so toggling the
            // checkbox moves every section below it by one row.
            if (enableIncrement)
            {
                Rect incrementControlRow = listing.GetRect(24f);
                Rect incrementSecondsLabelRect = new Rect(incrementControlRow.x + 30f, incrementControlRow.y, 120f, incrementControlRow.height);
                Rect incrementSliderRect = new Rect(incrementControlRow.x + 155f, incrementControlRow.y, incrementControlRow.width - 200f, incrementControlRow.height);
                Rect incrementValueRect = new Rect(incrementControlRow.x + incrementControlRow.width - 40f, incrementControlRow.y, 40f, incrementControlRow.height);
                
                Widgets.Label(incrementSecondsLabelRect, "Increment seconds:");
                // The minimum is 1, so an enabled increment is never zero seconds.
                incrementSeconds = (int)Widgets.HorizontalSlider(incrementSliderRect, incrementSeconds, 1f, 30f, true);
                Widgets.Label(incrementValueRect, incrementSeconds.ToString());
            }
            
            listing.Gap(12f);
            
            // Time Control Summary with improved formatting
            GUI.color = Color.grey;
            // With 30 minutes and a 5-second increment, the summary reads "Each player gets 30
            // minutes + 5 seconds per move". With 0 minutes the increment is not mentioned, even
            // if it is enabled.
            if (timeControlMinutes == 0)
            {
                listing.Label("⏱️ No time limit - Play at your own pace");
            }
            else
            {
                string timeText = $"⏱️ Each player gets {timeControlMinutes} minutes";
                if (enableIncrement)
                {
                    timeText += $" + {incrementSeconds} seconds per move";
                }
                listing.Label(timeText);
            }
            GUI.color = originalColor;
            listing.Gap(12f);
            
            // Death Match Warning (if applicable)
            if (gameMode == GameMode.DeathMatch)
            {
                // Reserves a 60-pixel block from the listing and fills it with a translucent dark
                // red box. The text is drawn inside it, inset 10 pixels horizontally and 5
                // vertically.
                Rect warningRect = listing.GetRect(60f);
                
                GUI.color = Color.red;
                Widgets.DrawBoxSolid(warningRect, new Color(0.5f, 0f, 0f, 0.3f));
                Widgets.Label(new Rect(warningRect.x + 10, warningRect.y + 5, warningRect.width - 20, warningRect.height - 10),
                    "⚠️ DEATH MATCH WARNING ⚠️\nLoser may suffer: injuries, illness, mental breaks,\nskill loss, or other consequences!");
                GUI.color = originalColor;
                listing.Gap(12f);
            }
            else if (gameMode == GameMode.Ranked)
            {
                GUI.color = Color.yellow;
                listing.Label("🏆 ELO ratings will be updated based on the result");
                // Ratings come from each pawn's rating hediff through GetPlayerELO. The opponent
                // line appears only when there is a second pawn.
                listing.Label($"   {player.Name.ToStringShort} ELO: {GetPlayerELO(player)}");
                if (opponent != null)
                {
                    listing.Label($"   {opponent.Name.ToStringShort} ELO: {GetPlayerELO(opponent)}");
                }
                GUI.color = originalColor;
                listing.Gap(12f);
            }
            
            // Additional Information
            GUI.color = Color.cyan;
            listing.Label("💡 Tips:");
            if (opponent != null)
            {
                listing.Label($"• {opponent.Name.ToStringShort} will be controlled by AI");
                listing.Label($"• Opponent skill: {opponent.skills.GetSkill(SkillDefOf.Intellectual).Level}/20 Intellectual");
            }
            else
            {
                listing.Label($"• AI adapts to your Intellectual skill ({player.skills.GetSkill(SkillDefOf.Intellectual).Level}/20)");
            }
            listing.Label("• Play regularly to improve your chess rating");
            if (RimChessMod.Settings.enableAPIIntegration)
            {
                listing.Label("• Online AI provides challenging, varied gameplay");
            }
            GUI.color = originalColor;
            
            // Multi-player opponent information
            if (opponent != null)
            {
                listing.Gap(12f);
                GUI.color = Color.magenta;
                listing.Label($"🎯 MULTIPLAYER MODE:");
                listing.Label($"• You control: {player.Name.ToStringShort}");
                listing.Label($"• AI controls: {opponent.Name.ToStringShort}");
                listing.Label($"• Both pawns will sit at the chess table");
                listing.Label($"• Only you make moves - opponent acts automatically");
                GUI.color = originalColor;
            }
            
            listing.Gap(20f);
            // The listing is ended before the scroll view, so it closes inside the scroll group it
            // was begun in.
            listing.End();
            Widgets.EndScrollView();
            
            // Fixed button area - always visible
            Rect buttonsRect = new Rect(10f, buttonArea.y + 10, (buttonArea.width - 30f) / 2f, BUTTON_HEIGHT);
            // Both buttons are (W − 30) / 2 wide with 10-pixel margins. For W = 484, Start spans
            // 10 to 237 and Cancel spans 247 to 474.
            Rect cancelButtonRect = new Rect(buttonsRect.xMax + 10f, buttonArea.y + 10, buttonsRect.width, BUTTON_HEIGHT);
            
            // Start Game button with clear styling
            GUI.color = Color.green;
            // Drawn outside the scroll view, so both buttons stay in place whatever the scroll
            // position.
            if (Widgets.ButtonText(buttonsRect, "🚀 Start Game"))
            {
                StartGame();
            }
            
            GUI.color = Color.grey;
            if (Widgets.ButtonText(cancelButtonRect, "❌ Cancel"))
            {
                CancelGame();
            }
            GUI.color = originalColor;
            
            // Debug info if enabled
            if (RimChessMod.Settings?.enableDebugging == true)
            {
                // Placed 5 pixels below the bottom of the buttons, across the strip's width less
                // 10 pixels on each side.
                Rect debugRect = new Rect(10f, cancelButtonRect.yMax + 5, buttonArea.width - 20f, 15f);
                GUI.color = Color.yellow;
                Widgets.Label(debugRect, $"[DEBUG] Window: {inRect.width}x{inRect.height}, Scroll: {scrollPosition.y:F0}");
                GUI.color = originalColor;
            }
        }
        
        /// <summary>
        /// Turns the rating hediff's severity into a rating. Severity 0.35 gives (int)350 + 1000 =
        /// 1350, and fractions are truncated, so 0.3456 gives 1345. A pawn without health data or
        /// without the hediff gets 1200.
        /// </summary>
        private int GetPlayerELO(Pawn pawn)
        {
            var eloHediff = pawn.health?.hediffSet?.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed("ChessELORating"));
            if (eloHediff != null)
            {
                // Severity is 0.0-1.0, so multiply by 1000 and add 1000 to get ELO range
                return (int)(eloHediff.Severity * 1000f) + 1000;
            }
            return 1200; // Default ELO
        }
        
        
        /// <summary>
        /// If either table call throws, the catch logs the error, shows a rejection message and
        /// leaves the window open with gameStarted cleared.
        /// </summary>
        private void StartGame()
        {
            try
            {
                DebugLog($"Starting game: {timeControlMinutes} min, increment: {enableIncrement} ({incrementSeconds}s)");
                
                // Mark that game has started to prevent cancel logic
                gameStarted = true;
                
                // Setup the game first
                table.StartNewGameSetup(player, opponent, gameMode);
                
                // Start the actual game with time control
                table.StartActualGame(timeControlMinutes, enableIncrement, incrementSeconds);
                
                // Send success message
                string opponentText = opponent?.Name?.ToStringShort ?? "AI";
                // Ties the message to the table's cell on its map.
                Messages.Message($"{player.Name.ToStringShort} vs {opponentText} chess game starting!", 
                    new TargetInfo(table.Position, table.Map), MessageTypeDefOf.PositiveEvent);
                
                // Close this window
                Close(false);
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error starting game from settings dialog: {ex}");
                Messages.Message("Error starting chess game - check logs", MessageTypeDefOf.RejectInput);
                // Clearing the flag means a later Cancel or close will call CancelGameSetup on the
                // table. The setup may be partly applied if StartActualGame was the call that
                // failed.
                gameStarted = false;
            }
        }
        
        /// <summary>
        /// Used by the Cancel button. It tells the table to drop the pending setup and closes the
        /// window with the close sound.
        /// </summary>
        private void CancelGame()
        {
            DebugLog("Game cancelled from settings dialog");
            gameStarted = false; // Explicitly mark as not started
            table.CancelGameSetup();
            // The base Close, so the override does not cancel the setup a second time.
            base.Close(true);
        }
        
        /// <summary>
        /// Every way of closing the window ends here, including the start and cancel paths. The
        /// table null check guards closes where no table was given.
        /// </summary>
        public override void Close(bool doCloseSound = true)
        {
            // If window is closed without starting game, cancel setup
            if (table != null && !gameStarted)
            {
                DebugLog("Window closed without starting game - cancelling setup");
                table.CancelGameSetup();
            }
            
            // The base call runs last, after any cancel, so the table is updated before the window
            // leaves the window stack.
            base.Close(doCloseSound);
        }
    }
}
