/*
 * Holds the add-on's player-tunable options as public fields and saves and loads them through
 * RimWorld's Scribe system in ExposeData. Each field is stored under a key equal to its name, with
 * a default equal to its initializer, so a key missing on load yields that initializer's value.
 * Other code reads the fields directly, as the chess job driver reads its debug flags and
 * recreation multiplier through RimChessMod.Settings. enableDebugging is a computed view of
 * debugLevel and is not saved.
 */
using UnityEngine;
using Verse;

namespace RimChess
{
    /// <summary>
    /// ExposeData passes every stored option by reference, so each one must stay a field; a
    /// property cannot be passed with ref.
    /// </summary>
    public class RimChessModSettings : ModSettings
    {
        // Legacy settings (maintain compatibility)
        public bool enableAPIIntegration = true;
        /// <summary>Address of the chess-engine web API that the AI's moves are asked from.</summary>
        public string chessApiUrl = "https://chess-api.com/v1";
        public bool enableDeathMatchMode = true;
        public bool enableTournaments = true;
        /// <summary>
        /// Multiplies both recreation gains in the chess job driver, the waiting trickle and the
        /// in-game amount; 1.0 leaves them unchanged.
        /// </summary>
        public float recreationValueMultiplier = 1.0f;
        public int defaultTimeControlMinutes = 30;
        /// <summary>
        /// Derived from debugLevel rather than stored, so it has no save key and changes as soon as
        /// the level does.
        /// </summary>
        public bool enableDebugging => debugLevel != DebugLevel.None;

        // Configurable Debugging System
        public DebugLevel debugLevel = DebugLevel.None;
        /// <summary>
        /// Turns on the job driver's performance messages by itself, whatever debugLevel is.
        /// </summary>
        public bool enablePerformanceLogging = false;
        public bool logGameMoves = false;
        public bool logAIDecisions = false;
        /// <summary>
        /// Takes effect only when debugLevel is above None, because the job driver's DebugLog
        /// returns early at None.
        /// </summary>
        public bool logJobDriverActions = false;
        public bool logTableInteractions = false;
        public bool logCastlingDetails = false;
        /// <summary>
        /// Turns on the job driver's multiplayer messages by itself, even when debugLevel is None.
        /// </summary>
        public bool logMultiplayerSync = false;
        public bool enableErrorPopups = true;
        public bool saveDebugLogs = false;

        // Performance Settings
        public int maxCacheSize = 1000;
        public bool enableSmartCaching = true;
        public bool optimizeAICalculations = true;
        public int maxAIThinkTime = 10; // seconds
        public bool enableAsyncOperations = true;
        public bool reduceVisualEffects = false;
        public int maxSimultaneousGames = 5;

        // Integration Settings
        public float skillProgressionMultiplier = 1.0f;
        public float relationshipBonus = 1.0f;
        public bool enableSkillDecay = true;
        public bool enableMoodEffects = true;
        public float deathMatchConsequenceSeverity = 1.0f;
        public bool enableRandomEvents = false;
        public bool allowPawnTraits = true;

        // AI & Gameplay Settings
        public bool enableELOSystem = true;
        public bool improvedAI = true;
        public DifficultyScaling difficultyScaling = DifficultyScaling.Linear;
        public int minAIDifficulty = 400;
        public int maxAIDifficulty = 2000;
        public bool enableAIPersonalities = true;
        public bool allowAIBlunders = true;
        public float aiMistakeChance = 0.05f;

        // UI/UX Settings
        public NotificationLevel notificationLevel = NotificationLevel.Normal;
        public bool showMoveHighlights = true;
        public bool enableSoundEffects = true;
        public bool showDetailedGameInfo = true;
        public bool enableQuickActions = true;
        public bool autoCloseUIAfterMove = false;
        public bool showPlayerThinking = true;
        public bool enableHotkeys = true;

        // Enhanced Multiplayer Settings
        public bool enableSpectatorMode = true;
        public int maxSpectators = 5;
        public bool allowMidGameJoining = false;
        public bool enableTeamPlay = false;
        public bool enableChatSystem = false;
        public bool allowReplaySaving = false;
        public bool autoSaveGames = false;
        public bool autoStartMultiplayer = false;

        // Multiplayer Table Settings
        public bool autoAssignChairs = true;
        public bool autoResumeInterrupted = true;
        public bool smartOpponentSelection = true;
        public bool enableGameSuggestions = true;

        // Experimental Features
        public bool enableBetaFeatures = false;
        public bool allowModdedPieces = false;
        public bool enableChessVariants = false;
        public bool allowCustomBoards = false;
        public bool enableAnalysisMode = false;

        /// <summary>
        /// Verse calls this both when saving and when loading; each Look call writes or reads its
        /// field depending on the current Scribe mode. The key strings are what persist, so
        /// renaming one drops the saved value and the default is used on the next load.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            
            // Legacy compatibility
            Scribe_Values.Look(ref enableAPIIntegration, "enableAPIIntegration", true);
            Scribe_Values.Look(ref chessApiUrl, "chessApiUrl", "https://chess-api.com/v1");
            Scribe_Values.Look(ref enableDeathMatchMode, "enableDeathMatchMode", true);
            Scribe_Values.Look(ref enableTournaments, "enableTournaments", true);
            // When saving, a value equal to the given default is not written, and when loading, a
            // missing key restores that default; each default here matches the field initializer,
            // so a fresh install and an old settings file agree.
            Scribe_Values.Look(ref recreationValueMultiplier, "recreationValueMultiplier", 1.0f);
            Scribe_Values.Look(ref defaultTimeControlMinutes, "defaultTimeControlMinutes", 30);

            // Configurable Debugging System
            Scribe_Values.Look(ref debugLevel, "debugLevel", DebugLevel.None);
            Scribe_Values.Look(ref enablePerformanceLogging, "enablePerformanceLogging", false);
            Scribe_Values.Look(ref logGameMoves, "logGameMoves", false);
            Scribe_Values.Look(ref logAIDecisions, "logAIDecisions", false);
            Scribe_Values.Look(ref logJobDriverActions, "logJobDriverActions", false);
            Scribe_Values.Look(ref logTableInteractions, "logTableInteractions", false);
            Scribe_Values.Look(ref logCastlingDetails, "logCastlingDetails", false);
            Scribe_Values.Look(ref logMultiplayerSync, "logMultiplayerSync", false);
            Scribe_Values.Look(ref enableErrorPopups, "enableErrorPopups", true);
            Scribe_Values.Look(ref saveDebugLogs, "saveDebugLogs", false);
            
            // Performance
            Scribe_Values.Look(ref maxCacheSize, "maxCacheSize", 1000);
            Scribe_Values.Look(ref enableSmartCaching, "enableSmartCaching", true);
            Scribe_Values.Look(ref optimizeAICalculations, "optimizeAICalculations", true);
            Scribe_Values.Look(ref maxAIThinkTime, "maxAIThinkTime", 10);
            Scribe_Values.Look(ref enableAsyncOperations, "enableAsyncOperations", true);
            Scribe_Values.Look(ref reduceVisualEffects, "reduceVisualEffects", false);
            Scribe_Values.Look(ref maxSimultaneousGames, "maxSimultaneousGames", 5);
            
            // Integration
            Scribe_Values.Look(ref skillProgressionMultiplier, "skillProgressionMultiplier", 1.0f);
            Scribe_Values.Look(ref relationshipBonus, "relationshipBonus", 1.0f);
            Scribe_Values.Look(ref enableSkillDecay, "enableSkillDecay", true);
            Scribe_Values.Look(ref enableMoodEffects, "enableMoodEffects", true);
            Scribe_Values.Look(ref deathMatchConsequenceSeverity, "deathMatchConsequenceSeverity", 1.0f);
            Scribe_Values.Look(ref enableRandomEvents, "enableRandomEvents", false);
            Scribe_Values.Look(ref allowPawnTraits, "allowPawnTraits", true);
            
            // AI & Gameplay
            Scribe_Values.Look(ref enableELOSystem, "enableELOSystem", true);
            Scribe_Values.Look(ref improvedAI, "improvedAI", true);
            // Linear is the fallback used when no scaling mode has been saved.
            Scribe_Values.Look(ref difficultyScaling, "difficultyScaling", DifficultyScaling.Linear);
            Scribe_Values.Look(ref minAIDifficulty, "minAIDifficulty", 400);
            Scribe_Values.Look(ref maxAIDifficulty, "maxAIDifficulty", 2000);
            Scribe_Values.Look(ref enableAIPersonalities, "enableAIPersonalities", true);
            Scribe_Values.Look(ref allowAIBlunders, "allowAIBlunders", true);
            Scribe_Values.Look(ref aiMistakeChance, "aiMistakeChance", 0.05f);
            
            // UI/UX
            Scribe_Values.Look(ref notificationLevel, "notificationLevel", NotificationLevel.Normal);
            Scribe_Values.Look(ref showMoveHighlights, "showMoveHighlights", true);
            Scribe_Values.Look(ref enableSoundEffects, "enableSoundEffects", true);
            Scribe_Values.Look(ref showDetailedGameInfo, "showDetailedGameInfo", true);
            Scribe_Values.Look(ref enableQuickActions, "enableQuickActions", true);
            Scribe_Values.Look(ref autoCloseUIAfterMove, "autoCloseUIAfterMove", false);
            Scribe_Values.Look(ref showPlayerThinking, "showPlayerThinking", true);
            Scribe_Values.Look(ref enableHotkeys, "enableHotkeys", true);

            // Enhanced Multiplayer
            Scribe_Values.Look(ref enableSpectatorMode, "enableSpectatorMode", true);
            Scribe_Values.Look(ref allowMidGameJoining, "allowMidGameJoining", false);
            Scribe_Values.Look(ref enableTeamPlay, "enableTeamPlay", false);
            Scribe_Values.Look(ref enableChatSystem, "enableChatSystem", false);
            Scribe_Values.Look(ref allowReplaySaving, "allowReplaySaving", false);
            // Values are looked up by key, so maxSpectators loads correctly even though it is
            // listed here after allowReplaySaving and not beside enableSpectatorMode.
            Scribe_Values.Look(ref maxSpectators, "maxSpectators", 5);
            Scribe_Values.Look(ref autoSaveGames, "autoSaveGames", false);
            Scribe_Values.Look(ref autoStartMultiplayer, "autoStartMultiplayer", false);

            // Multiplayer Table
            Scribe_Values.Look(ref autoAssignChairs, "autoAssignChairs", true);
            Scribe_Values.Look(ref autoResumeInterrupted, "autoResumeInterrupted", true);
            Scribe_Values.Look(ref smartOpponentSelection, "smartOpponentSelection", true);
            Scribe_Values.Look(ref enableGameSuggestions, "enableGameSuggestions", true);

            // Beta Features
            Scribe_Values.Look(ref enableBetaFeatures, "enableBetaFeatures", false);
            Scribe_Values.Look(ref allowModdedPieces, "allowModdedPieces", false);
            Scribe_Values.Look(ref enableChessVariants, "enableChessVariants", false);
            Scribe_Values.Look(ref allowCustomBoards, "allowCustomBoards", false);
            Scribe_Values.Look(ref enableAnalysisMode, "enableAnalysisMode", false);
        }
    }
}
