/*
 * String codes naming why an artifact got a risk verdict. They include reputation hits, signing
 * gaps, suspicious paths, missing files, first sightings and specific persistence or privacy
 * signals. Being const, the text is baked into callers, so renaming a value changes what every
 * caller sees.
 */
namespace CyveRel.Core;

public static class ReasonCode
{
    public const string KnownGood = "KNOWN_GOOD";
    public const string KnownBad = "KNOWN_BAD";
    public const string Unsigned = "UNSIGNED";
    public const string NoPublisher = "NO_PUBLISHER";
    public const string TempPath = "TEMP_PATH";
    public const string FileMissing = "FILE_MISSING";
    public const string FirstSeen = "FIRST_SEEN";
    public const string VtPositive = "VT_POSITIVE";
    public const string WinlogonAltered = "WINLOGON_SHELL_ALTERED";
    public const string IfeoDebugger = "IFEO_DEBUGGER";
    public const string WmiSubscription = "WMI_SUBSCRIPTION";
    public const string SecurityStateAlert = "SECURITY_STATE_ALERT";
    public const string BrowserBroadPerms = "BROWSER_BROAD_PERMS";
    public const string KnownSpyware = "KNOWN_SPYWARE";
    public const string TrackerDomain = "TRACKER_DOMAIN";
}
