using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using CyveRel.Core;
using CyveRel.Data;
using CyveRel.Reputation;
using CyveRel.Windows;
using CyveRel.Windows.Collectors;

namespace CyveRel.Ui;

/// <summary>Точка входа: WPF-приложение и свой DI-контейнер.</summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Assigned in OnStartup before MainWindow is created. MainWindow field initializers read it,
    /// so any window built earlier would fail.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = default!;

    /// <summary>
    /// Cancelled on exit, which ends the real-time watch and the update loop.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        // This must run before new MainWindow(), because the window resolves Scanner and
        // IRemediator while it is being constructed.
        Services = BuildServices();

        // «--restore <id>» из сообщения об отключении: откат без открытия окна.
        if (e.Args is ["--restore", var idText] && long.TryParse(idText, out var actionId))
        {
            var result = await Services.GetRequiredService<IRemediator>().RestoreAsync(actionId, CancellationToken.None);
            System.Windows.MessageBox.Show(result.Message, "CyveRel");
            Shutdown();
            return;
        }

        var window = new MainWindow();
        window.Show();

        // Реал-тайм наблюдение: каждое изменение — новый скан с причиной в качестве триггера.
        var scanner = Services.GetRequiredService<Scanner>();
        _ = Task.Run(() => Services.GetRequiredService<IChangeMonitor>()
            .RunAsync((reason, ct) => scanner.RunAsync(reason, ct), _stop.Token));
        _ = Task.Run(() => UpdateLoopAsync(_stop.Token));
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        _stop.Cancel();
        base.OnExit(e);
    }

    /// <summary>
    /// Asks for a newer version at start and then every IntervalHours; each tick after the first
    /// also runs every IDataUpdater. A failing check or update is logged and the loop goes on.
    /// </summary>
    private async Task UpdateLoopAsync(CancellationToken ct)
    {
        var options = Services.GetRequiredService<UpdateOptions>();
        var log = Services.GetRequiredService<ILogger<App>>();
        if (!options.Enabled) return;

        for (var tick = false; !ct.IsCancellationRequested; tick = true)
        {
            if (tick)
            {
                foreach (var updater in Services.GetServices<IDataUpdater>())
                {
                    try { await updater.UpdateAsync(ct); }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        log.LogWarning(ex, "Обновление данных ({Updater}) не удалось", updater.GetType().Name);
                    }
                }
            }

            try
            {
                var latest = await Services.GetRequiredService<IUpdateChecker>().LatestAsync(ct);
                if (latest is not null && options.AutoApply
                    && Version.TryParse(latest.Version, out var version) && version > Version.Parse(CyveRelVersion.Current)
                    && await Services.GetRequiredService<ISelfUpdater>().TryApplyAsync(latest, ct))
                {
                    // Скрипт обновления ждёт выхода программы, копирует новые файлы и запускает её снова.
                    await Dispatcher.InvokeAsync(() => Shutdown());
                    return;
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                log.LogWarning(ex, "Проверка обновлений не удалась");
            }

            await Task.Delay(TimeSpan.FromHours(options.IntervalHours), ct);
        }
    }

    private static IServiceProvider BuildServices()
    {
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyveRel");
        // The folder must exist before the SQLite file inside it is opened. The call does nothing
        // if the folder is already there.
        Directory.CreateDirectory(appData);
        string conn = "Data Source=" + Path.Combine(appData, "cyverel.db");

        var services = new ServiceCollection();
        services.AddLogging();

        // Коллекторы (Run-ключи, Winlogon, службы, задания, состояние защиты, IFEO, WMI, расширения браузеров, сеть).
        services.AddSingleton<IArtifactCollector, RunKeysCollector>();
        services.AddSingleton<IArtifactCollector, WinlogonCollector>();
        services.AddSingleton<IArtifactCollector, ServicesDriversCollector>();
        services.AddSingleton<IArtifactCollector, ScheduledTasksCollector>();
        services.AddSingleton<IArtifactCollector, SecurityStateCollector>();
        services.AddSingleton<IArtifactCollector, ImageHijacksCollector>();
        services.AddSingleton<IArtifactCollector, WmiPersistenceCollector>();
        services.AddSingleton<IArtifactCollector, BrowserExtensionsCollector>();
        services.AddSingleton<IArtifactCollector, NetworkCollector>();

        // Стелс-механизмы.
        services.AddSingleton<IArtifactCollector, ActiveSetupCollector>();
        services.AddSingleton<IArtifactCollector, ShellExtensionsCollector>();
        services.AddSingleton<IArtifactCollector, WinsockLspCollector>();
        // Хранилище.
        services.AddSingleton<ISnapshotStore>(_ => new SnapshotStore(conn));
        services.AddSingleton<ISignatureStore>(_ => new SignatureStore(conn));

        // Справочник угроз (обновление через фиды).
        // Сетевой стек: один HttpClient на всё приложение.
        services.AddSingleton(new HttpClient { Timeout = TimeSpan.FromSeconds(120) });
        services.AddSingleton(new FeedOptions());
        services.AddSingleton<IThreatFeed, HostsListFeed>();
        services.AddSingleton<IThreatFeed, ThreatFoxFeed>();
        services.AddSingleton<IThreatFeed, MalwareBazaarFeed>();
        services.AddSingleton<SignatureUpdater>();

        // Справка по файлам через VirusTotal.
        services.AddSingleton<VtOptions>(new VtOptions());
        services.AddSingleton<IVirusTotalClient, VirusTotalClient>();

        // Репутация: локальная, по сигнатурам и облачная.
        services.AddSingleton<LocalReputationClient>();
        services.AddSingleton<SignatureReputationClient>();
        services.AddSingleton(new ReputationOptions { Enabled = true, BaseUrl = "https://reputation.example/v1" });
        services.AddSingleton<RemoteReputationClient>();
        // IReputationClient resolves to the same singleton as RemoteReputationClient, not to a
        // second instance.
        services.AddSingleton<IReputationClient>(sp => sp.GetRequiredService<RemoteReputationClient>());

        // Ядро.
        services.AddSingleton<RiskEngine>();
        services.AddSingleton<DiffEngine>();
        services.AddSingleton<IExplainer, TemplateExplainer>();
        // Мера устранения — отключение автозапуска.
        services.AddSingleton<IRemediator, CyveRel.Windows.Remediator>();
        services.AddSingleton<Scanner>();
        // Реал-тайм наблюдение (процессы, Run-ключи).
        services.AddSingleton<IChangeMonitor, EtwRealtimeMonitor>();

        // Обновления на ходу: версия программы и данные справочника.
        services.AddSingleton(new UpdateOptions());
        services.AddSingleton<IUpdateChecker, VersionChecker>();
        services.AddSingleton<ISelfUpdater, SelfUpdater>();
        services.AddSingleton<IDataUpdater, FeedDataUpdater>();
        services.AddSingleton<IDataUpdater, ServerSignatureSync>();

        // Singletons registered by type are created lazily, on first resolve, not here.
        return services.BuildServiceProvider();
    }
}
