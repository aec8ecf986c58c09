namespace CyveRel.Core;

/// <summary>Метаданные отчёта.</summary>
/// <param name="GeneratedAt">Дата/время формирования (ISO 8601 либо локаль пользователя).</param>
/// <param name="Machine">Имя компьютера.</param>
/// <param name="Os">Версия Windows.</param>
/// <param name="AppVersion">Версия CyveRel.</param>
public sealed record ReportMeta(string GeneratedAt, string Machine, string Os, string AppVersion);
