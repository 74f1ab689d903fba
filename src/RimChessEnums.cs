/*
 * The option enums of RimChessModSettings; the settings page offers every value of each.
 */
namespace RimChess
{
    public enum DebugLevel { None, Basic, Detailed, Verbose }

    public enum DifficultyScaling { Linear, Exponential, Logarithmic }

    public enum NotificationLevel { Minimal, Normal, Detailed }
}
