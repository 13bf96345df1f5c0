// Stand-in for Valheim's StringExtensionMethods (the game's assembly, not available here), written for
// this project: the stable string hash the game keys its prefabs, ZDO values, status effects and RPCs by.
// It is the same on every run (unlike string.GetHashCode); here it is a 32-bit FNV-1a hash.

/// <summary>String helpers of the game.</summary>
public static class StringExtensionMethods
{
    /// <summary>A hash of the text that never changes between runs.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str ?? "")
            {
                hash = (hash ^ c) * 16777619u;
            }
            return (int)hash;
        }
    }
}
