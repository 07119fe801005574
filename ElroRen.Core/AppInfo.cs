namespace ElroRen.Core;

/// <summary>
/// Single source of truth for the client version. <see cref="VersionName"/> is the human-readable
/// semver; <see cref="VersionCode"/> is the monotonically-increasing integer compared against the
/// backend's version information — bump it on every release.
/// </summary>
public static class AppInfo
{
    /// <summary>Semver string for user-facing display.</summary>
    public const string VersionName = "0.1.23";
    /// <summary>Monotonic integer; MUST be greater than the previous release on every build.</summary>
    public const int VersionCode = 24;
}
