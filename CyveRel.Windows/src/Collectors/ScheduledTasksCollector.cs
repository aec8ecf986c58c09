/*
 * Walks the task definition files under Windows\System32\Tasks and yields an Artifact for each
 * file that parses as XML and has an Exec action. Each Artifact holds the command and arguments,
 * the extracted executable with its signature and hash, the author and the enabled flag. Files
 * that fail to load, or that have no Exec action, are skipped. Every task is reported with machine
 * scope.
 */
using System.Xml.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using CyveRel.Core;

namespace CyveRel.Windows.Collectors;

[SupportedOSPlatform("windows")]
public sealed class ScheduledTasksCollector : IArtifactCollector
{
    public string Category => "ScheduledTask";

    /// <summary>
    /// The task XML puts its elements in this namespace, so every lookup must include it or it
    /// finds nothing.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    public async IAsyncEnumerable<Artifact> CollectAsync([EnumeratorCancellation] CancellationToken ct)
    {
        var tasksPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "Tasks");
        if (!Directory.Exists(tasksPath)) yield break;

        IEnumerable<string> files;
        // AttributesToSkip = 0 overrides the default that skips hidden and system files, so task
        // files with those attributes are still read.
        try
        {
            // Enumeration is lazy; subfolders this account may not read are skipped during the walk,
            // so the tasks in the rest are still reported.
            files = Directory.EnumerateFiles(tasksPath, "*",
                new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });
        }
        catch
        {
            yield break;
        }

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();

            XDocument? doc = null;
            try { doc = XDocument.Load(file); }
            catch { /* skip unreadable */ }
            if (doc is null) continue;

            var actions = doc.Root?.Element(Ns + "Actions");
            // Element returns only the first Exec, so a task with several Exec actions is reported
            // by its first one.
            var exec = actions?.Element(Ns + "Exec");
            if (exec is null) continue;

            var command = exec.Element(Ns + "Command")?.Value?.Trim();
            var arguments = exec.Element(Ns + "Arguments")?.Value?.Trim();
            var exe = PathResolver.ExtractExecutable(command);
            // The relative path uses forward slashes, so "Sub\Task" becomes "Sub/Task" in Name,
            // while Location puts it after "\Tasks\".
            var relPath = Path.GetRelativePath(tasksPath, file).Replace('\\', '/');
            var author = doc.Root?.Element(Ns + "RegistrationInfo")?.Element(Ns + "Author")?.Value;
            // A task with no Enabled element counts as enabled; only a case-insensitive "true"
            // counts as enabled, and any other text counts as disabled.
            var enabled = (doc.Root?.Element(Ns + "Settings")?.Element(Ns + "Enabled")?.Value ?? "true")
                .Equals("true", StringComparison.OrdinalIgnoreCase);

            var sig = Authenticode.Verify(exe);
            // When the signature gives no publisher, the task's Author is used in its place.
            yield return new Artifact
            {
                StableId = StableId.Compute(Category, tasksPath, relPath, exe),
                Category = Category,
                Name = relPath,
                Location = "\\Tasks\\" + relPath,
                TargetPath = exe,
                CommandLine = string.IsNullOrEmpty(arguments) ? command : $"{command} {arguments}",
                Publisher = sig.Publisher ?? author,
                Signed = sig.IsSigned,
                SignatureStatus = sig.Status,
                Sha256 = await Hashing.Sha256FileAsync(exe, ct),
                FileExists = exe is not null && File.Exists(exe),
                Enabled = enabled,
                Scope = "machine",
            };
        }
    }
}
