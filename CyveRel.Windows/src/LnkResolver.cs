/*
 * Resolves a shortcut's target path through late-bound calls on the WScript.Shell COM object,
 * returning null when the ProgID is missing, any step throws, or the target is blank.
 */
using System.Runtime.Versioning;

namespace CyveRel.Windows;

/// <summary>
/// Раскрытие .lnk в реальный путь через COM-объект WScript.Shell.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class LnkResolver
{
    public static string? ResolveTarget(string lnkPath)
    {
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return null;
            object? instance = Activator.CreateInstance(t);
            if (instance == null) return null;
            dynamic shell = instance;
            dynamic sc = shell.CreateShortcut(lnkPath);
            string target = (string)sc.TargetPath;
            return string.IsNullOrWhiteSpace(target) ? null : target;
        }
        catch { return null; }
    }
}
