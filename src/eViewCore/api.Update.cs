/*
 * Maps update channel preferences to the integers 0 (normal) and 1 (beta) used in the update
 * manifest query, folding any other value into normal.
 */
namespace pl.elmetix.eViewCore
{
    public static class eViewUpdatePreference
    {
        public const int Normal = 0;
        public const int Beta = 1;

        public static int Normalize(int updateType)
        {
            // Only exactly 1 stays beta, so values such as 2 or -1 become 0.
            return updateType == Beta ? Beta : Normal;
        }

        public static int FromAllowBeta(bool allowBetaUpdates)
        {
            return allowBetaUpdates ? Beta : Normal;
        }

        public static string Name(int updateType)
        {
            // Normalizes first, so unknown values are named "normal".
            return Normalize(updateType) == Beta ? "beta" : "normal";
        }
    }
}
