using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using CyveRel.Core;

namespace CyveRel.Windows.Collectors;

/// <summary>
/// Состояние защиты и сетевой конфигурации — то, что вредонос часто меняет, чтобы остаться
/// незамеченным: антивирус Windows Defender выключен, в антивирус добавлено исключение,
/// на системный прокси накинут посредник, в hosts прописаны перенаправления доменов.
/// Каждое состояние — как артефакт со StableId: меняется (например, появилось исключение) →
/// после сравнения снимков всплывёт как «новый» или через статус-флаг.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SecurityStateCollector : IArtifactCollector
{
    public string Category => "SecurityState";

    public async IAsyncEnumerable<Artifact> CollectAsync([EnumeratorCancellation] CancellationToken ct)
    {
        // Yield first so the caller gets control back before the synchronous WMI, registry and
        // file work runs.
        await Task.Yield();

        // Cancellation is checked only between artifacts, never inside a WMI call or file read.
        foreach (var a in DefenderState()) { ct.ThrowIfCancellationRequested(); yield return a; }
        foreach (var a in ProxyState()) { ct.ThrowIfCancellationRequested(); yield return a; }
        foreach (var a in HostsState()) { ct.ThrowIfCancellationRequested(); yield return a; }
    }

    // ---- Windows Defender (через WMI MSFT_MpComputerStatus / MpPreference) ----
    private IEnumerable<Artifact> DefenderState()
    {
        ManagementObject? status = null, prefs = null;
        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Defender");
            scope.Connect();
            // FirstOrDefault stops the lazy query after the first object, which also disposes the
            // searcher and its result collection.
            status = Query(scope, "MSFT_MpComputerStatus").FirstOrDefault();
            prefs = Query(scope, "MSFT_MpPreference").FirstOrDefault();
        }
        catch { } // Defender недоступен (сторонний AV или отключён компонент)
        // Both objects hold native WMI resources, released once the states below are yielded.
        using var statusObject = status;
        using var prefsObject = prefs;

        if (status is not null)
        {
            var rtp = AsBool(status["RealTimeProtectionEnabled"]);
            yield return State("Real-time защита Defender", "WMI MSFT_MpComputerStatus",
                rtp ? "ok" : "alert", rtp ? "Постоянная защита включена" : "Постоянная защита ВЫКЛЮЧЕНА");

            var av = AsBool(status["AntivirusEnabled"]);
            yield return State("Антивирус Defender", "WMI MSFT_MpComputerStatus",
                av ? "ok" : "alert", av ? "Антивирус активен" : "Антивирус выключен");
        }

        if (prefs is not null)
        {
            foreach (var path in AsArray(prefs["ExclusionPath"]))
                yield return State($"Исключение пути: {path}", "WMI MSFT_MpPreference.ExclusionPath",
                    "alert", "В антивирус добавлено исключение папки/файла");
            foreach (var proc in AsArray(prefs["ExclusionProcess"]))
                yield return State($"Исключение процесса: {proc}", "WMI MSFT_MpPreference.ExclusionProcess",
                    "alert", "В антивирус добавлено исключение процесса");
        }
    }

    // ---- Системный прокси и PAC (HKCU Internet Settings) ----
    private IEnumerable<Artifact> ProxyState()
    {
        using var cu = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings");

        var server = cu?.GetValue("ProxyServer")?.ToString();
        var pac = cu?.GetValue("AutoConfigURL")?.ToString();

        // The pattern matches only a boxed int 1, as a DWORD value reads back; the same value
        // stored as a string never counts as enabled.
        if (cu?.GetValue("ProxyEnable") is 1 && !string.IsNullOrEmpty(server))
            yield return State($"Прокси: {server}", @"HKCU Internet Settings", "alert",
                "Включён прокси-сервер — трафик идёт через посредника");

        if (!string.IsNullOrEmpty(pac))
            yield return State($"Авто-конфиг прокси (PAC): {pac}", @"HKCU Internet Settings", "alert",
                "Задан внешний скрипт автонастройки прокси");
    }

    // ---- hosts: пользовательские перенаправления доменов ----
    private IEnumerable<Artifact> HostsState()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "drivers", "etc", "hosts");
        if (!File.Exists(path)) yield break;

        int effective = 0;
        try
        {
            foreach (var line in File.ReadLines(path))
            {
                var t = line.Trim();
                if (t.Length == 0 || t.StartsWith('#')) continue;
                // Строка вида «<адрес> <домен>» — перенаправление.
                var parts = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines with a single token are not counted, while a trailing comment after a
                // domain still leaves two or more tokens and counts.
                if (parts.Length >= 2) effective++;
            }
        }
        catch { yield break; }

        // Zero redirections yield nothing; one to five are reported as ok, and six or more as
        // alert.
        if (effective > 0)
            yield return State($"hosts: {effective} перенаправлен(ий)", path,
                effective > 5 ? "alert" : "ok",
                "Файл hosts перенаправляет домены — может блокировать или подменять сайты");
    }

    // ---- helpers ----
    private Artifact State(string name, string location, string statusFlag, string note) => new()
    {
        StableId = StableId.Compute(Category, location, name),
        Category = Category,
        Name = name,
        Location = location,
        CommandLine = note,
        Signed = true,
        SignatureStatus = statusFlag,
        FileExists = true,
        Scope = "machine",
    };

    private static IEnumerable<ManagementObject> Query(ManagementScope scope, string wmiClass)
    {
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery($"SELECT * FROM {wmiClass}"));
        using var results = searcher.Get();
        foreach (ManagementObject mo in results) yield return mo;
    }

    /// <summary>
    /// Only a boxed true counts, so a missing or null property reads as disabled and produces an
    /// alert rather than an ok.
    /// </summary>
    private static bool AsBool(object? v) => v is true;

    /// <summary>
    /// A single string becomes a one-item list; null, empty or any other type gives an empty list.
    /// </summary>
    private static IEnumerable<string> AsArray(object? v) => v switch
    {
        string[] arr => arr,
        string s when !string.IsNullOrEmpty(s) => new[] { s },
        _ => Array.Empty<string>(),
    };
}
