namespace CyveRel.Reputation;

/// <summary>
/// Настройки справки VirusTotal: без ключа API запросы не выполняются.
/// </summary>
public sealed record VtOptions
{
    /// <summary>Ключ API VirusTotal; пустой — справка выключена.</summary>
    public string ApiKey { get; init; } = "";

    /// <summary>Адрес API v3; настройка может указать на другой сервер.</summary>
    public string BaseUrl { get; init; } = "https://www.virustotal.com/api/v3";

    /// <summary>
    /// The public API allows four lookups a minute, so one scan asks about that many files at most.
    /// </summary>
    public int MaxQueriesPerScan { get; init; } = 4;
}
