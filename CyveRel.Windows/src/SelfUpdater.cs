/*
 * Downloads an update package named by a VersionInfo and checks its SHA-256 against the declared
 * value. It then unpacks the package and launches a hidden batch script that copies it over the
 * running agent and starts the agent again. Download, hash check and extraction all happen in a
 * per-user work folder under local application data. A missing url or hash, or any exception, logs
 * and returns false before the script is started. A true result means only that the script was
 * launched, and the copy runs after a short pause so the agent can exit first.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using CyveRel.Core;

namespace CyveRel.Windows;

/// <summary>
/// Самообновление агента.
/// Проверенный пакет: sha256 совпал с задекларированным в /v1/version.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SelfUpdater : ISelfUpdater
{
    private readonly HttpClient http;
    private readonly ILogger<SelfUpdater> log;

    public SelfUpdater(HttpClient http, ILogger<SelfUpdater> log)
    {
        this.http = http;
        this.log = log;
    }

    public async Task<bool> TryApplyAsync(VersionInfo latest, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(latest.Url))
        {
            log.LogWarning("Self-update: в /v1/version не задан url пакета — пропуск");
            return false;
        }
        if (string.IsNullOrWhiteSpace(latest.Sha256))
        {
            log.LogWarning("Self-update: в /v1/version не задан sha256 пакета — пропуск");
            return false;
        }

        // The staging folder lies in the running account's own profile, where no other
        // unprivileged user can add files between the unzip and the copy.
        var workDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyveRel", "update");
        Directory.CreateDirectory(workDir);
        var zip = Path.Combine(workDir, "package.zip");
        var newDir = Path.Combine(workDir, "new");

        try
        {
            // 1) скачать
            using (var resp = await http.GetAsync(latest.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                await using var fs = File.Create(zip);
                await resp.Content.CopyToAsync(fs, ct);
            }

            // 2) проверить sha256
            {
                await using var fs = File.OpenRead(zip);
                var actual = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
                // The computed hex is compared with the declared value trimmed of whitespace,
                // ignoring case.
                if (!actual.Equals(latest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    log.LogError("Self-update: sha256 не совпал (ожидался {Exp}, получен {Act}) — отмена", latest.Sha256, actual);
                    return false;
                }
            }

            // 3) распаковать в соседнюю папку
            if (Directory.Exists(newDir)) Directory.Delete(newDir, recursive: true);
            ZipFile.ExtractToDirectory(zip, newDir);

            // 4) скрипт ждёт выхода агента, копирует новую версию поверх и запускает агент заново
            var appDir = AppContext.BaseDirectory.TrimEnd('\\');
            var exe = Environment.ProcessPath ?? Path.Combine(appDir, "cyverel-agent.exe");
            var apply = Path.Combine(workDir, "apply.cmd");
            // robocopy /E copies the whole tree including subfolders and retries a locked file
            // three times, two seconds apart. The other switches silence its output, and the agent
            // exe is started once the copy ends.
            await File.WriteAllTextAsync(apply,
                $"@echo off\ntimeout /t 3 /nobreak >nul\nrobocopy \"{newDir}\" \"{appDir}\" /E /NFL /NDL /NJH /NJS /R:3 /W:2 >nul\nstart \"\" \"{exe}\"", ct);
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{apply}\"")
            {
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            log.LogWarning("Self-update: версия {V} загружена и проверена — применяю с перезапуском", latest.Version);
            return true;
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Self-update не удался");
            return false;
        }
    }
}
