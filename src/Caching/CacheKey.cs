/*
 * Builds the string keys and wildcard search patterns for cached values: global values, per-epoch
 * configuration and counts, users with their devices, and per-epoch shuriken and solution entries.
 * Device keys extend the user key, so one identity's devices share the prefix its search pattern
 * matches. Every index key puts "IDX:" in front, which keeps indexes out of the plain search
 * patterns.
 */
namespace ninja.zalronex.lib.Caching;

public static class CacheKey
{
    public static string CurrentEpoch()
    {
        return "CurrentEpoch";
    }

	public static string CurrentHashrate()
	{
		return "CurrentHashrate";
	}

    /// <summary>
    /// For example, epoch 7 gives "Config:CurrentSolutionThreshold:7", so each epoch keeps its own
    /// value.
    /// </summary>
    public static string CurrentSolutionThreshold(int epoch)
    {
        return $"Config:CurrentSolutionThreshold:{epoch}";
    }

    public static string CurrentShurikenThreshold(int epoch)
    {
        return $"Config:CurrentShurikenThreshold:{epoch}";
    }

    public static string CurrentRandomSeed (int epoch)
    {
        return $"Config:CurrentRandomSeed:{epoch}";
    }

    public static string CurrentEpochSolutions(int epoch)
    {
        return $"NumberOfSolutions:{epoch}";
    }

    public static string UserKey(string identity)
    {
        return "USR:" + identity;
    }
    /// <summary>
    /// The index key "IDX:USR:&lt;id&gt;:DEV" has no colon after DEV, so this pattern does not
    /// match it.
    /// </summary>
    public static string DeviceAllSearchKey()
    {
        return "*:DEV:*";
    }

    public static string DeviceSearchKey(string identity)
    {
        return UserKey(identity) + ":DEV:*";
    }


    /// <summary>
    /// DeviceKey("A", "d1") gives "USR:A:DEV:d1", which both DeviceSearchKey("A") and
    /// DeviceAllSearchKey match.
    /// </summary>
    public static string DeviceKey(string identity, string deviceId)
    {
        return UserKey(identity) + ":DEV:" + deviceId;
    }
    

    public static string DeviceIndex(string identity)
    {
        return "IDX:" + UserKey(identity) + ":DEV";
    }

    /// <summary>
    /// Index keys start with "IDX:", so this pattern matches only the per-shuriken keys of the
    /// epoch.
    /// </summary>
    public static string ShurikenSearchKey(int epoch)
    {
        return $"SHURIKEN:{epoch}:*";
    }

    public static string ShurikenSearchKey(int epoch, string identity)
    {
        return $"SHURIKEN:{epoch}:{identity}:*";
    }

    public static string Shuriken(int epoch, string identity, byte[] nonce)
    {
        // Hex text gives one key per distinct nonce byte sequence, so a resubmitted nonce maps to
        // the same key.
        return $"SHURIKEN:{epoch}:{identity}:{Convert.ToHexString(nonce)}";
    }

    public static string ShurikenIdentityIndex(int epoch, string identity)
    {
        return $"IDX:SHURIKEN:{epoch}:{identity}";
    }

    public static string ShurikenIndex(int epoch)
    {
        return $"IDX:SHURIKEN:{epoch}";
    }

    public static string SolutionIndex(int epoch)
    {
        return $"IDX:SOLUTION:{epoch}";
    }
}
