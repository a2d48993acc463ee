namespace MerkezKontrol.Server.Services.Garanti;

/// <summary>Bir garanti sorgusunun sonucu.</summary>
public sealed record GarantiSonuc(
    string Durum,                   // bulundu | bulunamadi | kimlik_yok | hata | yetki_yok
    DateTime? Baslangic = null,
    DateTime? Bitis = null,
    string UrunAdi = "",
    string Hata = "");
