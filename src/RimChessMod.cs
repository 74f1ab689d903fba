/*
 * Draws the mod's options page inside the game's settings window and writes each change straight
 * into one shared settings object. On every frame the window calls DoSettingsWindowContents. It
 * draws a row of tab buttons, keeps the chosen tab in a field, and opens a scroll view whose
 * height comes from GetContentHeight for that tab. One Draw method per tab then places labels,
 * checkboxes, sliders and pop-up menus on a shared Listing_Standard, and each control is bound by
 * reference to a field of the settings object. Some tabs hide groups of options behind another
 * setting, such as the debug level or the beta switch.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace RimChess
{
    /// <summary>
    /// The game makes one instance of this class for the mod. The scroll position and the tab
    /// choice live in its fields, so they carry from frame to frame while the game runs.
    /// </summary>
    public class RimChessMod : Mod
    {
        /// <summary>
        /// Looks up the mod instance and asks it for its settings on every read. Verse's
        /// GetSettings hands back the same object once it has been created, so every ref binding
        /// below edits that one object.
        /// </summary>
        public static RimChessModSettings Settings 
        { 
            get 
            {
                return LoadedModManager.GetMod<RimChessMod>().GetSettings<RimChessModSettings>();
            }
        }

        /// <summary>
        /// Scroll offset of the content area, passed by ref to BeginScrollView so the offset lasts
        /// between frames; switching tabs does not reset it.
        /// </summary>
        private Vector2 scrollPosition = Vector2.zero;
        /// <summary>
        /// Button captions in drawing order. The array length sets how many tab buttons are drawn
        /// and how wide each one is, and each caption's index matches a case in the switch below
        /// and in GetContentHeight.
        /// </summary>
        private readonly string[] tabNames = { "Core", "Debug", "Performance", "Balance", "AI", "Interface", "Multiplayer", "Auto", "Experimental" };
        /// <summary>
        /// Index into tabNames of the tab being shown. It starts at 0, the first tab, and changes
        /// only when a tab button is clicked.
        /// </summary>
        private int selectedTab = 0;

        public RimChessMod(ModContentPack content) : base(content)
        {
            // Creating the settings here reads the saved values in while the mod is constructed,
            // rather than on the first use of the Settings property.
            GetSettings<RimChessModSettings>();
        }

        /// <summary>
        /// Runs every frame while the page is open: the tab bar on top, then 5 units of spacing,
        /// then the scrolling body for the chosen tab. Each widget returns its click or new value
        /// in the same call that draws it, so a change takes effect as soon as the widget is drawn.
        /// </summary>
        public override void DoSettingsWindowContents(Rect inRect)
        {
            // Insets 10 units on every side, so an inRect 900 wide leaves 880 of usable width.
            Rect contentRect = inRect.ContractedBy(10f);
            
            // Tab bar
            Rect tabRect = new Rect(contentRect.x, contentRect.y, contentRect.width, 30f);
            // Splits the bar evenly across the nine captions. At 880 wide each button is about
            // 97.8 wide and is placed at x + i * tabWidth.
            float tabWidth = tabRect.width / tabNames.Length;
            
            for (int i = 0; i < tabNames.Length; i++)
            {
                // The third argument is true only for the current tab, so its button is drawn
                // differently from the others. A click sets selectedTab before the switch below
                // runs, so the newly chosen tab is drawn in this same frame.
                if (Widgets.ButtonText(new Rect(tabRect.x + i * tabWidth, tabRect.y, tabWidth, tabRect.height), tabNames[i], 
                    selectedTab == i, true, true))
                {
                    selectedTab = i;
                }
            }

            // Content area
            Rect contentArea = new Rect(contentRect.x, contentRect.y + 35f, contentRect.width, contentRect.height - 35f);
            // The scroll area starts 35 units below the top: the 30-unit bar plus 5 of spacing.
            // The inner view is 20 narrower than the visible area to leave room for the vertical
            // scroll bar. Its height is a fixed estimate per tab, not a measure of what the tab
            // draws.
            Rect viewRect = new Rect(0f, 0f, contentArea.width - 20f, GetContentHeight());
            
            // The scroll view and the listing must be opened and closed in nested order. Rows are
            // laid out in the scroll view's own coordinates, starting at the top of viewRect.
            Widgets.BeginScrollView(contentArea, ref scrollPosition, viewRect);
            
            // A new listing is made on each frame. It keeps its own cursor, so each call below
            // stacks its row under the one before.
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(viewRect);
            
            // Case numbers are the tabNames indices. Any other value draws an empty body.
            switch (selectedTab)
            {
                case 0: DrawCoreSettings(listing); break;
                case 1: DrawDebugSettings(listing); break;
                case 2: DrawPerformanceSettings(listing); break;
                case 3: DrawBalanceSettings(listing); break;
                case 4: DrawAISettings(listing); break;
                case 5: DrawInterfaceSettings(listing); break;
                case 6: DrawMultiplayerSettings(listing); break;
                case 7: DrawAutoSettings(listing); break;
                case 8: DrawExperimentalSettings(listing); break;
            }
            
            // Closes the listing before the scroll view, in the reverse of the order they were
            // opened.
            listing.End();
            Widgets.EndScrollView();
            
            // Called after the scroll view is closed and given the full inRect.
            base.DoSettingsWindowContents(inRect);
        }

        /// <summary>
        /// Core tab. A value edited here also steers another tab: enableDeathMatchMode decides
        /// whether the Balance tab shows its severity slider.
        /// </summary>
        private void DrawCoreSettings(Listing_Standard listing)
        {
            listing.Label("=== Core Functionality ===");
            listing.Gap();
            
            // CheckboxLabeled takes the field by ref, flips it when clicked, and shows the third
            // argument as a tooltip.
            listing.CheckboxLabeled("Enable Chess API Integration", ref Settings.enableAPIIntegration, 
                "Connect to chess-api.com for advanced AI opponents. Requires internet connection.");
            listing.Label("Chess API URL:");
            Settings.chessApiUrl = listing.TextEntry(Settings.chessApiUrl);
            
            listing.CheckboxLabeled("Enable Death Match Mode", ref Settings.enableDeathMatchMode, 
                "Allow high-stakes chess games where losers suffer real consequences.");
            
            listing.CheckboxLabeled("Enable Tournament System", ref Settings.enableTournaments, 
                "Enable colony-wide chess tournaments and competitions (planned feature).");
            
            listing.Gap();
            
            // F1 keeps one decimal, so 2.46 reads as 2.5x. The label is drawn before the slider,
            // so during a drag it shows the value from before that frame's change.
            listing.Label($"Recreation Value Multiplier: {Settings.recreationValueMultiplier:F1}x");
            listing.Label("Controls how much joy pawns gain from playing chess.");
            // The slider returns a value between 0.1 and 5.0, and that value is written straight
            // back into the settings.
            Settings.recreationValueMultiplier = listing.Slider(Settings.recreationValueMultiplier, 0.1f, 5.0f);
            
            listing.Gap();
            
            listing.Label($"Default Time Control: {Settings.defaultTimeControlMinutes} minutes");
            listing.Label("Default time limit for chess games (players can override in game setup).");
            // The int cast drops the fraction, so a drag that yields 29.8 stores 29. The stored
            // value stays between 5 and 180.
            Settings.defaultTimeControlMinutes = (int)listing.Slider(Settings.defaultTimeControlMinutes, 5, 180);
            
            listing.Gap();
            // Fixed text lines that are not bound to any setting.
            listing.Label("RimChess v2.1 - Enhanced Chess Experience");
            listing.Label("• Fixed castling mechanics for both colors");
            listing.Label("• Enhanced multiplayer coordination");
            listing.Label("• Massive skill progression improvements");
            listing.Label("• Rich social interaction system");
        }

        /// <summary>
        /// Debug tab. The level is picked from a pop-up menu, and the per-category switches are
        /// drawn only while the level is not None.
        /// </summary>
        private void DrawDebugSettings(Listing_Standard listing)
        {
            listing.Label("=== Debug & Logging Configuration ===");
            listing.Gap();
            
            listing.Label($"Debug Level: {Settings.debugLevel}");
            listing.Label("Controls the amount of debug information logged.");
            
            // A click only opens a menu that lists every DebugLevel value. The setting changes
            // later, when the player picks an entry, and the captions show the new level from the
            // next frame on.
            if (listing.ButtonText($"Debug Level: {Settings.debugLevel}"))
            {
                List<FloatMenuOption> options = new List<FloatMenuOption>();
                foreach (DebugLevel level in System.Enum.GetValues(typeof(DebugLevel)))
                {
                    // In current C# the foreach variable is new on each pass, so each option's
                    // lambda assigns its own level rather than the last one in the loop.
                    options.Add(new FloatMenuOption(level.ToString(), () => Settings.debugLevel = level));
                }
                Find.WindowStack.Add(new FloatMenu(options));
            }
            
            listing.Gap();
            
            // The hidden switches keep their stored values. Setting the level back from None shows
            // them again, unchanged.
            if (Settings.debugLevel != DebugLevel.None)
            {
                listing.Label("--- Specific Debug Categories ---");
                
                listing.CheckboxLabeled("Performance Logging", ref Settings.enablePerformanceLogging, 
                    "Log performance metrics and optimization data.");
                
                listing.CheckboxLabeled("Game Move Logging", ref Settings.logGameMoves, 
                    "Log all chess moves made by players and AI.");
                
                listing.CheckboxLabeled("AI Decision Logging", ref Settings.logAIDecisions, 
                    "Log AI thinking process and move evaluation.");
                
                listing.CheckboxLabeled("Job Driver Actions", ref Settings.logJobDriverActions, 
                    "Log pawn job assignments and chess table interactions.");
                
                listing.CheckboxLabeled("Table Interactions", ref Settings.logTableInteractions, 
                    "Log all chess table setup and coordination events.");
                
                listing.CheckboxLabeled("Castling Details", ref Settings.logCastlingDetails, 
                    "Log detailed castling move verification and execution.");
                
                listing.CheckboxLabeled("Multiplayer Synchronization", ref Settings.logMultiplayerSync, 
                    "Log multiplayer game coordination and pawn management.");
                
                listing.Gap();
                
                listing.CheckboxLabeled("Enable Error Popups", ref Settings.enableErrorPopups, 
                    "Show popup notifications for chess-related errors.");
                
                listing.CheckboxLabeled("Save Debug Logs to File", ref Settings.saveDebugLogs, 
                    "Save debug logs to files in mod directory (experimental).");
            }
            else
            {
                listing.Label("Enable debug logging above to see detailed options.");
            }
            
            listing.Gap();
            
            // Debug actions
            if (listing.ButtonText("Clear All Debug Logs"))
            {
                Log.Message("RimChess: Debug logs cleared by user request.");
            }
        }

        /// <summary>
        /// Performance tab: four sliders that store whole numbers and four toggles, with no hidden
        /// rows.
        /// </summary>
        private void DrawPerformanceSettings(Listing_Standard listing)
        {
            listing.Label("=== Performance & Optimization ===");
            listing.Gap();
            
            listing.Label($"Max Cache Size: {Settings.maxCacheSize} entries");
            listing.Label("Maximum number of chess positions to cache for faster AI calculations.");
            // Moves between 100 and 10000. The int cast truncates, so 2500.7 is kept as 2500.
            Settings.maxCacheSize = (int)listing.Slider(Settings.maxCacheSize, 100, 10000);
            
            listing.Gap();
            
            listing.CheckboxLabeled("Enable Smart Caching", ref Settings.enableSmartCaching, 
                "Use intelligent caching algorithms to improve performance.");
            
            listing.CheckboxLabeled("Optimize AI Calculations", ref Settings.optimizeAICalculations, 
                "Use optimized algorithms for faster AI move calculations.");
            
            listing.CheckboxLabeled("Enable Async Operations", ref Settings.enableAsyncOperations, 
                "Perform heavy calculations asynchronously to prevent game freezing.");
            
            listing.Gap();
            
            listing.Label($"Max AI Think Time: {Settings.maxAIThinkTime} seconds");
            listing.Label("Maximum time AI can spend calculating moves before timeout.");
            // Same truncating pattern as the cache slider, bounded to 1 to 60.
            Settings.maxAIThinkTime = (int)listing.Slider(Settings.maxAIThinkTime, 1, 60);
            
            listing.Gap();
            
            listing.Label($"Max Simultaneous Games: {Settings.maxSimultaneousGames}");
            listing.Label("Maximum number of chess games that can run simultaneously.");
            // The stored count stays between 1 and 20.
            Settings.maxSimultaneousGames = (int)listing.Slider(Settings.maxSimultaneousGames, 1, 20);
            
            listing.Gap();
            
            listing.CheckboxLabeled("Reduce Visual Effects", ref Settings.reduceVisualEffects, 
                "Reduce visual effects and animations to improve performance on slower systems.");
        }

        /// <summary>
        /// Balance tab. Its severity slider depends on the death match switch on the core tab.
        /// </summary>
        private void DrawBalanceSettings(Listing_Standard listing)
        {
            listing.Label("=== Game Balance & Mechanics ===");
            listing.Gap();
            
            listing.Label($"Skill Progression Multiplier: {Settings.skillProgressionMultiplier:F1}x");
            listing.Label("Controls how fast pawns gain intellectual skill from chess.");
            Settings.skillProgressionMultiplier = listing.Slider(Settings.skillProgressionMultiplier, 0.1f, 5.0f);
            
            listing.Gap();
            
            listing.Label($"Relationship Bonus: {Settings.relationshipBonus:F1}x");
            listing.Label("Controls how much playing together improves pawn relationships.");
            Settings.relationshipBonus = listing.Slider(Settings.relationshipBonus, 0.1f, 3.0f);
            
            listing.Gap();
            
            listing.CheckboxLabeled("Enable Skill Decay", ref Settings.enableSkillDecay, 
                "Allow intellectual skills to decay over time without practice.");
            
            listing.CheckboxLabeled("Enable Mood Effects", ref Settings.enableMoodEffects, 
                "Chess games affect pawn mood and thoughts.");
            
            listing.CheckboxLabeled("Enable ELO Rating System", ref Settings.enableELOSystem, 
                "Track pawn chess skill using ELO ratings in ranked games.");
            
            listing.CheckboxLabeled("Allow Pawn Traits to Affect Chess", ref Settings.allowPawnTraits, 
                "Pawn traits like \"Neurotic\" or \"Careful\" affect chess performance.");
            
            listing.Gap();
            
            // While death match is off, the slider is not drawn and its last value stays stored.
            // The gap below is drawn either way, so two gaps stack when the slider is hidden.
            if (Settings.enableDeathMatchMode)
            {
                listing.Label($"Death Match Severity: {Settings.deathMatchConsequenceSeverity:F1}x");
                listing.Label("Controls how severe the consequences are for losing death match games.");
                Settings.deathMatchConsequenceSeverity = listing.Slider(Settings.deathMatchConsequenceSeverity, 0.1f, 3.0f);
            }
            
            listing.Gap();
            
            listing.CheckboxLabeled("Enable Random Events", ref Settings.enableRandomEvents, 
                "Random events can occur during chess games (planned feature).");
        }

        /// <summary>
        /// AI tab: three toggles, a menu for the scaling mode, two difficulty sliders and a mistake
        /// chance.
        /// </summary>
        private void DrawAISettings(Listing_Standard listing)
        {
            listing.Label("=== AI Configuration ===");
            listing.Gap();
            
            listing.CheckboxLabeled("Improved AI Logic", ref Settings.improvedAI, 
                "Use enhanced local AI algorithms when API is unavailable.");
            
            listing.CheckboxLabeled("Enable AI Personalities", ref Settings.enableAIPersonalities, 
                "AI opponents have distinct playing styles and personalities.");
            
            listing.CheckboxLabeled("Allow AI Blunders", ref Settings.allowAIBlunders, 
                "AI can occasionally make mistakes for more realistic gameplay.");
            
            listing.Gap();
            
            listing.Label($"Difficulty Scaling: {Settings.difficultyScaling}");
            // Same deferred menu as the debug level. The click only opens the list, and the choice
            // is stored when an entry is picked.
            if (listing.ButtonText($"Scaling: {Settings.difficultyScaling}"))
            {
                List<FloatMenuOption> options = new List<FloatMenuOption>();
                foreach (DifficultyScaling scaling in System.Enum.GetValues(typeof(DifficultyScaling)))
                {
                    // Each entry's lambda holds its own enum value and assigns it when that entry
                    // is chosen.
                    options.Add(new FloatMenuOption(scaling.ToString(),() => Settings.difficultyScaling = scaling));
                }
                Find.WindowStack.Add(new FloatMenu(options));
            }
            
            listing.Gap();
            
            // Shows both ends as stored. Each end has its own slider below.
            listing.Label($"AI Difficulty Range: {Settings.minAIDifficulty} - {Settings.maxAIDifficulty} ELO");
            listing.Label("Range of AI skill levels available to pawns.");
            
            listing.Label($"Minimum AI Difficulty: {Settings.minAIDifficulty}");
            // Minimum picked from 200 to 1500 and truncated to a whole number.
            Settings.minAIDifficulty = (int)listing.Slider(Settings.minAIDifficulty, 200, 1500);
            
            listing.Label($"Maximum AI Difficulty: {Settings.maxAIDifficulty}");
            // Maximum picked from 800, or the minimum if higher, to 3000 and truncated the same way.
            Settings.maxAIDifficulty = (int)listing.Slider(Settings.maxAIDifficulty, Mathf.Max(800, Settings.minAIDifficulty), 3000);
            
            listing.Gap();
            
            // P1 formats the fraction as a percentage with one decimal, so 0.125 reads as about
            // 12.5 percent.
            listing.Label($"AI Mistake Chance: {Settings.aiMistakeChance:P1}");
            listing.Label("Probability that AI will make suboptimal moves.");
            // Stored as a fraction from 0 to 0.5, not as a percentage.
            Settings.aiMistakeChance = listing.Slider(Settings.aiMistakeChance, 0.0f, 0.5f);
        }

        /// <summary>
        /// Interface tab: a notification-level menu built like the debug one, then seven toggles.
        /// </summary>
        private void DrawInterfaceSettings(Listing_Standard listing)
        {
            listing.Label("=== User Interface ===");
            listing.Gap();
            
            listing.Label($"Notification Level: {Settings.notificationLevel}");
            // The menu is rebuilt from NotificationLevel's values on each click, so every member
            // of that enum is offered.
            if (listing.ButtonText($"Notifications: {Settings.notificationLevel}"))
            {
                List<FloatMenuOption> options = new List<FloatMenuOption>();
                foreach (NotificationLevel level in System.Enum.GetValues(typeof(NotificationLevel)))
                {
                    options.Add(new FloatMenuOption(level.ToString(), () => Settings.notificationLevel = level));
                }
                Find.WindowStack.Add(new FloatMenu(options));
            }
            
            listing.Gap();
            
            listing.CheckboxLabeled("Show Move Highlights", ref Settings.showMoveHighlights, 
                "Highlight possible moves when selecting pieces.");
            
            listing.CheckboxLabeled("Enable Sound Effects", ref Settings.enableSoundEffects, 
                "Play sound effects for chess moves and events.");
            
            listing.CheckboxLabeled("Show Detailed Game Info", ref Settings.showDetailedGameInfo, 
                "Display detailed information about ongoing games.");
            
            listing.CheckboxLabeled("Enable Quick Actions", ref Settings.enableQuickActions, 
                "Show quick action buttons for common chess operations.");
            
            listing.CheckboxLabeled("Auto-close UI After Move", ref Settings.autoCloseUIAfterMove, 
                "Automatically close chess UI after making a move.");
            
            listing.CheckboxLabeled("Show Player Thinking", ref Settings.showPlayerThinking, 
                "Show when players are considering their moves.");
            
            listing.CheckboxLabeled("Enable Hotkeys", ref Settings.enableHotkeys, 
                "Enable keyboard shortcuts for chess interface.");
        }

        /// <summary>
        /// Multiplayer tab: two spectator toggles, a spectator limit from 1 to 20, and three more
        /// switches.
        /// </summary>
        private void DrawMultiplayerSettings(Listing_Standard listing)
        {
            listing.Label("=== Multiplayer & Social ===");
            listing.Gap();
            
            listing.CheckboxLabeled("Enable Spectator Mode", ref Settings.enableSpectatorMode, 
                "Allow other pawns to watch ongoing chess games.");
            
            listing.CheckboxLabeled("Allow Mid-game Joining", ref Settings.allowMidGameJoining, 
                "Allow spectators to join games already in progress.");
            
            listing.Gap();
            
            listing.Label($"Maximum Spectators: {Settings.maxSpectators}");
            listing.Label("Maximum number of pawns that can spectate a single game.");
            // The int cast truncates, so the stored limit is a whole number from 1 to 20.
            Settings.maxSpectators = (int)listing.Slider(Settings.maxSpectators, 1, 20);
            
            listing.Gap();
            
            listing.CheckboxLabeled("Enable Team Play", ref Settings.enableTeamPlay, 
                "Allow team-based chess games (planned feature).");
            
            listing.CheckboxLabeled("Enable Chat System", ref Settings.enableChatSystem, 
                "Allow pawns to \"communicate\" during games (planned feature).");
            
            listing.CheckboxLabeled("Allow Replay Saving", ref Settings.allowReplaySaving, 
                "Save game replays for later viewing (experimental).");
        }

        /// <summary>
        /// Automation tab: six independent toggles, with no sliders or hidden rows.
        /// </summary>
        private void DrawAutoSettings(Listing_Standard listing)
        {
            listing.Label("=== Automation & Convenience ===");
            listing.Gap();
            
            listing.CheckboxLabeled("Auto-save Games", ref Settings.autoSaveGames, 
                "Automatically save chess game states (experimental).");
            
            listing.CheckboxLabeled("Auto-start Multiplayer", ref Settings.autoStartMultiplayer, 
                "Automatically start games when both players are seated.");
            
            listing.CheckboxLabeled("Auto-assign Chairs", ref Settings.autoAssignChairs, 
                "Automatically assign chairs to players for chess games.");
            
            listing.CheckboxLabeled("Auto-resume Interrupted Games", ref Settings.autoResumeInterrupted, 
                "Automatically resume games when pawns return after interruption.");
            
            listing.CheckboxLabeled("Smart Opponent Selection", ref Settings.smartOpponentSelection, 
                "Suggest appropriate opponents based on skill levels.");
            
            listing.CheckboxLabeled("Enable Game Suggestions", ref Settings.enableGameSuggestions, 
                "Suggest chess games when pawns are idle and could benefit from practice.");
        }

        /// <summary>
        /// Beta tab. Its four feature switches are drawn only while enableBetaFeatures is on.
        /// </summary>
        private void DrawExperimentalSettings(Listing_Standard listing)
        {
            listing.Label("=== Experimental Features ===");
            listing.Gap();
            
            listing.Label("⚠\uFE0F Warning: These features are experimental and may cause issues!");
            listing.Gap();
            
            listing.CheckboxLabeled("Enable Beta Features", ref Settings.enableBetaFeatures, 
                "Enable access to experimental and beta features.");
            
            // Turning the master switch off hides the four switches but keeps their values. The
            // label in the else branch tells the player how to show them again.
            if (Settings.enableBetaFeatures)
            {
                listing.Gap();
                listing.Label("--- Beta Features ---");
                
                listing.CheckboxLabeled("Allow Modded Pieces", ref Settings.allowModdedPieces, 
                    "Support for custom chess pieces from other mods.");
                
                listing.CheckboxLabeled("Enable Chess Variants", ref Settings.enableChessVariants, 
                    "Support for different chess variants (King of the Hill, Chess960, etc.).");
                
                listing.CheckboxLabeled("Allow Custom Boards", ref Settings.allowCustomBoards, 
                    "Support for custom chess board designs and themes.");
                
                listing.CheckboxLabeled("Enable Analysis Mode", ref Settings.enableAnalysisMode, 
                    "Post-game analysis and move evaluation system.");
            }
            else
            {
                listing.Label("Enable beta features above to access experimental options.");
            }
        }

        /// <summary>
        /// Gives the scroll view a fixed height for each tab, matched by index to tabNames, instead
        /// of measuring the rows that are drawn.
        /// </summary>
        private float GetContentHeight()
        {
            // Approximate height based on selected tab
            switch (selectedTab)
            {
                case 0: return 400f;  // Core
                case 1: return 600f;  // Debug (most complex)
                case 2: return 450f;  // Performance
                case 3: return 500f;  // Balance
                case 4: return 500f;  // AI
                case 5: return 400f;  // Interface
                case 6: return 350f;  // Multiplayer
                case 7: return 300f;  // Auto
                case 8: return 400f;  // Experimental
                // Reached only when selectedTab is outside 0 to 8. The tab buttons only ever set
                // values in that range, and the field starts at 0.
                default: return 400f;
            }
        }

        /// <summary>
        /// Text the game shows for this mod in its list of mod settings pages.
        /// </summary>
        public override string SettingsCategory()
        {
            return "RimChess - Chess Master";
        }
    }
}
