namespace CyveRel.Reputation;

/// <summary>
/// Публичные списки вредоносных и трекинговых подписей, подгружаемые локально.
/// </summary>
public sealed record FeedOptions
{
    /// <summary>Загрузка публичных списков включена</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Auth-Key abuse.ch (вводится в настройках, вкладка "Репутация ▸ Списки вредоносных подписей").
    /// </summary>
    public string? AbuseChAuthKey { get; init; } = "YOUR_ABUSECH_AUTH_KEY";

    /// <summary>StevenBlack hosts: рекламный и трекинг-домены</summary>
    public bool UseHosts { get; init; } = true;

    /// <summary>abuse.ch ThreatFox: известные вредоносные домены / IP / хэши</summary>
    public bool UseThreatFox { get; init; } = true;

    /// <summary>abuse.ch MalwareBazaar: известные вредоносные SHA-256</summary>
    public bool UseMalwareBazaar { get; init; } = true;

    /// <summary>Скачивать полные архивы вместо свежих выгрузок.</summary>
    public bool FullDumps { get; init; }

    /// <summary>Адреса лент.</summary>
    public string HostsUrl { get; init; } = "https://raw.githubusercontent.com/StevenBlack/hosts/master/hosts";
    /// <summary>
    /// The recent exports are used unless FullDumps is set, in which case the full URLs below
    /// apply.
    /// </summary>
    public string ThreatFoxUrl { get; init; } = "https://threatfox.abuse.ch/export/csv/recent/";
    public string MalwareBazaarUrl { get; init; } = "https://bazaar.abuse.ch/export/csv/recent/";
    /// <summary>
    /// Full archives can be much larger than the recent exports.
    /// </summary>
    public string ThreatFoxFullUrl { get; init; } = "https://threatfox.abuse.ch/export/csv/full/";
    public string MalwareBazaarFullUrl { get; init; } = "https://bazaar.abuse.ch/export/csv/full/";
}
