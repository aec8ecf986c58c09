/*
 * Lists the Chrome and Edge extensions found under the current user's local application data,
 * yielding one artifact per extension folder in each profile. CollectAsync walks from each
 * browser's User Data folder to its profile folders and then to the extension id folders.
 * FindManifest picks the newest version folder that holds a manifest.json, and ParseManifest reads
 * the name and permission arrays from it through CollectStrings. Any permission matching a
 * BroadMarkers entry marks the artifact "broad". A manifest that fails to parse falls back to the
 * extension id as its name, with no permissions.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using CyveRel.Core;

namespace CyveRel.Windows.Collectors;

/// <summary>
/// Расширения Chrome/Edge из профиля: User Data\{Default,Profile N}\Extensions\{id}\{ver}\manifest.json.
/// Вредонос с широкими правами (&lt;all_urls&gt;, webRequest, tabs, cookies) — канал кражи сессий,
/// перехвата платежей и рекламного инжекта. manifest.json — обычный JSON, читается без запуска.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BrowserExtensionsCollector : IArtifactCollector
{
    public string Category => "BrowserExtension";

    // Последовательности в permissions/host_permissions, на которые стоит смотреть.
    private static readonly string[] BroadMarkers =
    {
        "<all_urls>", "*://*/*", "http://*/*", "https://*/*",
        "webRequest",
    };

    public async IAsyncEnumerable<Artifact> CollectAsync([EnumeratorCancellation] CancellationToken ct)
    {
        // Yields once before any disk work, so the folder walk runs as a continuation and does not
        // run synchronously inside the caller's first MoveNextAsync.
        await Task.Yield();

        // This resolves to the running user's folder, so only that user's browser profiles are
        // read, which matches Scope "user".
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Профили Chrome и Edge (Chromium): Default + Profile N.
        (string Browser, string UserData)[] roots =
        {
            ("Chrome", Path.Combine(appData, "Google", "Chrome", "User Data")),
            ("Edge",   Path.Combine(appData, "Microsoft", "Edge", "User Data")),
        };

        foreach (var (browser, userData) in roots)
        {
            if (!Directory.Exists(userData)) continue;
            // Every subfolder of User Data is tried as a profile, not just Default and Profile N;
            // folders without an Extensions folder are dropped on the next check.
            foreach (var profileDir in Directory.EnumerateDirectories(userData))
            {
                var extRoot = Path.Combine(profileDir, "Extensions");
                if (!Directory.Exists(extRoot)) continue;

                foreach (var extIdDir in SafeDirs(extRoot))
                {
                    ct.ThrowIfCancellationRequested();
                    var extId = Path.GetFileName(extIdDir);
                    var manifest = FindManifest(extIdDir);
                    if (manifest == null) continue;

                    var meta = ParseManifest(manifest, extId);
                    var profileName = Path.GetFileName(profileDir);
                    // For example, "Chrome / Default"; this string is also part of the StableId,
                    // so the same extension in two profiles gets two ids.
                    var location = $"{browser} / {profileName}";

                    // TargetPath holds the extension id rather than a file path, which is why no
                    // hash or Authenticode check is made here.
                    yield return new Artifact
                    {
                        StableId = StableId.Compute(Category, location, extId, meta.Name),
                        Category = Category,
                        Name = meta.Name,
                        Location = location,
                        TargetPath = extId,
                        CommandLine = string.IsNullOrEmpty(meta.Permissions)
                            ? "без особых разрешений"
                            : "разрешения: " + meta.Permissions,
                        Signed = true,                       // подписывает сам web store — мимо Authenticode
                        SignatureStatus = meta.BroadPermissions ? "broad" : "ok",
                        FileExists = true,
                        Scope = "user",
                    };
                }
            }
        }
    }

    private static IEnumerable<string> SafeDirs(string root)
    {
        // Only an exception thrown by this call is caught; the folder then yields no extensions.
        try { return Directory.EnumerateDirectories(root); }
        catch { return Array.Empty<string>(); }
    }

    // Версия — это каталог; берём самый «свежий» (старший по номеру версии) manifest.json.
    private static string? FindManifest(string extDir)
    {
        // Returns null when no version folder has a manifest.json, or on any exception, and the
        // caller then skips the extension.
        try
        {
            // Each part of the folder name is padded with zeros before the plain string sort, so
            // "10.0" sorts above "9.0" and is picked as the newest.
            return Directory.EnumerateDirectories(extDir)
                .Select(v => Path.Combine(v, "manifest.json"))
                .Where(File.Exists)
                .OrderByDescending(f => string.Join('.', Path.GetFileName(Path.GetDirectoryName(f))!
                    .Split('.').Select(part => part.PadLeft(10, '0'))), StringComparer.Ordinal)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    private static (string Name, string Permissions, bool BroadPermissions) ParseManifest(string manifestPath, string extId)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var root = doc.RootElement;

            // GetString throws if "name" is not a JSON string, and the catch below then uses the
            // extension id.
            string name = root.TryGetProperty("name", out var n) ? (n.GetString() ?? extId) : extId;
            // name часто "__MSG_extName__" — берём лучшее, что есть.
            if (name.StartsWith("__MSG", StringComparison.Ordinal)) name = extId;

            var perms = new List<string>();
            CollectStrings(root, "permissions", perms);
            CollectStrings(root, "host_permissions", perms);
            CollectStrings(root, "optional_permissions", perms);

            bool broad = perms.Any(p => BroadMarkers.Any(m => p.Contains(m, StringComparison.OrdinalIgnoreCase)));
            // Only the first eight entries are shown; the broad check above still sees every
            // entry. Duplicates across the three arrays are kept.
            string joined = string.Join(", ", perms.Take(8));

            return (name, joined, broad);
        }
        catch { return (extId, "", false); }
    }

    private static void CollectStrings(JsonElement root, string prop, List<string> into)
    {
        // A missing property or a non-array value adds nothing, and non-string items such as
        // objects are skipped.
        if (root.TryGetProperty(prop, out var el) && el.ValueKind == JsonValueKind.Array)
            foreach (var item in el.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String) into.Add(item.GetString()!);
    }
}
