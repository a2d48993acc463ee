/*
 * Reads an MSI package through Windows Installer's msi.dll: selected Property values describing
 * the product, and the rows of the Feature table. Each read opens the database read-only, opens a
 * view on an SQL query, executes it, and fetches records. Every handle is closed in its own
 * finally block in reverse order of opening, so early returns release what was already opened. A
 * nonzero Win32 return code at any step gives empty strings or an empty or partial list rather
 * than an exception.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace MerkezKontrol.Server.Services;

/// <summary>MSI veritabanindan urun ozelliklerini ve Feature tablosu satirlarini okur.</summary>
public static class MsiHelper
{
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string szDatabasePath, nint szPersist, out nint phDatabase);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(nint hDatabase, string szQuery, out nint phView);

    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(nint hView, nint hRecord);

    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(nint hView, out nint phRecord);

    /// <summary>
    /// The buffer size is given in characters and updated by the call.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(nint hRecord, uint iField, StringBuilder szValueBuf, ref uint pcchValueBuf);

    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(nint hAny);

    /// <summary>
    /// A persist mode of zero opens the database read-only, matching Windows Installer's
    /// MSIDBOPEN_READONLY.
    /// </summary>
    private static readonly nint MSIDBOPEN_READONLY = IntPtr.Zero;

    /// <summary>MSI dosyasindan Property tablosundaki temel ozellikleri okur.</summary>
    public static MsiInfo ReadMsiProperties(string msiPath)
    {
        // Returned as-is when the database cannot be opened, so callers get empty strings rather
        // than null.
        var info = new MsiInfo();
        var rc = MsiOpenDatabase(msiPath, MSIDBOPEN_READONLY, out var hDb);
        if (rc != 0) return info;
        try
        {
            // Each property runs its own query; a property the package lacks comes back as "".
            info.ProductCode = GetProperty(hDb, "ProductCode");
            info.ProductName = GetProperty(hDb, "ProductName");
            info.ProductVersion = GetProperty(hDb, "ProductVersion");
            info.Manufacturer = GetProperty(hDb, "Manufacturer");
            info.UpgradeCode = GetProperty(hDb, "UpgradeCode");
        }
        finally { MsiCloseHandle(hDb); }
        return info;
    }

    /// <summary>MSI <c>Feature</c> tablosunu okur: ad, ust ozellik, baslik, aciklama, gorunurluk ve seviye.</summary>
    public static List<MsiBilesen> BilesenleriOku(string msiPath)
    {
        var liste = new List<MsiBilesen>();
        // A missing file returns an empty list without calling into msi.dll.
        if (!File.Exists(msiPath)) return liste;
        if (MsiOpenDatabase(msiPath, MSIDBOPEN_READONLY, out var hDb) != 0) return liste;
        try
        {
            // The column order here fixes the field indices 1 to 6 read below.
            if (MsiDatabaseOpenView(hDb, "SELECT `Feature`, `Feature_Parent`, `Title`, `Description`, `Display`, `Level` FROM `Feature`", out var hView) != 0) return liste;
            try
            {
                if (MsiViewExecute(hView, IntPtr.Zero) != 0) return liste;
                // Any nonzero fetch result, whether end of rows or an error, ends the loop with
                // the rows gathered so far.
                while (MsiViewFetch(hView, out var hRec) == 0)
                {
                    try
                    {
                        // Display "0" or an unparsable value gives Gorunur false, and "2" gives
                        // true; an empty Level reads as 0.
                        var b = new MsiBilesen
                        {
                            Ad = AlanOku(hRec, 1),
                            Ust = AlanOku(hRec, 2),
                            Baslik = AlanOku(hRec, 3),
                            Aciklama = AlanOku(hRec, 4),
                            Gorunur = int.TryParse(AlanOku(hRec, 5), out var disp) && disp > 0,
                            Seviye = int.TryParse(AlanOku(hRec, 6), out var lvl) ? lvl : 0
                        };
                        // Rows with an empty Feature key are skipped.
                        if (b.Ad.Length > 0) liste.Add(b);
                    }
                    finally { MsiCloseHandle(hRec); }
                }
            }
            finally { MsiCloseHandle(hView); }
        }
        finally { MsiCloseHandle(hDb); }
        return liste;
    }

    /// <summary>
    /// Reads one field into a 512-character buffer; any nonzero return from MsiRecordGetString
    /// yields "" instead of partial text.
    /// </summary>
    private static string AlanOku(nint hKayit, uint alan)
    {
        uint n = 512;
        var sb = new StringBuilder((int)n);
        return MsiRecordGetString(hKayit, alan, sb, ref n) == 0 ? sb.ToString() : "";
    }

    private static string GetProperty(nint hDb, string propertyName)
    {
        // The name goes into the WHERE clause as a quoted literal; ReadMsiProperties passes only
        // fixed names.
        var query = $"SELECT `Value` FROM `Property` WHERE `Property` = '{propertyName}'";
        var rc = MsiDatabaseOpenView(hDb, query, out var hView);
        if (rc != 0) return "";
        try
        {
            rc = MsiViewExecute(hView, IntPtr.Zero);
            if (rc != 0) return "";
            rc = MsiViewFetch(hView, out var hRecord);
            // No matching row yields "".
            if (rc != 0) return "";
            try
            {
                // Uses a 256-character buffer; the text in the buffer after the call is returned
                // without checking the call's result.
                uint size = 256;
                var sb = new StringBuilder((int)size);
                MsiRecordGetString(hRecord, 1, sb, ref size);
                return sb.ToString();
            }
            finally { MsiCloseHandle(hRecord); }
        }
        finally { MsiCloseHandle(hView); }
    }
}

/// <summary>
/// Empty-string defaults mean properties that were not read are "" rather than null.
/// </summary>
public sealed class MsiInfo
{
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string ProductVersion { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string UpgradeCode { get; set; } = "";
}

/// <summary>
/// One Feature table row. Ust is empty for top-level features, whose parent column is null.
/// </summary>
public sealed class MsiBilesen
{
    public string Ad { get; set; } = "";
    public string Ust { get; set; } = "";
    public string Baslik { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public bool Gorunur { get; set; }
    public int Seviye { get; set; }
}
