using System.Text;

namespace MerkezKontrol.Web.Services;

public static class UzakKomut
{
    /// <summary>
    /// Betik, tırnak ve satır sonu sorunu olmasın diye -EncodedCommand (UTF-16LE, base64) ile
    /// verilir.
    /// </summary>
    public static string PowerShell(string betik) =>
        "powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
        + Convert.ToBase64String(Encoding.Unicode.GetBytes(betik ?? ""));
}
