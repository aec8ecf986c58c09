/*
 * Carries one signature check result; Unsigned() gives the form with no signature and no
 * publisher.
 */
namespace CyveRel.Windows;

/// <summary>Результат проверки Authenticode-подписи файла.</summary>
public sealed record SigInfo(bool IsSigned, string Status, string? Publisher)
{
    public static SigInfo Unsigned() => new(false, "unsigned", null);
}
