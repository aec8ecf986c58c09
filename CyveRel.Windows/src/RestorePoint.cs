using System.Management;

namespace CyveRel.Windows;

/// <summary>Точка восстановления Windows до опасного действия.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class RestorePoint
{
    /// <summary>Создаёт точку восстановления; возвращает её id или null при неудаче.</summary>
    public static string? Create(string description)
    {
        // Every failure, including a disabled System Restore service, ends in null instead of an
        // exception.
        try
        {
            var scope = new ManagementScope(@"\\.\root\default");
            scope.Connect();
            using var sr = new ManagementClass(scope, new ManagementPath("SystemRestore"), null);
            using var inParams = sr.GetMethodParameters("CreateRestorePoint");
            inParams["Description"] = description;
            inParams["RestorePointType"] = 0;   // APPLICATION_INSTALL — хватает для бэкапа действия
            inParams["EventType"] = 100;        // BEGIN_SYSTEM_CHANGE
            using var result = sr.InvokeMethod("CreateRestorePoint", inParams, null);
            // The returned id is built from the description, not read from WMI, so it is only a
            // label.
            return Convert.ToInt32(result["ReturnValue"]) == 0 ? "SR:" + description : null;
        }
        catch { return null; }
    }
}
