/*
 * Holds the user-level codes and session-timeout bounds, plus helpers that fold unknown stored
 * values back to a default before any rule is checked.
 */
namespace pl.elmetix.eViewCore;

public static class EViewUserLevel
{
    public const int SingleSession = 0;
    public const int MultipleSessions = 1;
    public const int TestSingleSession = 2;

    public static int Normalize(int level)
        => level == MultipleSessions || level == TestSingleSession ? level : SingleSession;

    public static bool AllowsMultipleSessions(int level)
        => Normalize(level) == MultipleSessions;

    public static bool IsTestUser(int level)
        => Normalize(level) == TestSingleSession;
}

public static class EViewSessionTimeout
{
    public const int MinMinutes = 2;
    public const int MaxMinutes = 30;
    public const int DefaultMinutes = 5;

    public static bool IsValid(int minutes)
        => minutes >= MinMinutes && minutes <= MaxMinutes;

    /// <summary>
    /// Bounds are inclusive: 2 and 30 pass unchanged, while 1 or 45 become 5.
    /// </summary>
    public static int Normalize(int minutes)
        => IsValid(minutes) ? minutes : DefaultMinutes;
}
