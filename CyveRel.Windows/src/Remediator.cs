/*
 * Turns off one scanned autostart artifact by its stable id, and can undo that later from the
 * action log. DisableAsync loads the latest artifact from the snapshot store and asks for a
 * Windows restore point. It then sends the artifact to a per-kind handler by category and stores
 * the handler's Backup record as JSON with the action. RestoreAsync reads that JSON back by action
 * id and calls the matching inverse handler by Backup.Kind. Registry kinds go through
 * SplitLocation and OpenWritable, and scheduled tasks go through schtasks.exe.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;
using CyveRel.Core;

namespace CyveRel.Windows;

/// <summary>
/// Отключение угроз в рантайме. Все опасные категории —
/// только отключение/перемещение в карантин, без удаления.
/// Каждое действие пишет бэкап обратного действия в journal.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class Remediator : IRemediator
{
    /// <summary>
    /// Supplies artifacts and keeps the action log where each backup is stored for a later restore.
    /// </summary>
    private readonly ISnapshotStore store;
    /// <summary>
    /// Serialize and Deserialize share the same default options, so a Backup round-trips with the
    /// same property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();

    public Remediator(ISnapshotStore store) => this.store = store;

    // Что нужно для отката: записывается в бэкап действия.
    private sealed record Backup(string Kind,
        string? Hive = null, string? Path = null, string? Name = null, string? Data = null,
        int? PrevStart = null, string? OrigPath = null, string? QuarantinePath = null,
        string? TaskName = null);

    public async Task<ActionResult> DisableAsync(string stableId, CancellationToken ct)
    {
        var a = await store.GetLatestArtifactAsync(stableId, ct);
        if (a == null) return new ActionResult(false, 0, "Артефакт не найден (сделайте скан).");
        // The restore point is requested before any change. Its id is null when creation fails,
        // but the action is still attempted and logged with that null id.
        var rp = RestorePoint.Create("CyveRel: отключение " + a.Name);
        try
        {
            // Service and Driver share one handler, which records Kind "Service", so RestoreAsync
            // needs only one case for both.
            var backup = a.Category switch
            {
                "Run" => DisableRunValue(a),
                "StartupFolder" => QuarantineStartupFile(a),
                "Service" or "Driver" => DisableService(a),
                "ScheduledTask" => DisableScheduledTask(a),
                _ => throw new NotSupportedException($"Отключение для категории «{a.Category}» пока не поддержано.")
            };
            var backupJson = JsonSerializer.Serialize(backup, Json);
            var id = await store.LogActionAsync(stableId, "disable", rp, backupJson, "ok", ct);
            return new ActionResult(true, id, $"Отключено: [{a.Category}] {a.Name}. Откат: --restore {id}");
        }
        catch (Exception ex)
        {
            // A failed attempt is logged with an empty backup, and RestoreAsync rejects that as
            // having nothing to roll back.
            await store.LogActionAsync(stableId, "disable", rp, "", $"error: {ex.Message}", ct);
            return new ActionResult(false, 0, $"Не удалось отключить: {ex.Message}");
        }
    }

    public async Task<ActionResult> RestoreAsync(long actionId, CancellationToken ct)
    {
        var b = await store.GetActionBackupAsync(actionId, ct);
        if (b == null) return new ActionResult(false, 0, "Действие не найдено.");
        if (string.IsNullOrEmpty(b.Value.Backup)) return new ActionResult(false, 0, "Нет данных для отката.");
        try
        {
            // A JSON literal null deserializes to null and is reported as a damaged backup.
            var backup = JsonSerializer.Deserialize<Backup>(b.Value.Backup!, Json) ?? throw new InvalidOperationException("Повреждён бэкап.");
            switch (backup.Kind)
            {
                case "Run": RestoreRunValue(backup); break;
                case "StartupFolder": RestoreStartupFile(backup); break;
                case "Service": RestoreService(backup); break;
                case "ScheduledTask": EnableScheduledTask(backup.TaskName!); break;
                default: throw new NotSupportedException(backup.Kind);
            }
            // The restore is logged under the original artifact's stable id with no restore point,
            // reusing the same backup text.
            var id = await store.LogActionAsync(b.Value.StableId, "restore", null, b.Value.Backup, "ok", ct);
            return new ActionResult(true, id, "Восстановлено.");
        }
        catch (Exception ex) { return new ActionResult(false, 0, $"Не удалось восстановить: {ex.Message}"); }
    }

    // --- per-kind -----------------------------------------------------------

    private static Backup DisableRunValue(Artifact a)
    {
        // Location holds the hive and key path of the Run key, and the value to remove is named
        // after the artifact.
        var (hive, sub) = SplitLocation(a.Location);
        using var key = OpenWritable(hive, sub);
        var prev = key.GetValue(a.Name)?.ToString();
        // The old data is read before the delete so it can be written back. A value that is
        // already gone is not an error and leaves Data null.
        key.DeleteValue(a.Name, throwOnMissingValue: false);
        return new Backup("Run", Hive: hive, Path: sub, Name: a.Name, Data: prev);
    }
    private static void RestoreRunValue(Backup b)
    {
        using var key = OpenWritable(b.Hive!, b.Path!);
        // Data is written back as a string value. When no data was recorded, an empty string is
        // written.
        key.SetValue(b.Name!, b.Data ?? "");
    }

    private static Backup QuarantineStartupFile(Artifact a)
    {
        var orig = System.IO.Path.Combine(a.Location, a.Name);
        var qdir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyveRel", "Quarantine");
        Directory.CreateDirectory(qdir);
        // The 32-hex-digit GUID prefix keeps two startup files with the same name from colliding
        // in the shared quarantine folder.
        var dest = System.IO.Path.Combine(qdir, $"{Guid.NewGuid():N}_{a.Name}");
        File.Move(orig, dest, overwrite: true);
        return new Backup("StartupFolder", OrigPath: orig, QuarantinePath: dest);
    }
    private static void RestoreStartupFile(Backup b) => File.Move(b.QuarantinePath!, b.OrigPath!, overwrite: true);

    private static Backup DisableService(Artifact a)
    {
        var (hive, sub) = SplitLocation(a.Location);
        using var key = OpenWritable(hive, sub);
        // A Start value that is missing or not an integer is recorded as 2. RestoreService also
        // writes 2 when PrevStart is null.
        var prev = key.GetValue("Start") as int? ?? 2;
        key.SetValue("Start", 4, RegistryValueKind.DWord);   // 4 = Disabled
        return new Backup("Service", Hive: hive, Path: sub, PrevStart: prev);
    }
    private static void RestoreService(Backup b)
    {
        using var key = OpenWritable(b.Hive!, b.Path!);
        key.SetValue("Start", b.PrevStart ?? 2, RegistryValueKind.DWord);
    }

    // Задачи планировщика — через schtasks.exe.
    private static Backup DisableScheduledTask(Artifact a)
    {
        // Slashes in the artifact name become backslashes under a leading root backslash, so
        // "Vendor/Updater" becomes "\Vendor\Updater".
        var taskName = "\\" + a.Name.Replace('/', '\\');
        RunSchtasks($"/Change /TN \"{taskName}\" /DISABLE");
        return new Backup("ScheduledTask", TaskName: taskName);
    }
    private static void EnableScheduledTask(string taskName) => RunSchtasks($"/Change /TN \"{taskName}\" /ENABLE");

    private static void RunSchtasks(string args)
    {
        var psi = new ProcessStartInfo("schtasks.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("schtasks не запустился");
        // The wait is capped at 15 seconds; a schtasks still running then is stopped and reported.
        if (!p.WaitForExit(15000))
        {
            p.Kill();
            throw new InvalidOperationException("schtasks не завершился за 15 секунд");
        }
        // A nonzero exit becomes an exception carrying schtasks' error text, which DisableAsync or
        // RestoreAsync puts into their result message.
        if (p.ExitCode != 0) throw new InvalidOperationException($"schtasks вернул {p.ExitCode}: {p.StandardError.ReadToEnd().Trim()}");
    }

    // --- реестр --------------------------------------------------------------

    private static (string Hive, string Sub) SplitLocation(string location)
    {
        // Only the first backslash splits. "HKLM\Software\Microsoft\Windows\CurrentVersion\Run"
        // gives hive "HKLM" with the rest as the subkey, and a location with no backslash is
        // rejected.
        var i = location.IndexOf('\\');
        if (i < 0) throw new InvalidOperationException("Неразборное расположение: " + location);
        return (location[..i], location[(i + 1)..]);
    }
    private static RegistryKey OpenWritable(string hiveName, string sub)
    {
        // Only these two hives are accepted, under either their enum name or their short form.
        var hive = hiveName switch
        {
            "LocalMachine" or "HKLM" => RegistryHive.LocalMachine,
            "CurrentUser" or "HKCU" => RegistryHive.CurrentUser,
            _ => throw new InvalidOperationException("Неизвестный куст реестра: " + hiveName)
        };
        // The 64-bit view is opened explicitly, so keys are not redirected to the 32-bit view when
        // the process itself is 32-bit.
        using var bk = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        // A subkey that cannot be opened comes back null and is turned into an exception here.
        return bk.OpenSubKey(sub, writable: true) ?? throw new InvalidOperationException("Не открыть ключ на запись: " + sub + " (нужны права администратора?)");
    }
}
