/*
 * Decides whether a file carries a valid Authenticode signature, first as an embedded signature
 * and otherwise through the system catalog that lists the file's hash. Both paths end in
 * VerifyEmbedded, which copies WINTRUST_FILE_INFO and WINTRUST_DATA into unmanaged memory. It then
 * calls WinVerifyTrust twice: once to verify and once to close the state the first call opened.
 * The catalog path hashes the file with the catalog admin API and finds the first catalog holding
 * that hash. It then verifies that catalog file's own signature, and any exception counts as
 * untrusted.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveRel.Windows;

/// <summary>
/// Проверка Authenticode-подписи файла через WinVerifyTrust (без проверки отзыва).
/// Если встроенной подписи нет — проверяется подпись каталога, в котором значится файл.
/// Использует только wintrust.dll.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class TrustVerifier
{
    /// <summary>
    /// Flag values placed in WINTRUST_DATA: no UI, a file-based subject, verify then close state,
    /// and provider flags that skip revocation checks and limit URL retrieval to the cache.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0x00000000;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Field order and widths mirror the native struct, since StructureToPtr copies it as laid out
    /// here. cbStruct tells the API which size it was given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// hWVTStateData is filled in by the verify call and has to be passed back for the close call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pInfoStruct;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// The catalog path is a fixed 260-character Unicode buffer inside the struct, filled by
    /// CryptCATCatalogInfoFromContext.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CATALOG_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string wszCatalogFile;
    }

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext(out IntPtr phCatAdmin,
        IntPtr pgSubsystem, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle(IntPtr hFile,
        ref uint pcbHash, byte[]? pbHash, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin,
        byte[] pbHash, uint cbHash, uint dwFlags, ref IntPtr phPrevCatInfo);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo,
        ref CATALOG_INFO psCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin,
        IntPtr hCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

    public static bool IsTrusted(string path)
    {
        try
        {
            // A false result and an exception both fall through to the catalog check.
            if (VerifyEmbedded(path)) return true;          // embedded PE signature
        }
        catch { /* fall through to catalog */ }
        try
        {
            return VerifyViaCatalog(path);                   // catalog-signed file
        }
        catch { return false; }
    }

    private static bool VerifyEmbedded(string path)
    {
        var wfi = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = Marshal.StringToCoTaskMemUni(path)
        };
        // WinVerifyTrust takes pointers, so both structs are copied into CoTaskMem blocks. The
        // finally block frees those blocks together with the path string.
        var wfiPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        Marshal.StructureToPtr(wfi, wfiPtr, false);

        var wd = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_NONE,
            dwUnionChoice = WTD_CHOICE_FILE,
            pInfoStruct = wfiPtr,
            dwStateAction = WTD_STATEACTION_VERIFY,
            dwProvFlags = WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL
        };

        var wdPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_DATA>());
        Marshal.StructureToPtr(wd, wdPtr, false);

        try
        {
            var hr = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, wdPtr);
            // The struct is read back because the verify call stored its state handle in
            // hWVTStateData. The close call needs that handle, and its own return value is
            // ignored.
            var wdRead = Marshal.PtrToStructure<WINTRUST_DATA>(wdPtr);
            wdRead.dwStateAction = WTD_STATEACTION_CLOSE;
            Marshal.StructureToPtr(wdRead, wdPtr, true);
            WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, wdPtr);
            // Only a zero result counts as trusted; any error code, such as one for an unsigned
            // file, gives false.
            return hr == 0;
        }
        finally
        {
            Marshal.FreeCoTaskMem(wfi.pcwszFilePath);
            Marshal.FreeCoTaskMem(wfiPtr);
            Marshal.FreeCoTaskMem(wdPtr);
        }
    }

    private static bool VerifyViaCatalog(string path)
    {
        // The stream stays open for the whole method, so the raw handle remains valid while the
        // hash functions use it.
        using var fs = File.OpenRead(path);
        var fh = fs.SafeFileHandle.DangerousGetHandle();

        if (!CryptCATAdminAcquireContext(out var catAdmin, IntPtr.Zero, 0))
            return false;
        try
        {
            uint hashLen = 0;
            // This first call has a null buffer and only reports the hash length. A length of zero
            // ends the check as untrusted.
            CryptCATAdminCalcHashFromFileHandle(fh, ref hashLen, null, 0);
            if (hashLen == 0) return false;
            var hash = new byte[hashLen];
            if (!CryptCATAdminCalcHashFromFileHandle(fh, ref hashLen, hash, 0))
                return false;

            var prev = IntPtr.Zero;
            // Starting prev at zero asks for the first catalog that holds the hash, and only that
            // one is examined.
            var catInfo = CryptCATAdminEnumCatalogFromHash(catAdmin, hash, hashLen, 0, ref prev);
            if (catInfo == IntPtr.Zero) return false;
            try
            {
                var info = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>() };
                if (!CryptCATCatalogInfoFromContext(catInfo, ref info, 0))
                    return false;
                // The finally blocks release the catalog info before the admin context.
                return VerifyEmbedded(info.wszCatalogFile);      // the catalog's own signature
            }
            finally { CryptCATAdminReleaseCatalogContext(catAdmin, catInfo, 0); }
        }
        finally { CryptCATAdminReleaseContext(catAdmin, 0); }
    }
}
