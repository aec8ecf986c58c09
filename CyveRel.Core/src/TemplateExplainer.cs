/*
 * Maps a finding's reason codes to fixed sentences, filling in the artifact's publisher or family
 * where a code needs one, and joins them into a single explanation string.
 */
namespace CyveRel.Core;

/// <summary>
/// Builds the explanation shown in the grid and the report: one Russian sentence per reason code,
/// in the finding's order.
/// </summary>
public sealed class TemplateExplainer : IExplainer
{
    public string Explain(Artifact artifact, Finding finding)
    {
        // An empty code list still yields a sentence, so the grid and the report never show a
        // blank explanation.
        if (finding.ReasonCodes.Count == 0) return "Подозрительных признаков не найдено.";
        // Sentences are joined by single spaces in list order; for example Unsigned followed by
        // TempPath gives the no-signature sentence, a space, then the temp-folder sentence.
        return string.Join(" ", finding.ReasonCodes.Select(code => Sentence(code, artifact)));
    }

    /// <summary>
    /// A code with no template is returned as it is, so an unrecognized code still shows up; a null
    /// Publisher or Family interpolates as empty text, while VtPositive adds the family in
    /// parentheses only when it is set.
    /// </summary>
    private static string Sentence(string code, Artifact a) => code switch
    {
        ReasonCode.KnownGood => $"Файл подписан доверенным издателем «{a.Publisher}».",
        ReasonCode.KnownBad => "Файл значится в справочнике известных угроз.",
        ReasonCode.KnownSpyware => $"Файл опознан как известная угроза «{a.Family}».",
        ReasonCode.Unsigned => "Файл не имеет действительной цифровой подписи.",
        ReasonCode.NoPublisher => "Издатель файла неизвестен.",
        ReasonCode.TempPath => "Программа запускается из временной папки.",
        ReasonCode.FileMissing => "Файл, на который указывает запись, отсутствует на диске.",
        ReasonCode.FirstSeen => "Файл встречается впервые и почти нигде не распространён.",
        ReasonCode.VtPositive => $"Антивирусы VirusTotal считают файл вредоносным{(a.Family is null ? "" : $" («{a.Family}»)")}.",
        ReasonCode.WinlogonAltered => "Параметр Winlogon изменён: при входе в систему запускается посторонняя программа.",
        ReasonCode.IfeoDebugger => "Через IFEO вместо программы подставлен другой исполняемый файл.",
        ReasonCode.WmiSubscription => "Постоянная подписка WMI запускает команду по событию системы.",
        ReasonCode.SecurityStateAlert => "Ослаблена защита системы: проверьте этот параметр.",
        ReasonCode.BrowserBroadPerms => "Расширение браузера имеет широкие права: видит и меняет страницы сайтов.",
        ReasonCode.TrackerDomain => "Домен значится в списке рекламных и трекинговых.",
        _ => code,
    };
}
