/*
 * Runs the main window. The scan button runs the shared Scanner off the UI thread, joins its
 * findings to artifacts by StableId and fills the grid in score order, keeping the summary for
 * report export. On construction it may refresh the signature reference in the background,
 * depending on the stored last_update time; the update button forces the same refresh. Row buttons
 * and context-menu items act on one FindingRow: they open Explorer, regedit or a VirusTotal page,
 * copy values, show the shell properties dialog, or ask the remediator to disable an entry after a
 * confirmation. The field initializers read App.Services, so the container must already be built
 * when the window is constructed.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using CyveRel.Core;
using CyveRel.Reputation;

namespace CyveRel.Ui;

/// <summary>Главное окно: запуск скана, обновление сигнатур, отчёт, действия по найденному.</summary>
public partial class MainWindow : System.Windows.Window
{
    private readonly Scanner _scanner = App.Services.GetRequiredService<Scanner>();
    /// <summary>
    /// Created directly rather than taken from the container, unlike the scanner and remediator
    /// beside it.
    /// </summary>
    private readonly SignatureUpdaterFacade _updater = new();
    private readonly IRemediator _remediator = App.Services.GetRequiredService<IRemediator>();
    /// <summary>
    /// Bound to the grid as its ItemsSource, so it must only be changed on the UI thread.
    /// </summary>
    private readonly ObservableCollection<FindingRow> _rows = new();
    /// <summary>
    /// Stays null until a scan succeeds, and the report button refuses to export until then.
    /// </summary>
    private ScanSummary? _lastSummary;

    public MainWindow()
    {
        InitializeComponent();
        Grid.ItemsSource = _rows;
        // Обновление сигнатур в фоне — не чаще раза в 6 часов.
        _ = AutoUpdateOnLaunchAsync();
    }

    /// <summary>
    /// This is called fire-and-forget from the constructor. Every exception is caught and shown in
    /// the status line, so a failed update never escapes as an unobserved fault. A missing or
    /// unparsable last_update value lets the update run.
    /// </summary>
    private async Task AutoUpdateOnLaunchAsync()
    {
        try
        {
            var store = App.Services.GetRequiredService<ISignatureStore>();
            // The store is initialized before the meta value is read, so a first launch on an
            // empty database still reaches the update.
            await store.InitializeAsync(CancellationToken.None);
            string? lastUpdate = await store.GetMetaAsync("last_update", CancellationToken.None);
            // The update is skipped inside the StartupStaleHours window (6 hours by default). For example, a last update at 03:00
            // UTC and a check at 08:00 UTC gives 5 hours, so the method returns. A value parsed
            // without an explicit kind is treated as local time by ToUniversalTime.
            if (DateTime.TryParse(lastUpdate, out var last) &&
                (DateTime.UtcNow - last.ToUniversalTime()).TotalHours < App.Services.GetRequiredService<UpdateOptions>().StartupStaleHours)
                return;

            SummaryText.Text = "Обновление справочника шпионов…";
            // The update runs on a pool thread. The continuation returns to the UI thread, so the
            // status text can be set directly.
            int count = await Task.Run(() => _updater.UpdateAsync());
            SummaryText.Text = $"Справочник обновлён ({count} записей). Нажмите «Сканировать систему».";
        }
        catch (Exception ex)
        {
            /* офлайн — окно работает дальше */
            SummaryText.Text = "Справочник не обновлён: " + ex.Message;
        }
    }

    private async void ScanButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ScanButton.IsEnabled = false;
        SummaryText.Text = "Сканирование…";

        try
        {
            // The scan runs on a pool thread so the window stays responsive. Code after the await
            // resumes on the UI thread, where _rows and the text blocks may be touched.
            var scanResult = await Task.Run(() => _scanner.RunAsync("ui_scan", CancellationToken.None));

            _lastSummary = scanResult;

            _rows.Clear();
            // Findings are indexed by StableId. If two findings share an id, the later one wins.
            var byId = new Dictionary<string, Finding>(scanResult.Findings.Count);
            foreach (var finding in scanResult.Findings) byId[finding.StableId] = finding;

            // Artifacts without a matching finding are dropped, and the rest are listed highest
            // Score first. For example, artifacts A, B and C with findings scored 10 for A and 70
            // for C give rows C then A.
            var ordered = scanResult.Artifacts
                .Select(a => (a, f: byId.GetValueOrDefault(a.StableId)))
                .Where(x => x.f != null)
                .OrderByDescending(x => x.f!.Score);

            foreach (var (a, f) in ordered)
                _rows.Add(FindingRow.From(a, f));

            SummaryText.Text =
                $"Артефактов: {scanResult.ArtifactCount}   " +
                $"🔴 опасных: {scanResult.RedCount}   🟡 внимание: {scanResult.YellowCount}   " +
                $"изменений с прошлого раза: {scanResult.ChangeCount}";
        }
        catch (Exception ex)
        {
            SummaryText.Text = "Ошибка скана: " + ex.Message;
        }
        finally
        {
            // Runs whether the scan succeeds or throws, so the button is never left disabled.
            ScanButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Unlike the launch-time check, this always updates, whatever the last_update time.
    /// </summary>
    private async void UpdateButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        SummaryText.Text = "Обновление справочника шпионов…";

        try
        {
            int count = await Task.Run(() => _updater.UpdateAsync());
            SummaryText.Text = $"Справочник шпионов обновлён: {count} записей.";
        }
        catch (Exception ex)
        {
            SummaryText.Text = "Ошибка обновления: " + ex.Message;
        }
        finally
        {
            UpdateButton.IsEnabled = true;
        }
    }

    private void ReportButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_lastSummary is null)
        {
            System.Windows.MessageBox.Show("Сначала выполните сканирование.", "CyveRel",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // The default file name uses local time to the minute, for example
        // cyverel-report-20240101-0930.html.
        var dialog = new SaveFileDialog
        {
            FileName = $"cyverel-report-{DateTime.Now:yyyyMMdd-HHmm}.html",
            Filter = "HTML-отчёт (*.html)|*.html|JSON (*.json)|*.json",
            DefaultExt = ".html",
        };
        if (dialog.ShowDialog() != true) return;

        var reportMeta = new ReportMeta(
            DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            Environment.MachineName,
            RuntimeInformation.OSDescription,
            CyveRelVersion.Current);

        var exporter = new ReportExporter();
        // FilterIndex is 1-based: 1 is the HTML filter and 2 is JSON.
        bool json = dialog.FilterIndex == 2;
        string content = json ? exporter.BuildJson(_lastSummary, reportMeta) : exporter.BuildHtml(_lastSummary, reportMeta);
        try
        {
            File.WriteAllText(dialog.FileName, content);
            // An HTML export also writes the JSON form beside it, so report.html produces
            // report.json as well.
            if (!json) File.WriteAllText(Path.ChangeExtension(dialog.FileName, ".json"), exporter.BuildJson(_lastSummary, reportMeta));
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Не удалось сохранить отчёт:\n" + ex.Message, "CyveRel",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        System.Windows.MessageBox.Show("Отчёт сохранён:\n" + dialog.FileName, "CyveRel",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    private async void DisableButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Кнопка в теле строки — Tag несёт стабильный идентификатор.
        if (sender is System.Windows.Controls.Button b && b.Tag is string stableId)
            await DisableByStableId(stableId);
    }

    // ---------- действия по найденному ----------

    private FindingRow? SelectedRow => Grid.SelectedItem as FindingRow;

    /// <summary>
    /// Selects the row under a right-click, so context-menu handlers reading SelectedRow act on the
    /// row that was clicked.
    /// </summary>
    private void Row_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.DataGridRow row) return;
        row.IsSelected = true;
        Grid.SelectedItem = row.Item;
    }

    private void OpenLocation_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string? path = SelectedRow?.TargetPath;
        // An existing file is opened in Explorer with that file highlighted.
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            Process.Start("explorer.exe", $"/select,\"{path}\"");
            return;
        }

        // Otherwise the parent folder is opened if it exists. For a path with no parent, such as a
        // drive root, GetDirectoryName returns null, Directory.Exists is false, and the message is
        // shown instead.
        if (!string.IsNullOrEmpty(path) && Directory.Exists(Path.GetDirectoryName(path)))
        {
            Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(path) + "\"");
            return;
        }
        System.Windows.MessageBox.Show("Для этой записи нет файла на диске (или путь не файловый).",
            "CyveRel");
    }

    private void OpenRegistry_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string? location = SelectedRow?.Location;
        // Only locations under LocalMachine/HKLM or CurrentUser/HKCU map to a path; every other
        // root gives null.
        string? path = ToRegeditPath(location);
        if (path is null) { System.Windows.MessageBox.Show("Эта запись находится не в реестре.", "CyveRel"); return; }

        try
        {
            // Предзаполнить LastKey, чтобы regedit сразу открылся на нужном разделе.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit"))
                key?.SetValue("LastKey", path);
            Process.Start(new ProcessStartInfo("regedit.exe") { UseShellExecute = true });
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "CyveRel"); }
    }

    private void VirusTotal_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only the hash goes into the URL, so no file content leaves the machine from here.
        string? sha = SelectedRow?.Sha256;
        if (string.IsNullOrEmpty(sha))
        {
            System.Windows.MessageBox.Show("У записи нет хэша файла.", "CyveRel"); return;
        }
        // With UseShellExecute the URL opens in the default browser.
        Process.Start(new ProcessStartInfo($"https://www.virustotal.com/gui/file/{sha}") { UseShellExecute = true });
    }

    private void CopyPath_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The ?? falls back to Location only when TargetPath is null. An empty TargetPath is not
        // replaced, so nothing is copied.
        string? value = SelectedRow?.TargetPath ?? SelectedRow?.Location;
        if (!string.IsNullOrEmpty(value)) System.Windows.Clipboard.SetText(value);
    }

    private void CopyHash_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(SelectedRow?.Sha256))
            System.Windows.Clipboard.SetText(SelectedRow!.Sha256);
        else System.Windows.MessageBox.Show("У записи нет хэша файла.", "CyveRel");
    }

    private void Properties_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string? path = SelectedRow?.TargetPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            System.Windows.MessageBox.Show("Файл не найден.", "CyveRel"); return;
        }
        ShowFileProperties(path);
    }

    private async void DisableMenu_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The property pattern matches any non-null row, so this acts whenever a row is selected.
        if (SelectedRow is { StableId: var stableId } row) await DisableByStableId(stableId);
    }

    private async Task DisableByStableId(string stableId)
    {
        // The action proceeds only on an explicit Yes. Closing the box counts as declining.
        var confirm = System.Windows.MessageBox.Show(
            "Отключить эту запись из автозапуска? Будет создана точка восстановления.", "CyveRel",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        // The remediator runs on a pool thread. Its Ok flag only chooses the icon of the result
        // box.
        var result = await Task.Run(() => _remediator.DisableAsync(stableId, CancellationToken.None));
        System.Windows.MessageBox.Show(result.Message, "CyveRel",
            System.Windows.MessageBoxButton.OK,
            result.Ok ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Error);
    }

    /// location вида «LocalMachine\Software\…» или «HKLM\…» → путь для regedit.
    private static string? ToRegeditPath(string? location)
    {
        if (string.IsNullOrEmpty(location)) return null;
        // The text before the first backslash is the hive name. A location with no backslash, such
        // as "HKLM", yields null.
        int bs = location.IndexOf('\\');
        if (bs < 0) return null;
        string? root = location[..bs] switch
        {
            "LocalMachine" or "HKLM" => "HKEY_LOCAL_MACHINE",
            "CurrentUser" or "HKCU" => "HKEY_CURRENT_USER",
            _ => null,
        };
        // For example, "HKLM\Software\X" becomes "Computer\HKEY_LOCAL_MACHINE\Software\X", the
        // form regedit stores in LastKey.
        return root is null ? null : @"Computer\" + root + @"\" + location[(bs + 1)..];
    }

    /// <summary>Системное диалоговое окно свойств файла (ShellExecuteEx / properties) — цифровая подпись, версия и т.п.</summary>
    private static void ShowFileProperties(string path)
    {
        // cbSize must equal the marshalled struct size. With hwnd left zero, the properties sheet
        // has no owner window.
        var info = new SHELLEXECUTEINFO
        {
            cbSize = Marshal.SizeOf<SHELLEXECUTEINFO>(),
            fMask = 0x0000000C, // SEE_MASK_INVOKEIDLIST
            lpVerb = "properties",
            lpFile = path,
            nShow = 1,
        };
        ShellExecuteEx(ref info);
    }

    /// <summary>
    /// Sequential layout with Unicode strings mirrors the wide-character native structure, so the
    /// field order below must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHELLEXECUTEINFO
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpVerb;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpParameters;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpDirectory;
        public int nShow;
        public IntPtr hInstApp;
        public IntPtr lpIDList;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIcon;
        public IntPtr hProcess;
    }

    /// <summary>
    /// CharSet.Unicode binds to the wide entry point, which matches the LPWStr fields of the
    /// struct.
    /// </summary>
    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);
}
