/*
 * Holds the status strings stored in a removal target's durum column, plus Etiket, which turns one
 * of them into a display label.
 */
namespace MerkezKontrol.Server.Data.Entities;

// Kaldırma görevi durum sabitleri.
public static class KaldirmaDurumlari
{
    public const string Bekliyor   = "bekliyor";
    public const string Gonderildi = "gonderildi";
    public const string Tamam      = "tamam";
    public const string Hata       = "hata";
    public const string Bulunamadi = "bulunamadi";
    public const string ZamanAsimi = "zaman_asimi";

    /// <summary>
    /// Matches the constants exactly and case-sensitively. Bekliyor, null, and any unknown or
    /// differently cased value such as "TAMAM" all fall to the default label "Bekliyor".
    /// </summary>
    public static string Etiket(string d) => d switch
    {
        Gonderildi => "Gönderildi",
        Tamam      => "Kaldırıldı",
        Hata       => "Hata",
        Bulunamadi => "Yazılım bulunamadı",
        ZamanAsimi => "Zaman aşımı",
        _          => "Bekliyor"
    };
}
