namespace MerkezKontrol.Server.Data;

/// <summary>
/// Arama/sıralama için kullanılan kollasyon adı.
/// </summary>
public static class AramaKollasyonu
{
    /// <summary>
    /// Case-insensitive MySQL collation, so searches match regardless of letter case.
    /// </summary>
    public const string Ad = "utf8mb4_general_ci";
}
