using System.Text.RegularExpressions;

namespace CyveRel.Core;

/// <summary>
/// Turns registry and task command lines into the path of the program they start.
/// </summary>
public static partial class PathResolver
{
    /// <summary>
    /// The shortest head that ends in an executable extension and is followed by a blank, a comma
    /// or the end, so "C:\Program Files\A\a.exe /x" keeps its spaces and "userinit.exe," loses the
    /// comma.
    /// </summary>
    [GeneratedRegex(@"^(.*?\.(?:exe|dll|sys|com|bat|cmd|scr|cpl|ocx))(?=[\s,]|$)", RegexOptions.IgnoreCase)]
    private static partial Regex ExecutableHead();

    public static string? ExtractExecutable(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return null;
        var s = Environment.ExpandEnvironmentVariables(commandLine.Trim());
        if (s[0] == '"')
        {
            var end = s.IndexOf('"', 1);
            return end < 0 ? s[1..] : s[1..end];
        }
        var m = ExecutableHead().Match(s);
        if (m.Success) return m.Groups[1].Value;
        // A head with no executable extension is taken up to the first blank.
        return s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[0].TrimEnd(',');
    }

    /// <summary>
    /// Expands variables and trims blanks and quotes, so one file written two ways gives one
    /// StableId.
    /// </summary>
    public static string? Normalize(string? path) =>
        path is null ? null : Environment.ExpandEnvironmentVariables(path).Trim().Trim('"').Trim();
}
