namespace MerkezKontrol.Shared;

/// <summary>
/// Komut çıktısı/sonucunun başarılı mı hata mı olduğuna karar verir.
/// </summary>
public static class KomutSonucu
{
    public static bool BasariliMi(string cikti)
    {
        // Empty or whitespace output counts as failure, not success.
        if (string.IsNullOrWhiteSpace(cikti)) return false;
        // Only a prefix match counts: "Hata:" in the middle of the output does not mark it as
        // failed.
        foreach (var onek in BasarisizOnekler)
            if (cikti.StartsWith(onek, System.StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }

    public static bool ZamanAsimiMi(string cikti)
        => (cikti ?? "").StartsWith("Zaman aşımı", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sonuç metnini log satırında kullanılmak üzere tek satır ve kısaltılmış hale getirir.
    /// </summary>
    public static string LogaOzet(string cikti, int enFazla = 300)
    {
        // Null gives "(çıktı yok)" via the empty check below, after newline and double-space
        // folding.
        var t = (cikti ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        while (t.Contains("  ")) t = t.Replace("  ", " ");
        if (t.Length == 0) return "(çıktı yok)";
        // A result longer than the limit is 300 units plus "…", so the log line can exceed the
        // limit by one.
        return t.Length <= enFazla ? t : t[..enFazla] + "…";
    }

    /// <summary>
    /// Agent Gonder() ile uretilen yerel (ajana ulasilamadi) hatalari + Hub'in
    /// "Bilinmeyen komut" yolu.
    /// </summary>
    private static readonly string[] BasarisizOnekler =
    {
        "Agent çevrimdışı", "Zaman aşımı", "Hub bağlantısı yok", "Hub baglantisi yok",
        "Hata:", "Bilinmeyen komut",
    };
}
